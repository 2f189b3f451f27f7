// Stand-in for RhinoCommon's curve kernel: the line and arc pieces that every stand-in curve is made
// of, parameterised by arc length, with their exact evaluation, closest points and intersections.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    internal abstract class Seg
    {
        public abstract double Length { get; }
        public abstract Point3d At(double s);
        public abstract Vector3d Tangent(double s);
        public abstract double Closest(Point3d p);
        public abstract Seg Sub(double s0, double s1);
        public abstract Seg Reversed();
        public abstract Seg Transformed(Transform x);
        public Point3d Start => At(0);
        public Point3d End => At(Length);
        public abstract IEnumerable<Point3d> Samples();
    }

    internal sealed class LineSeg : Seg
    {
        public readonly Point3d A, B;
        public LineSeg(Point3d a, Point3d b) { A = a; B = b; }
        public override double Length => A.DistanceTo(B);
        public Vector3d Dir { get { var d = B - A; d.Unitize(); return d; } }
        public override Point3d At(double s) => Length == 0 ? A : A + (B - A) * (s / Length);
        public override Vector3d Tangent(double s) => Dir;
        public override double Closest(Point3d p)
        {
            var l = Length;
            if (l == 0) return 0;
            return Math.Max(0, Math.Min(l, (p - A) * Dir));
        }
        public override Seg Sub(double s0, double s1) => new LineSeg(At(s0), At(s1));
        public override Seg Reversed() => new LineSeg(B, A);
        public override Seg Transformed(Transform x) => new LineSeg(x.Apply(A), x.Apply(B));
        public override IEnumerable<Point3d> Samples() { yield return A; yield return B; }
    }

    internal sealed class ArcSeg : Seg
    {
        /// <summary>Origin at the centre, X axis to the start; the arc runs counter-clockwise about Z.</summary>
        public readonly Plane Plane;
        public readonly double Radius, Sweep;
        public ArcSeg(Plane plane, double radius, double sweep) { Plane = plane; Radius = radius; Sweep = sweep; }
        public Point3d Center => Plane.Origin;
        public bool IsFull => Math.Abs(Sweep - 2 * Math.PI) < 1e-12;
        public override double Length => Radius * Sweep;
        public override Point3d At(double s)
        {
            var a = s / Radius;
            return Plane.Origin + Plane.XAxis * (Radius * Math.Cos(a)) + Plane.YAxis * (Radius * Math.Sin(a));
        }
        public override Vector3d Tangent(double s)
        {
            var a = s / Radius;
            return Plane.XAxis * -Math.Sin(a) + Plane.YAxis * Math.Cos(a);
        }
        /// <summary>The angle of p about the centre, 0 to 2 pi from the start.</summary>
        public double AngleOf(Point3d p)
        {
            var v = p - Plane.Origin;
            var a = Math.Atan2(v * Plane.YAxis, v * Plane.XAxis);
            return a < 0 ? a + 2 * Math.PI : a;
        }
        public override double Closest(Point3d p)
        {
            var v = p - Plane.Origin;
            if (Math.Abs(v * Plane.XAxis) < 1e-15 && Math.Abs(v * Plane.YAxis) < 1e-15) return 0;
            var a = AngleOf(p);
            if (a <= Sweep) return a * Radius;
            // Past the end: the nearer end point.
            return At(0).DistanceTo(p) <= At(Length).DistanceTo(p) ? 0 : Length;
        }
        public override Seg Sub(double s0, double s1)
        {
            var x = Plane.XAxis;
            x.Rotate(s0 / Radius, Plane.ZAxis);
            var y = Vector3d.CrossProduct(Plane.ZAxis, x);
            return new ArcSeg(new Plane(Plane.Origin, x, y), Radius, (s1 - s0) / Radius);
        }
        public override Seg Reversed()
        {
            var end = At(Length) - Plane.Origin;
            var y = Plane.YAxis;
            y.Rotate(Sweep, Plane.ZAxis);
            y.Reverse();
            return new ArcSeg(new Plane(Plane.Origin, end, y), Radius, Sweep);
        }
        public override Seg Transformed(Transform x)
        {
            var o = x.Apply(Plane.Origin);
            var xa = x.ApplyVector(Plane.XAxis);
            var ya = x.ApplyVector(Plane.YAxis);
            if (Vector3d.CrossProduct(xa, ya).IsTiny)
            {
                // Flattened edge-on: keep the chord.
                return new LineSeg(x.Apply(Start), x.Apply(End));
            }
            return new ArcSeg(new Plane(o, xa, ya), Radius * xa.Length, Sweep);
        }
        public override IEnumerable<Point3d> Samples()
        {
            int n = Math.Max(8, (int)Math.Ceiling(Sweep / (2 * Math.PI) * 256));
            for (int i = 0; i <= n; i++) yield return At(Length * i / n);
        }
    }

    /// <summary>An intersection between two pieces, as arc-length parameters on each.</summary>
    internal struct SegHit
    {
        public double A0, B0, A1, B1;
        public bool Overlap;
    }

    internal static class SegMath
    {
        /// <summary>
        /// Only X and Y enter this cross product, so line-line and arc-arc crossings are solved in
        /// the world XY projection; RhinoCommon's curve intersection works in full 3D.
        /// </summary>
        static double Cross2(Vector3d a, Vector3d b) => a.X * b.Y - a.Y * b.X;

        /// <summary>Intersections of two pieces lying in the same horizontal plane (within tolerance).</summary>
        public static List<SegHit> Intersect(Seg a, Seg b, double tol)
        {
            var hits = new List<SegHit>();
            if (a is LineSeg la && b is LineSeg lb) LineLine(la, lb, tol, hits);
            else if (a is LineSeg l1 && b is ArcSeg c1) LineArc(l1, c1, tol, hits, false);
            else if (a is ArcSeg c2 && b is LineSeg l2) LineArc(l2, c2, tol, hits, true);
            else ArcArc((ArcSeg)a, (ArcSeg)b, tol, hits);
            // A piece seen from the other's end points catches touches the formulas round away.
            AddEndTouches(a, b, tol, hits);
            return hits;
        }

        static void AddEndTouches(Seg a, Seg b, double tol, List<SegHit> hits)
        {
            foreach (var (pt, onA, s) in new[] { (a.Start, true, 0.0), (a.End, true, a.Length), (b.Start, false, 0.0), (b.End, false, b.Length) })
            {
                var other = onA ? b : a;
                var t = other.Closest(pt);
                if (other.At(t).DistanceTo(pt) > tol) continue;
                double sa = onA ? s : t, sb = onA ? t : s;
                bool known = hits.Exists(h => h.Overlap
                    ? (sa >= Math.Min(h.A0, h.A1) - tol && sa <= Math.Max(h.A0, h.A1) + tol)
                    : a.At(h.A0).DistanceTo(a.At(sa)) <= tol);
                if (!known) hits.Add(new SegHit { A0 = sa, B0 = sb, A1 = sa, B1 = sb });
            }
        }

        static void LineLine(LineSeg a, LineSeg b, double tol, List<SegHit> hits)
        {
            var r = a.B - a.A; var s = b.B - b.A;
            var den = Cross2(r, s);
            var la = a.Length; var lb = b.Length;
            if (la == 0 || lb == 0) return;
            // Parallel: an overlap when b lies on a's line within tolerance.
            var offset = Math.Abs(Cross2(b.A - a.A, a.Dir));
            if (Math.Abs(den) <= 1e-12 * la * lb || (offset <= tol && Math.Abs(Cross2(b.B - a.A, a.Dir)) <= tol))
            {
                if (offset > tol) return;
                double p0 = (b.A - a.A) * a.Dir, p1 = (b.B - a.A) * a.Dir;
                double lo = Math.Max(0, Math.Min(p0, p1)), hi = Math.Min(la, Math.Max(p0, p1));
                if (hi - lo > tol)
                {
                    hits.Add(new SegHit { A0 = lo, A1 = hi, B0 = b.Closest(a.At(lo)), B1 = b.Closest(a.At(hi)), Overlap = true });
                }
                return;
            }
            var qp = b.A - a.A;
            var t = Cross2(qp, s) / den;
            var u = Cross2(qp, r) / den;
            double ta = t * la, ub = u * lb;
            if (ta < -tol || ta > la + tol || ub < -tol || ub > lb + tol) return;
            ta = Math.Max(0, Math.Min(la, ta)); ub = Math.Max(0, Math.Min(lb, ub));
            if (Math.Abs(a.At(ta).Z - b.At(ub).Z) > tol) return;
            hits.Add(new SegHit { A0 = ta, B0 = ub, A1 = ta, B1 = ub });
        }

        static bool OnArc(ArcSeg c, Point3d p, double tol, out double s)
        {
            var ang = c.AngleOf(p);
            if (c.IsFull) { s = ang * c.Radius; return true; }
            if (ang <= c.Sweep + tol / c.Radius) { s = Math.Min(ang, c.Sweep) * c.Radius; return true; }
            if (ang >= 2 * Math.PI - tol / c.Radius) { s = 0; return true; }
            s = 0;
            return false;
        }

        static void LineArc(LineSeg l, ArcSeg c, double tol, List<SegHit> hits, bool swap)
        {
            var d = l.Dir; var la = l.Length;
            if (la == 0) return;
            var f = l.A - c.Center;
            var proj = -(f * d);
            var closest = l.A + d * proj;
            var dist = closest.DistanceTo(c.Center);
            var list = new List<double>();
            if (Math.Abs(dist - c.Radius) <= tol) list.Add(proj);
            else if (dist < c.Radius)
            {
                var h = Math.Sqrt(c.Radius * c.Radius - dist * dist);
                list.Add(proj - h); list.Add(proj + h);
            }
            foreach (var t0 in list)
            {
                if (t0 < -tol || t0 > la + tol) continue;
                var t = Math.Max(0, Math.Min(la, t0));
                var p = l.At(t);
                if (!OnArc(c, p, tol, out var s)) continue;
                hits.Add(swap ? new SegHit { A0 = s, B0 = t, A1 = s, B1 = t } : new SegHit { A0 = t, B0 = s, A1 = t, B1 = s });
            }
        }

        static void ArcArc(ArcSeg a, ArcSeg b, double tol, List<SegHit> hits)
        {
            var dc = b.Center - a.Center;
            var d = dc.Length;
            if (d <= tol && Math.Abs(a.Radius - b.Radius) <= tol)
            {
                // One circle: the overlap of the two angle ranges, measured along a.
                var sameDir = a.Plane.ZAxis * b.Plane.ZAxis > 0;
                var bs = a.AngleOf(b.Start) * a.Radius;
                var bLen = b.Length;
                var ranges = new List<(double, double)>();
                double lo = sameDir ? bs : bs - bLen, hi = sameDir ? bs + bLen : bs;
                var full = 2 * Math.PI * a.Radius;
                for (int k = -1; k <= 1; k++)
                {
                    double l0 = Math.Max(0, lo + k * full), h0 = Math.Min(a.Length, hi + k * full);
                    if (h0 - l0 > tol) ranges.Add((l0, h0));
                }
                foreach (var (l0, h0) in ranges)
                {
                    hits.Add(new SegHit { A0 = l0, A1 = h0, B0 = b.Closest(a.At(l0)), B1 = b.Closest(a.At(h0)), Overlap = true });
                }
                return;
            }
            if (d > a.Radius + b.Radius + tol || d < Math.Abs(a.Radius - b.Radius) - tol || d == 0) return;
            var x = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
            var h2 = a.Radius * a.Radius - x * x;
            var u = dc * (1 / d);
            var perp = new Vector3d(-u.Y, u.X, 0);
            var pts = new List<Point3d>();
            var m = a.Center + u * x;
            if (h2 <= tol * tol) pts.Add(m);
            else
            {
                var h = Math.Sqrt(h2);
                pts.Add(m + perp * h); pts.Add(m + perp * -h);
            }
            foreach (var p in pts)
            {
                if (OnArc(a, p, tol, out var sa) && OnArc(b, p, tol, out var sb))
                    hits.Add(new SegHit { A0 = sa, B0 = sb, A1 = sa, B1 = sb });
            }
        }
    }
}
