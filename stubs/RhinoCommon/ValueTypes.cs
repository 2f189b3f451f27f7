// Stand-in for RhinoCommon's geometry value types (Rhino.Geometry): points, vectors, planes,
// transforms, boxes, intervals, arcs, circles and polylines, as plain real math.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        /// <summary>
        /// Unset is internal here, while RhinoCommon exposes Point3d.Unset publicly.
        /// </summary>
        internal static readonly Point3d Unset = new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) { X = point.X; Y = point.Y; Z = point.Z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Only X is compared with the unset value here, so a point with just Y or Z unset still
        /// counts as valid; RhinoCommon checks every coordinate against the unset value.
        /// </summary>
        public bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z)
            && !double.IsInfinity(X) && !double.IsInfinity(Y) && !double.IsInfinity(Z) && X != Unset.X;

        public double DistanceTo(Point3d other) => (this - other).Length;

        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
        public static Vector3d operator -(Point3d point1, Point3d point2) => new Vector3d(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3d vector) { X = vector.X; Y = vector.Y; Z = vector.Z; }
        public Vector3d(Point3d point) { X = point.X; Y = point.Y; Z = point.Z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        internal static Vector3d XAxis => new Vector3d(1, 0, 0);
        internal static Vector3d YAxis => new Vector3d(0, 1, 0);

        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal bool IsTiny => Length < 1e-12;

        public bool Reverse()
        {
            X = -X; Y = -Y; Z = -Z;
            return true;
        }

        public bool Unitize()
        {
            var l = Length;
            if (l < 1e-300) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>Rotates about an axis through the origin (right-hand rule).</summary>
        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            var k = rotationAxis;
            if (!k.Unitize()) return false;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
            var v = this;
            var r = v * c + CrossProduct(k, v) * s + k * ((k * v) * (1 - c));
            X = r.X; Y = r.Y; Z = r.Z;
            return true;
        }

        /// <summary>1 when parallel, -1 when antiparallel, 0 otherwise (within one degree).</summary>
        public int IsParallelTo(Vector3d other)
        {
            var a = this; var b = other;
            if (!a.Unitize() || !b.Unitize()) return 0;
            var d = a * b;
            var cosTol = Math.Cos(Math.PI / 180.0);
            if (d >= cosTol) return 1;
            if (d <= -cosTol) return -1;
            return 0;
        }

        /// <summary>The angle from a to b, counter-clockwise about the plane's normal, 0 to 2 pi.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            var angle = Math.Atan2(by, bx) - Math.Atan2(ay, ax);
            if (angle < 0) angle += 2 * Math.PI;
            if (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }

        internal static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);
        public static Vector3d operator +(Vector3d vector1, Vector3d vector2) => new Vector3d(vector1.X + vector2.X, vector1.Y + vector2.Y, vector1.Z + vector2.Z);
        public static double operator *(Vector3d vector1, Vector3d vector2) => vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z;
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal;
            z.Unitize();
            // X axis: world X projected into the plane, or world Y when the normal lies along X.
            var seed = Math.Abs(z.X) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis;
            var x = seed + z * (-(seed * z));
            x.Unitize();
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        internal Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            xAxis.Unitize();
            var z = Vector3d.CrossProduct(xAxis, yAxis);
            z.Unitize();
            XAxis = xAxis;
            YAxis = Vector3d.CrossProduct(z, xAxis);
            ZAxis = z;
        }

        /// <summary>
        /// Origin and the three axes are internal here, while RhinoCommon's Plane exposes them as
        /// public properties.
        /// </summary>
        internal Point3d Origin { get; set; }
        internal Vector3d XAxis { get; set; }
        internal Vector3d YAxis { get; set; }
        internal Vector3d ZAxis { get; set; }

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), Vector3d.XAxis, Vector3d.YAxis);

        internal Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        internal double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
    }

    /// <summary>A 4x4 affine transform, row-major.</summary>
    public struct Transform
    {
        /// <summary>
        /// A default Transform has no matrix, and Apply and ApplyVector then act as the identity; a
        /// default RhinoCommon Transform is all zeros. Copies of this struct also share one array,
        /// so writing M through one copy changes the other. RhinoCommon's Transform holds its
        /// sixteen values in the struct itself.
        /// </summary>
        internal double[,] M;

        internal static Transform Identity
        {
            get
            {
                var t = new Transform { M = new double[4, 4] };
                for (int i = 0; i < 4; i++) t.M[i, i] = 1;
                return t;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M[0, 3] = motion.X; t.M[1, 3] = motion.Y; t.M[2, 3] = motion.Z;
            return t;
        }

        internal static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var t = Identity;
            var cols = new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis };
            for (int j = 0; j < 3; j++)
            {
                var c = cols[j];
                c.Rotate(angle, axis);
                t.M[0, j] = c.X; t.M[1, j] = c.Y; t.M[2, j] = c.Z;
            }
            var moved = t.ApplyVector(new Vector3d(center));
            t.M[0, 3] = center.X - moved.X; t.M[1, 3] = center.Y - moved.Y; t.M[2, 3] = center.Z - moved.Z;
            return t;
        }

        /// <summary>Flattens onto the world XY plane.</summary>
        internal static Transform ProjectionXY()
        {
            var t = Identity;
            t.M[2, 2] = 0;
            return t;
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M ?? Identity.M;
            return new Point3d(
                m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3],
                m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3],
                m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]);
        }

        internal Vector3d ApplyVector(Vector3d v)
        {
            var m = M ?? Identity.M;
            return new Vector3d(
                m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z,
                m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z,
                m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
        }
    }

    public struct BoundingBox
    {
        internal BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        internal static BoundingBox Empty => new BoundingBox(
            new Point3d(double.MaxValue, double.MaxValue, double.MaxValue),
            new Point3d(double.MinValue, double.MinValue, double.MinValue));

        internal bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        internal void Include(Point3d p)
        {
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        internal void Include(BoundingBox b)
        {
            if (!b.IsValid) return;
            Include(b.Min);
            Include(b.Max);
        }

        internal bool Contains(Point3d p, double tolerance) =>
            p.X >= Min.X - tolerance && p.X <= Max.X + tolerance &&
            p.Y >= Min.Y - tolerance && p.Y <= Max.Y + tolerance &&
            p.Z >= Min.Z - tolerance && p.Z <= Max.Z + tolerance;
    }

    public struct Interval
    {
        internal Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; }
        public double T1 { get; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) / 2;
        internal double Length => T1 - T0;
    }

    /// <summary>An arc: a plane at its centre whose X axis points to the start, a radius and a sweep.</summary>
    public struct Arc
    {
        /// <summary>
        /// Plane, Radius and Angle are internal fields here, while RhinoCommon's Arc exposes them
        /// as public properties.
        /// </summary>
        internal Plane Plane;
        internal double Radius;
        internal double Angle;

        internal Arc(Plane plane, double radius, double angle)
        {
            Plane = plane; Radius = radius; Angle = angle;
        }

        /// <summary>The arc from startPoint through pointOnInterior to endPoint.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            var a = pointOnInterior - startPoint;
            var b = endPoint - startPoint;
            var n = Vector3d.CrossProduct(a, b);
            if (n.IsTiny)
            {
                Plane = default; Radius = 0; Angle = 0;
                return;
            }
            // Circumcentre of the three points.
            var aa = a * a; var bb = b * b;
            var nn = n * n;
            var c = startPoint + (Vector3d.CrossProduct(n, a) * bb + Vector3d.CrossProduct(b, n) * aa) * (1.0 / (2 * nn));
            var x = startPoint - c;
            var y = Vector3d.CrossProduct(n, x);
            Plane = new Plane(c, x, y);
            Radius = x.Length;
            Angle = Vector3d.VectorAngle(startPoint - c, endPoint - c, Plane);
        }

        /// <summary>The arc from pointA, leaving it along tangentA, to pointB.</summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            var chord = pointB - pointA;
            var n = Vector3d.CrossProduct(tangentA, chord);
            if (n.IsTiny)
            {
                Plane = default; Radius = 0; Angle = 0;
                return;
            }
            // The centre lies on the normal to the tangent at pointA, in the plane of tangent and chord.
            var toCentre = Vector3d.CrossProduct(n, tangentA);
            toCentre.Unitize();
            var r = (chord * chord) / (2 * (chord * toCentre));
            var c = pointA + toCentre * r;
            var x = pointA - c;
            var t = tangentA;
            t.Unitize();
            Plane = new Plane(c, x, t);
            Radius = Math.Abs(r);
            Angle = Vector3d.VectorAngle(pointA - c, pointB - c, Plane);
        }

        public Point3d Center
        {
            get => Plane.Origin;
            set { var p = Plane; p.Origin = value; Plane = p; }
        }
    }

    public struct Circle
    {
        internal Plane Plane;
        internal double Radius;

        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius)
        {
            var p = Plane.WorldXY;
            p.Origin = center;
            Plane = p;
            Radius = radius;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new ArcCurve(this));
    }

    /// <summary>An ordered list of points.</summary>
    public class Polyline : List<Point3d>
    {
        /// <summary>
        /// Polyline derives from List&lt;Point3d&gt; here. RhinoCommon's derives from Point3dList
        /// and has members such as Length, SegmentCount and IsClosed, which this stub lacks.
        /// </summary>
        internal Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    public struct ControlPoint
    {
        internal ControlPoint(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
    }

    public struct ComponentIndex
    {
        internal ComponentIndex(ComponentIndexType type) { ComponentIndexType = type; }
        public ComponentIndexType ComponentIndexType { get; }
    }

    /// <summary>What part of an object a reference is to; InvalidType for the whole object.</summary>
    public enum ComponentIndexType
    {
        /// <summary>
        /// Only these three component kinds exist here; RhinoCommon's enum has many more, such as
        /// BrepVertex, BrepFace and MeshVertex.
        /// </summary>
        InvalidType,
        BrepEdge,
        PolycurveSegment
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    public enum RegionContainment
    {
        Disjoint,
        MutualIntersection,
        AInsideB,
        BInsideA
    }

    public enum CurveEnd
    {
        None,
        Start,
        End,
        Both
    }

    [Flags]
    public enum CurveSimplifyOptions
    {
        None = 0,
        SplitAtFullyMultipleKnots = 1,
        RebuildLines = 2,
        RebuildArcs = 4,
        RebuildRationals = 8,
        AdjustG1 = 16,
        Merge = 32,
        All = 63
    }

    public enum Continuity
    {
        None,
        C0_continuous,
        C1_continuous,
        C2_continuous,
        G1_continuous,
        G2_continuous,
        Gsmooth_continuous = 11
    }

    public enum BrepLoopType
    {
        Unknown,
        Outer,
        Inner
    }

    public enum BrepSolidOrientation
    {
        Unknown = -1,
        None = 0,
        Outward = 1,
        Inward = 2
    }
}
