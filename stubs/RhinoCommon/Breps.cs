// Stand-in for RhinoCommon's breps and surfaces (Rhino.Geometry). Plain: a brep is a list of
// faces with their edge curves, and booleans do not trim.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        /// <summary>A planar region: the plane and its loops, the outer loop first.</summary>
        internal Plane Plane;
        internal List<Curve> Loops;
        /// <summary>A strip: a curve swept along a vector.</summary>
        internal Curve Profile;
        internal Vector3d Direction;
        internal bool Flipped;

        internal bool IsPlanar => Loops != null;

        internal Surface() { }

        internal static Surface Planar(Plane plane, List<Curve> loops) => new Surface { Plane = plane, Loops = loops };

        public override bool IsValid => IsPlanar ? Loops.Count > 0 : Profile != null && !Direction.IsTiny;

        public static Surface CreateExtrusion(Curve profile, Vector3d direction) =>
            profile == null || !profile.IsValid ? null : new Surface { Profile = profile.DuplicateCurve(), Direction = direction };

        public Brep ToBrep()
        {
            var b = new Brep();
            b.AddFace(Copy());
            return b;
        }

        internal virtual Surface Copy() => new Surface
        {
            Plane = Plane,
            Loops = Loops?.Select(l => l.DuplicateCurve()).ToList(),
            Profile = Profile?.DuplicateCurve(),
            Direction = Direction,
            Flipped = Flipped
        };

        /// <summary>Edge curves: the loops' pieces, or the strip's two curves and, when open, its two sides.</summary>
        internal IEnumerable<Curve> EdgeCurves()
        {
            if (IsPlanar) return Loops.SelectMany(l => l.DuplicateSegments());
            var moved = Profile.DuplicateCurve();
            moved.Translate(Direction);
            var list = new List<Curve> { Profile.DuplicateCurve(), moved };
            if (!Profile.IsClosed)
            {
                list.Add(new LineCurve(Profile.PointAtStart, moved.PointAtStart));
                list.Add(new LineCurve(Profile.PointAtEnd, moved.PointAtEnd));
            }
            return list;
        }

        public Interval Domain(int direction)
        {
            if (IsPlanar)
            {
                var b = Loops[0].GetBoundingBox(Plane);
                return direction == 0 ? new Interval(b.Min.X, b.Max.X) : new Interval(b.Min.Y, b.Max.Y);
            }
            return direction == 0 ? Profile.Domain : new Interval(0, Direction.Length);
        }

        public Point3d PointAt(double u, double v)
        {
            if (IsPlanar) return Plane.PointAt(u, v);
            var d = Direction; d.Unitize();
            return Profile.PointAt(u) + d * v;
        }

        public Vector3d NormalAt(double u, double v)
        {
            Vector3d n;
            if (IsPlanar) n = Plane.ZAxis;
            else n = Vector3d.CrossProduct(Profile.TangentAt(u), Direction);
            n.Unitize();
            if (Flipped) n.Reverse();
            return n;
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            if (IsPlanar)
            {
                var d = testPoint - Plane.Origin;
                u = d * Plane.XAxis; v = d * Plane.YAxis;
                return true;
            }
            var dir = Direction; dir.Unitize();
            Profile.ClosestPoint(testPoint, out u);
            v = Math.Max(0, Math.Min(Direction.Length, (testPoint - Profile.PointAt(u)) * dir));
            return true;
        }

        public bool GetSurfaceSize(out double width, out double height)
        {
            var u = Domain(0); var v = Domain(1);
            width = u.Length; height = v.Length;
            return true;
        }

        /// <summary>
        /// Always false in this stub; RhinoCommon reports true for a side that collapses to a
        /// point.
        /// </summary>
        public bool IsSingular(int side) => false;

        /// <summary>Not rebuilt here.</summary>
        public NurbsSurface Rebuild(int uDegree, int vDegree, int uPointCount, int vPointCount) => null;

        internal double Area()
        {
            if (!IsPlanar) return Profile.GetLength() * Direction.Length;
            double Shoelace(Curve c)
            {
                var pts = c.Segs.SelectMany(s => s.Samples()).Select(p => { var d = p - Plane.Origin; return (d * Plane.XAxis, d * Plane.YAxis); }).ToList();
                double a = 0;
                for (int i = 0; i < pts.Count; i++)
                {
                    var (x0, y0) = pts[i]; var (x1, y1) = pts[(i + 1) % pts.Count];
                    a += x0 * y1 - x1 * y0;
                }
                return Math.Abs(a) / 2;
            }
            return Shoelace(Loops[0]) - Loops.Skip(1).Sum(Shoelace);
        }

        public override bool Transform(Transform xform)
        {
            if (IsPlanar)
            {
                foreach (var l in Loops) l.Transform(xform);
                var o = xform.Apply(Plane.Origin);
                Plane = new Plane(o, xform.ApplyVector(Plane.XAxis), xform.ApplyVector(Plane.YAxis));
            }
            else
            {
                Profile.Transform(xform);
                Direction = xform.ApplyVector(Direction);
            }
            return true;
        }

        internal override BoundingBox Box()
        {
            var b = BoundingBox.Empty;
            foreach (var c in EdgeCurves()) b.Include(c.Box());
            return b;
        }
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface() { }
    }

    public class BrepFace : Surface
    {
        internal Brep Owner;

        internal BrepFace(Surface surface, Brep owner)
        {
            Plane = surface.Plane; Loops = surface.Loops; Profile = surface.Profile;
            Direction = surface.Direction; Flipped = surface.Flipped;
            Owner = owner;
        }

        public Brep DuplicateFace(bool duplicateMeshes) => ToBrep();

        /// <summary>Not split here.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => null;

        public Surface UnderlyingSurface() => Copy();

        /// <summary>
        /// Only the index is checked and the face keeps its own surface; RhinoCommon swaps in the
        /// brep's surface at that index.
        /// </summary>
        public bool ChangeSurface(int surfaceIndex)
        {
            if (surfaceIndex < 0 || surfaceIndex >= Owner.ExtraSurfaces.Count) return false;
            return true;
        }
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Curve c) { Segs = new List<Seg>(c.Segs); T0 = c.T0; }
    }

    public class BrepLoop : GeometryBase
    {
        internal Curve Curve;
        internal BrepLoop(Curve curve, BrepLoopType type) { Curve = curve; LoopType = type; }
        public BrepLoopType LoopType { get; }
        public override bool IsValid => Curve != null;
        public override bool Transform(Transform xform) => Curve.Transform(xform);
        internal override BoundingBox Box() => Curve.Box();
    }

    public class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>
        /// The centroid is the bounding box centre here; RhinoCommon gives the true area centroid,
        /// which differs for shapes not symmetric in their box.
        /// </summary>
        public static AreaMassProperties Compute(Brep brep) =>
            brep == null ? null : new AreaMassProperties { Area = brep.GetArea(), Centroid = brep.GetBoundingBox(true).Center };

        public void Dispose() { }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        internal readonly List<Surface> ExtraSurfaces = new List<Surface>();
        bool flipped;

        internal const double EdgeTolerance = 1e-6;

        internal void AddFace(Surface s) => FaceList.Add(new BrepFace(s, this));

        public BrepFaceList Faces => new BrepFaceList(FaceList);
        public BrepEdgeList Edges => new BrepEdgeList(UniqueEdges().Select(e => new BrepEdge(e)).ToList());
        public BrepSurfaceList Surfaces => new BrepSurfaceList(FaceList.Cast<Surface>().Concat(ExtraSurfaces).ToList());
        public BrepLoopList Loops => new BrepLoopList(FaceList.Where(f => f.IsPlanar)
            .SelectMany(f => f.Loops.Select((l, i) => new BrepLoop(l, i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner))).ToList());

        public override bool IsValid => FaceList.Count > 0;

        internal static bool SameEdge(Curve a, Curve b, double tol)
        {
            var ma = a.PointAtNormalizedLength(0.5); var mb = b.PointAtNormalizedLength(0.5);
            if (ma.DistanceTo(mb) > tol) return false;
            return (a.PointAtStart.DistanceTo(b.PointAtStart) <= tol && a.PointAtEnd.DistanceTo(b.PointAtEnd) <= tol)
                || (a.PointAtStart.DistanceTo(b.PointAtEnd) <= tol && a.PointAtEnd.DistanceTo(b.PointAtStart) <= tol);
        }

        /// <summary>Each edge curve with the number of faces that hold it.</summary>
        internal List<(Curve edge, int uses)> EdgeUses(double tol)
        {
            var list = new List<(Curve, int)>();
            foreach (var e in FaceList.SelectMany(f => f.EdgeCurves()))
            {
                var i = list.FindIndex(x => SameEdge(x.Item1, e, tol));
                if (i < 0) list.Add((e, 1));
                else list[i] = (list[i].Item1, list[i].Item2 + 1);
            }
            return list;
        }

        IEnumerable<Curve> UniqueEdges() => EdgeUses(EdgeTolerance).Select(x => x.edge);

        public bool IsSolid => IsValid && EdgeUses(EdgeTolerance).All(x => x.uses == 2);
        public bool IsManifold => IsValid && EdgeUses(EdgeTolerance).All(x => x.uses <= 2);

        public BrepSolidOrientation SolidOrientation =>
            !IsSolid ? BrepSolidOrientation.None : flipped ? BrepSolidOrientation.Inward : BrepSolidOrientation.Outward;

        public void Flip()
        {
            flipped = !flipped;
            foreach (var f in FaceList) f.Flipped = !f.Flipped;
        }

        public Brep DuplicateBrep()
        {
            var b = new Brep { flipped = flipped };
            foreach (var f in FaceList) b.AddFace(f.Copy());
            b.ExtraSurfaces.AddRange(ExtraSurfaces.Select(s => s.Copy()));
            b.UserStrings = new Dictionary<string, string>(UserStrings);
            return b;
        }

        public Curve[] DuplicateEdgeCurves() => UniqueEdges().Select(e => e.DuplicateCurve()).ToArray();

        public double GetArea() => FaceList.Sum(f => f.Area());

        public int AddSurface(Surface surface)
        {
            ExtraSurfaces.Add(surface);
            return FaceList.Count + ExtraSurfaces.Count - 1;
        }

        /// <summary>By bounding box.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) =>
            Box().Contains(point, strictlyIn ? -tolerance : tolerance);

        /// <summary>
        /// Always fails with Unset and zero outputs; RhinoCommon finds the closest point on the
        /// brep within the maximum distance.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = default; s = t = 0; normal = new Vector3d();
            return false;
        }

        /// <summary>
        /// Merges nothing and returns false; RhinoCommon joins coplanar neighbouring faces and
        /// returns true when any were merged.
        /// </summary>
        public bool MergeCoplanarFaces(double tolerance) => false;

        /// <summary>A planar face for each closed planar loop of naked edges; null when there is none.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = EdgeUses(tolerance).Where(x => x.uses == 1).Select(x => x.edge).ToList();
            if (naked.Count == 0) return null;
            var loops = Curve.JoinCurves(naked, tolerance).Where(c => c.IsClosed && IsPlanarCurve(c, tolerance)).ToList();
            if (loops.Count == 0) return null;
            var caps = new List<Brep>();
            // Loops are judged planar and grouped by their Z alone, so only horizontal holes are
            // capped; RhinoCommon caps planar holes in any orientation.
            foreach (var group in loops.GroupBy(l => Math.Round(l.PointAtStart.Z / Math.Max(tolerance, 1e-9))))
            {
                var planar = CreatePlanarBreps(group.ToList(), tolerance);
                if (planar != null) caps.AddRange(planar);
            }
            if (caps.Count == 0) return null;
            var b = DuplicateBrep();
            foreach (var f in caps.SelectMany(c => c.FaceList)) b.AddFace(f.Copy());
            return b;
        }

        static bool IsPlanarCurve(Curve c, double tol)
        {
            var b = c.Box();
            return b.Max.Z - b.Min.Z <= tol;
        }

        /// <summary>Not made here.</summary>
        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves) => null;

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>
        /// Closed planar curves nested by containment: each curve at even depth is an outer loop with
        /// the curves directly inside it as inner loops; null when a curve is open.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops.Where(c => c != null).ToList();
            if (loops.Count == 0 || loops.Any(c => !c.IsClosed)) return null;
            // The face plane is always world XY at the first loop's height, whereas RhinoCommon
            // uses the plane of the curves themselves, so loops lying in other planes give
            // different faces.
            var plane = Plane.WorldXY;
            plane.Origin = new Point3d(0, 0, loops[0].PointAtStart.Z);
            bool inside(Curve a, Curve b) => a != b && b.Contains(a.PointAtStart, plane, tolerance) == PointContainment.Inside;
            var parents = loops.ToDictionary(l => l, l => loops.Where(o => inside(l, o)).ToList());
            int depth(Curve l) => parents[l].Count;
            var result = new List<Brep>();
            foreach (var outer in loops.Where(l => depth(l) % 2 == 0))
            {
                var inner = loops.Where(l => parents[l].Contains(outer) && depth(l) == depth(outer) + 1).ToList();
                var b = new Brep();
                var faceLoops = new List<Curve> { outer.DuplicateCurve() };
                faceLoops.AddRange(inner.Select(i => i.DuplicateCurve()));
                b.AddFace(Surface.Planar(plane, faceLoops));
                result.Add(b);
            }
            return result.ToArray();
        }

        /// <summary>Breps that share an edge (ends and midpoint within tolerance) become one.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var groups = brepsToJoin.Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < groups.Count && !merged; i++)
                {
                    var ei = groups[i].FaceList.SelectMany(f => f.EdgeCurves()).ToList();
                    for (int j = i + 1; j < groups.Count && !merged; j++)
                    {
                        if (groups[j].FaceList.SelectMany(f => f.EdgeCurves()).Any(e => ei.Any(x => SameEdge(x, e, tolerance))))
                        {
                            foreach (var f in groups[j].FaceList) groups[i].AddFace(f.Copy());
                            groups.RemoveAt(j);
                            merged = true;
                        }
                    }
                }
            }
            return groups.ToArray();
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var b = new Brep();
            // Faces are pooled untrimmed, so overlapping parts stay inside the result; RhinoCommon
            // trims them away to leave the outer shell.
            foreach (var f in breps.Where(x => x != null).SelectMany(x => x.FaceList)) b.AddFace(f.Copy());
            return b.IsValid ? new[] { b } : null;
        }

        /// <summary>For each first brep: its faces plus the flipped faces of each second brep whose box meets it.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var first in firstSet.Where(x => x != null))
            {
                var b = first.DuplicateBrep();
                // RhinoCommon cuts the first brep by the cutters; here the cutters' faces are only
                // added, flipped, and nothing is trimmed.
                foreach (var cutter in secondSet.Where(x => x != null && BoxesMeet(first.Box(), x.Box(), tolerance)))
                {
                    foreach (var f in cutter.FaceList)
                    {
                        var copy = f.Copy();
                        copy.Flipped = !copy.Flipped;
                        b.AddFace(copy);
                    }
                }
                result.Add(b);
            }
            return result.ToArray();
        }

        /// <summary>A box over the overlap of the two bounding boxes; null when they do not overlap in volume.</summary>
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            // RhinoCommon returns the common volume of the two solids; this stub gives only the
            // box of their bounding boxes' overlap.
            var o = Overlap(firstBrep.Box(), secondBrep.Box());
            if (o.Max.X - o.Min.X <= tolerance || o.Max.Y - o.Min.Y <= tolerance || o.Max.Z - o.Min.Z <= tolerance) return null;
            return new[] { BoxBrep(o) };
        }

        static BoundingBox Overlap(BoundingBox a, BoundingBox b) => new BoundingBox(
            new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
            new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));

        static bool BoxesMeet(BoundingBox a, BoundingBox b, double tol)
        {
            var o = Overlap(a, b);
            return o.Max.X - o.Min.X >= -tol && o.Max.Y - o.Min.Y >= -tol && o.Max.Z - o.Min.Z >= -tol;
        }

        internal static Brep BoxBrep(BoundingBox box)
        {
            var b = new Brep();
            double[] xs = { box.Min.X, box.Max.X }, ys = { box.Min.Y, box.Max.Y }, zs = { box.Min.Z, box.Max.Z };
            Point3d P(int i, int j, int k) => new Point3d(xs[i], ys[j], zs[k]);
            void Side(Point3d a, Point3d c, Point3d d, Point3d e)
            {
                var loop = new PolylineCurve(new[] { a, c, d, e, a });
                b.AddFace(Surface.Planar(new Plane(a, c - a, e - a), new List<Curve> { loop }));
            }
            Side(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0));
            Side(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1));
            Side(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1));
            Side(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1));
            Side(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1));
            Side(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1));
            return b;
        }

        /// <summary>True, with the outline of the boxes' overlap, when the boxes overlap within tolerance.</summary>
        internal static bool IntersectBoxes(Brep a, Brep b, double tol, out Curve[] curves, out Point3d[] points)
        {
            points = new Point3d[0];
            curves = new Curve[0];
            if (a == null || b == null || !BoxesMeet(a.Box(), b.Box(), tol)) return false;
            var o = Overlap(a.Box(), b.Box());
            var z = o.Min.Z;
            curves = new Curve[] { new PolylineCurve(new[] {
                new Point3d(o.Min.X, o.Min.Y, z), new Point3d(o.Max.X, o.Min.Y, z), new Point3d(o.Max.X, o.Max.Y, z),
                new Point3d(o.Min.X, o.Max.Y, z), new Point3d(o.Min.X, o.Min.Y, z) }) };
            return true;
        }

        /// <summary>Not computed here: no curves.</summary>
        internal static bool IntersectPlane(Brep brep, Plane plane, double tol, out Curve[] curves, out Point3d[] points)
        {
            curves = new Curve[0];
            points = new Point3d[0];
            return false;
        }

        /// <summary>
        /// The points of the curve (its pieces' ends and midpoints, and samples) that lie in a planar
        /// face's plane and inside or on its region.
        /// </summary>
        internal static bool IntersectCurve(Curve curve, Brep brep, double tol, out Curve[] overlaps, out Point3d[] points)
        {
            overlaps = new Curve[0];
            var found = new List<Point3d>();
            var candidates = curve.Segs.SelectMany(s => s.Samples().Concat(new[] { s.At(s.Length / 2) }));
            foreach (var f in brep.FaceList.Where(f => f.IsPlanar))
            {
                foreach (var p in candidates)
                {
                    if (Math.Abs(f.Plane.DistanceTo(p)) > tol) continue;
                    var onOuter = f.Loops[0].Contains(p, f.Plane, tol);
                    if (onOuter == PointContainment.Outside) continue;
                    if (f.Loops.Skip(1).Any(l => l.Contains(p, f.Plane, tol) == PointContainment.Inside)) continue;
                    if (!found.Any(q => q.DistanceTo(p) <= tol)) found.Add(p);
                }
            }
            points = found.ToArray();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var f in FaceList) f.Transform(xform);
            foreach (var s in ExtraSurfaces) s.Transform(xform);
            return true;
        }

        internal override BoundingBox Box()
        {
            var b = BoundingBox.Empty;
            foreach (var f in FaceList) b.Include(f.Box());
            return b;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly List<BrepFace> faces;
        internal BrepFaceList(List<BrepFace> faces) { this.faces = faces; }
        public int Count => faces.Count;
        public BrepFace this[int index] => faces[index];
        /// <summary>
        /// Returns true without splitting anything; RhinoCommon splits faces at their kinks.
        /// </summary>
        public bool SplitKinkyFaces() => true;
        public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> edges;
        internal BrepEdgeList(List<BrepEdge> edges) { this.edges = edges; }
        public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        readonly List<BrepLoop> loops;
        internal BrepLoopList(List<BrepLoop> loops) { this.loops = loops; }
        public IEnumerator<BrepLoop> GetEnumerator() => loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepSurfaceList : IEnumerable<Surface>
    {
        readonly List<Surface> surfaces;
        internal BrepSurfaceList(List<Surface> surfaces) { this.surfaces = surfaces; }
        public int Count => surfaces.Count;
        public Surface this[int index] => surfaces[index];
        public IEnumerator<Surface> GetEnumerator() => surfaces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
