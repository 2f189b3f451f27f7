// Stand-in for RhinoCommon's Rhino.Geometry.Intersect: exact curve intersections of line and arc
// pieces, and plain brep intersections: two breps meet where their bounding boxes overlap, and a
// curve meets a brep at the points it has on the brep's planar faces. Nothing is trimmed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        /// <summary>
        /// PointB and ParameterA2 are internal in this stub, and it has no ParameterB, OverlapA or
        /// OverlapB; RhinoCommon exposes the second curve's point, its parameter and both overlap
        /// intervals as public members.
        /// </summary>
        internal Point3d PointB { get; set; }
        public double ParameterA { get; internal set; }
        internal double ParameterA2 { get; set; }
    }

    public class CurveIntersections : IList<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> events;
        internal CurveIntersections(List<IntersectionEvent> events) { this.events = events; }

        public int Count => events.Count;
        public IntersectionEvent this[int index] { get => events[index]; set => events[index] = value; }
        public bool IsReadOnly => true;
        public void Add(IntersectionEvent item) => events.Add(item);
        public void Clear() => events.Clear();
        public bool Contains(IntersectionEvent item) => events.Contains(item);
        public void CopyTo(IntersectionEvent[] array, int arrayIndex) => events.CopyTo(array, arrayIndex);
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
        public int IndexOf(IntersectionEvent item) => events.IndexOf(item);
        public void Insert(int index, IntersectionEvent item) => events.Insert(index, item);
        public bool Remove(IntersectionEvent item) => events.Remove(item);
        public void RemoveAt(int index) => events.RemoveAt(index);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Disposing does nothing here, whereas RhinoCommon's collection frees the native
        /// intersection data it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public static class Intersection
    {
        /// <summary>
        /// overlapTolerance is ignored in this stub, which finds overlaps with tolerance alone;
        /// RhinoCommon uses overlapTolerance when it judges overlaps.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) =>
            Collect(curveA, curveB, tolerance, false);

        public static CurveIntersections CurveSelf(Curve curve, double tolerance) => Collect(curve, curve, tolerance, true);

        static CurveIntersections Collect(Curve a, Curve b, double tol, bool self)
        {
            var events = new List<IntersectionEvent>();
            for (int i = 0; i < a.Segs.Count; i++)
            {
                for (int j = self ? i + 1 : 0; j < b.Segs.Count; j++)
                {
                    foreach (var h in SegMath.Intersect(a.Segs[i], b.Segs[j], tol))
                    {
                        var e = new IntersectionEvent
                        {
                            IsOverlap = h.Overlap,
                            ParameterA = a.ParamOf(i, h.A0),
                            ParameterA2 = a.ParamOf(i, h.A1),
                            PointA = a.Segs[i].At(h.A0),
                            PointA2 = a.Segs[i].At(h.A1),
                            PointB = b.Segs[j].At(h.B0),
                        };
                        if (self && !e.IsOverlap && IsJoint(a, i, j, e.PointA, tol)) continue;
                        events.Add(e);
                    }
                }
            }
            // A point at a joint between pieces, or inside an overlap, is one event.
            var kept = new List<IntersectionEvent>();
            foreach (var e in events.OrderBy(e => e.IsOverlap ? 0 : 1).ThenBy(e => e.ParameterA))
            {
                if (e.IsPoint && kept.Any(k => k.IsOverlap
                        ? e.ParameterA >= Math.Min(k.ParameterA, k.ParameterA2) - tol && e.ParameterA <= Math.Max(k.ParameterA, k.ParameterA2) + tol
                        : k.PointA.DistanceTo(e.PointA) <= tol && k.PointB.DistanceTo(e.PointB) <= tol))
                    continue;
                if (e.IsOverlap && kept.Any(k => k.IsOverlap && Math.Abs(k.ParameterA - e.ParameterA2) <= tol))
                {
                    // Overlaps that continue across a joint join up.
                    var k = kept.First(x => x.IsOverlap && Math.Abs(x.ParameterA - e.ParameterA2) <= tol);
                    k.ParameterA = e.ParameterA; k.PointA = e.PointA;
                    continue;
                }
                var prev = kept.FirstOrDefault(k => k.IsOverlap && Math.Abs(k.ParameterA2 - e.ParameterA) <= tol);
                if (e.IsOverlap && prev != null)
                {
                    prev.ParameterA2 = e.ParameterA2; prev.PointA2 = e.PointA2;
                    continue;
                }
                kept.Add(e);
            }
            return new CurveIntersections(kept.OrderBy(e => e.ParameterA).ToList());
        }

        /// <summary>Neighbouring pieces of one curve meet at their shared end; that is no crossing.</summary>
        static bool IsJoint(Curve c, int i, int j, Point3d p, double tol)
        {
            bool near(Point3d q) => q.DistanceTo(p) <= tol;
            if (j == i + 1 && near(c.Segs[i].End)) return true;
            if (i == 0 && j == c.Segs.Count - 1 && c.IsClosed && near(c.Segs[0].Start)) return true;
            return false;
        }

        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) =>
            Brep.IntersectBoxes(brepA, brepB, tolerance, out intersectionCurves, out intersectionPoints);

        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) =>
            Brep.IntersectPlane(brep, plane, tolerance, out intersectionCurves, out intersectionPoints);

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) =>
            Brep.IntersectCurve(curve, brep, tolerance, out overlapCurves, out intersectionPoints);
    }
}
