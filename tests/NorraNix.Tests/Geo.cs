/*
 * Builds the flat test geometry, with every point at Z 0. Poly reads its numbers as x, y pairs, so
 * repeating the first pair closes the curve. Rectangle does this for a w by h box at the origin.
 */
using Rhino.Geometry;

namespace NorraNix.Tests
{
    /// <summary>Short ways to make the test geometry.</summary>
    internal static class Geo
    {
        public static Point3d P(double x, double y) => new Point3d(x, y, 0);

        public static Curve Line(double x0, double y0, double x1, double y1) => new LineCurve(P(x0, y0), P(x1, y1));

        public static Curve Poly(params double[] xy)
        {
            var pts = new Point3d[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[2 * i], xy[2 * i + 1]);
            return new PolylineCurve(pts);
        }

        public static Curve Rectangle(double w, double h) => Poly(0, 0, w, 0, w, h, 0, h, 0, 0);

        public static Curve Circle(double x, double y, double r) => new ArcCurve(new Rhino.Geometry.Circle(P(x, y), r));
    }
}
