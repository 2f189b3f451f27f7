/*
 * Static extension helpers for RhinoCommon geometry in CNC work: curve containment, splitting and
 * span cleanup, brep intersection tests, extrusion of profiles into solids, and a face-by-face
 * brep subtraction. It also holds small dictionary, reflection and settings-file helpers. The
 * geometry helpers build on one another. SubtractBrep falls back from Rhino's boolean difference
 * to SplitByRelationshipTo, which cuts faces with NbSplit and classifies each piece with
 * RelativeTo, which in turn uses InternalPointOnSurface and NbIsPointInside.
 * FindIntersectingRoutGroups reuses the brep Intersects test to cluster routs. Some methods change
 * their inputs in place, notably Explode on a PolyCurve, MoveZ and RepairBrep.
 */
using Cnc.Shared.Loggers;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Cnc.Shared
{
    public static class CncExtensions
    {
        /// <summary>
        /// Decides whether the planar curve outer surrounds inner, measured in planeArg or world XY
        /// when none is given. A closed inner must lie wholly inside outer. An open inner counts as
        /// enclosed in two cases: it never meets outer and its start point is inside, or it has
        /// exactly two intersection events with outer, both end points coincident with outer and
        /// its midpoint inside, as for a chord drawn across a circle. Any other number of
        /// intersection events gives false.
        /// </summary>
        public static bool Encloses(this Curve outer, Curve inner, double tolerance, Plane? planeArg = null)
        {
            Plane containerPlane = planeArg ?? Plane.WorldXY;
            if (inner.IsClosed)
            {
                // inner is passed first, so AInsideB means inner inside outer; touching or
                // overlapping curves produce other relationships and therefore false.
                return Curve.PlanarClosedCurveRelationship(inner, outer, containerPlane, tolerance) == RegionContainment.AInsideB;
            }
            else
            {
                CurveIntersections cis = Intersection.CurveCurve(inner, outer, tolerance, tolerance);
                // With no crossings the open curve lies entirely on one side of outer, so testing
                // a single point, its start, decides for the whole curve.
                if (cis == null || cis.Count() == 0)
                {
                    return outer.Contains(inner.PointAtStart, containerPlane, tolerance) == PointContainment.Inside;
                }
                else if (cis.Count() == 2)
                {
                    // 'outer' encloses an open 'inner' when both of 'inner''s end points lie on 'outer' and its mid point lies inside 'outer'
                    if (outer.Contains(inner.PointAtStart, containerPlane, tolerance) == PointContainment.Coincident &&
                        outer.Contains(inner.PointAtEnd, containerPlane, tolerance) == PointContainment.Coincident &&
                        outer.Contains(MidPoint(inner), containerPlane, tolerance) == PointContainment.Inside)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Midpoint by arc length rather than by parameter, so an uneven parameterisation does not
        /// shift it.
        /// </summary>
        public static Point3d MidPoint(this Curve c)
        {
            return c.PointAtNormalizedLength(0.5);
        }

        /// <summary>
        /// False for null or empty. Count() enumerates a sequence that is not a collection, so a
        /// lazy query is run here and again by any later enumeration.
        /// </summary>
        public static bool ContainsValidItems<T>(this IEnumerable<T> items)
        {
            return items != null && items.Count() > 0;
        }

        /// <summary>
        /// Overload that discards the intersection curves; the fuller overload below sets
        /// definiteOverlap.
        /// </summary>
        public static bool Intersects(this Brep brepA, Brep brepB, double tolerance, out bool definiteOverlap)
        {
            return brepA.Intersects(brepB, tolerance, out _, out definiteOverlap);
        }

        /// <summary>
        /// Returns true when the surfaces of the two breps meet in at least one intersection curve,
        /// after a cheap bounding-box rejection. definiteOverlap is set only when shared volume is
        /// confirmed: either the boolean intersection yields a solid, or, when that boolean returns
        /// null, some face of one brep has an interior point strictly inside the other. A brep
        /// lying wholly inside another without touching its surface produces no curves, so it
        /// returns false. When the boxes do not overlap, ics is an empty array.
        /// </summary>
        public static bool Intersects(this Brep brepA, Brep brepB, double tolerance, out Curve[] ics, out bool definiteOverlap)
        {
            ics = new Curve[] { };
            definiteOverlap = false;
            var bboxA = brepA.GetBoundingBox(false);
            var bboxB = brepB.GetBoundingBox(false);
            // BoxesIntersect compares only X and Y, so breps separated purely in Z still pass this
            // filter and go on to the exact test.
            if (!BoxesIntersect(bboxA, bboxB))
            {
                return false;
            }

            if (Intersection.BrepBrep(brepA, brepB, tolerance, out ics, out _) && ics.Length != 0)
            {
                Brep[] breps = Brep.CreateBooleanIntersection(brepA, brepB, tolerance);
                if (breps == null)
                {
                    // When the boolean fails, one interior point per face of each brep is tested
                    // strictly against the other brep. Both directions are checked because either
                    // brep may be the one reaching into the other.
                    definiteOverlap = brepA.NbExplode().Any(p => brepB.NbIsPointInside(p.InternalPointOnSurface(tolerance), tolerance, true));
                    definiteOverlap |= brepB.NbExplode().Any(p => brepA.NbIsPointInside(p.InternalPointOnSurface(tolerance), tolerance, true));
                }
                else
                {
                    if (breps != null && breps.Any())
                    {
                        // Null entries are skipped and one solid piece is enough. Non-solid pieces
                        // leave definiteOverlap false while the method still returns true.
                        if (breps.Where(b => b != null).Any(b => b.IsSolid))
                        {
                            definiteOverlap = true;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method to return the faces of the input brep as separate Breps
        /// </summary>
        /// <param name="brep"></param>
        /// <returns></returns>
        public static Brep[] NbExplode(this Brep brep)
        {
            List<Brep> breps = new List<Brep>();
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Brep dBrep = brep.Faces[i].DuplicateFace(false);
                // Faces that fail validation, or whose area is 0.01 or less, are dropped. The
                // threshold is in absolute model units and ignores tolerance. The result is never
                // null but may be empty.
                if (dBrep.IsValid && dBrep.GetArea() > 0.01)
                {
                    breps.Add(dBrep);
                }
            }
            return breps.ToArray();
        }

        /// <summary>
        /// Method to assess if point is inside brep. bPt can occur on surface edge and still be true is strictlyIn is false. Is not inside is brep is
        /// inside out.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="bPt"></param>
        /// <param name="tolerance"></param>
        /// <param name="strictyIn"></param>
        /// <returns></returns>
        public static bool NbIsPointInside(this Brep b, Point3d bPt, double tolerance, bool strictyIn)
        {
            // Besides Rhino's inside test, the brep must be an outward-oriented solid. A point
            // within 1 model unit of the surface gets a second check. The unit surface normal at
            // the closest point is dotted with the unitised vector CncHelper.VectorBetweenPoints
            // returns for the point and that closest point, and only a positive product counts as
            // inside. Points farther than 1 unit from the surface, or where ClosestPoint fails,
            // pass on the first test alone.
            if (b.IsPointInside(bPt, tolerance, strictyIn) && b.SolidOrientation == BrepSolidOrientation.Outward)
            {
                if (b.ClosestPoint(bPt, out Point3d cPt, out ComponentIndex ci, out _, out _, 0, out Vector3d v))
                {
                    // The 1 is a fixed distance in model units, independent of tolerance.
                    if (cPt.DistanceTo(bPt) < 1)
                    {
                        v.Unitize();
                        Vector3d vc = CncHelper.VectorBetweenPoints(bPt, cPt);
                        vc.Unitize();
                        double angle = vc * v;
                        return angle > 0;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the point lies strictly closer than tolerance to the curve. ClosestPoint is
        /// already limited to tolerance, so a distant point returns false at the first check.
        /// </summary>
        public static bool ContainsPoint(this Curve c, Point3d p, double tolerance)
        {
            if (!c.ClosestPoint(p, out double t, tolerance))
            {
                return false;
            }
            return p.DistanceTo(c.PointAt(t)) < tolerance;
        }

        /// <summary>
        /// Finds a point on the face's surface away from its edges, for inside/outside tests. It
        /// starts at the midpoint of the longest edge segment, cuts the brep with the plane
        /// perpendicular to that segment there, and takes the midpoint of the first section curve.
        /// If that candidate still lies on an edge, a circle of radius 2×tolerance in the same
        /// plane is intersected with the brep, and a single hit replaces the candidate. With no
        /// section curves the edge midpoint itself is returned. The brep needs at least one edge,
        /// because First throws on an empty list.
        /// </summary>
        public static Point3d InternalPointOnSurface(this Brep surfaceBrep, double tolerance)
        {
            var allEdgesCurves = surfaceBrep.Edges.ToList().Select(e => e.DuplicateCurve()).ToList();
            // Edges are exploded into their smooth pieces, so the longest curve is a single
            // segment with a well-defined perpendicular frame.
            var longestCurve = allEdgesCurves.SelectMany(e => e.Explode()).OrderByDescending(e => e.GetLength()).ToList().First();
            Point3d ptC = longestCurve.PointAtNormalizedLength(0.5);
            double t = 0;
            // PointAtNormalizedLength can fail on a degenerate curve. The parameter midpoint is
            // then used, so t and ptC always refer to the same spot.
            if (ptC.IsValid)
            {
                // Recovers the parameter of the arc-length midpoint; a maximum distance of 0 means
                // the search is unbounded.
                longestCurve.ClosestPoint(ptC, out t, 0);
            }
            else
            {
                t = longestCurve.Domain.Mid;
                ptC = longestCurve.PointAt(t);
            }
            // The frame's plane is normal to the edge tangent, so its section through the face
            // runs across the face, inward from the edge.
            longestCurve.PerpendicularFrameAt(t, out Plane pln);
            Intersection.BrepPlane(surfaceBrep, pln, tolerance, out Curve[] ics, out _);
            if (!ics.ContainsValidItems())
            {
                return ptC;
            }

            var ic = ics.First();
            Point3d ptCandidate = ic.PointAtNormalizedLength(0.5);
            if (!ptCandidate.IsValid)
            {
                ptCandidate = ic.PointAt(ic.Domain.Mid);
            }
            // The section midpoint can land on a boundary, for example when the section runs along
            // another edge. The small circle around the edge point is then tried instead.
            if (allEdgesCurves.Any(ec => ec.ContainsPoint(ptCandidate, tolerance)))
            {
                var tinyC = new Circle(pln, tolerance * 2);
                Intersection.CurveBrep(tinyC.ToNurbsCurve(), surfaceBrep, tolerance, out _, out Point3d[] ptsTC);
                // Exactly one hit is required: zero hits leave nothing to use, and with two or
                // more the code has no way to pick one.
                if (ptsTC.Count() == 1)
                {
                    ptCandidate = ptsTC.First();
                }
            }
            return ptCandidate;
        }

        /// <summary>
        /// Reports whether two bounding boxes overlap in plan. Touching boxes, where one Max equals
        /// the other Min, count as intersecting because every rejection uses a strict comparison. Z
        /// is never compared, so a box above another with overlapping X and Y ranges still returns
        /// true.
        /// </summary>
        public static bool BoxesIntersect(BoundingBox a, BoundingBox b)
        {
            // Check if box A is completely to the left of box B
            if (a.Max.X < b.Min.X) return false;

            // Check if box A is completely to the right of box B
            if (a.Min.X > b.Max.X) return false;

            // Check if box A is completely below box B
            if (a.Max.Y < b.Min.Y) return false;

            // Check if box A is completely above box B
            if (a.Min.Y > b.Max.Y) return false;

            // Boxes intersect in 2D
            return true;
        }

        /// <summary>
        /// Same test as the single-curve ContainsPoint, stopping at the first curve within
        /// tolerance; an empty sequence gives false.
        /// </summary>
        public static bool ContainsPoint(this IEnumerable<Curve> curves, Point3d p, double tolerance)
        {
            foreach (var c in curves)
            {
                if (c.ClosestPoint(p, out double t, tolerance))
                {
                    if (p.DistanceTo(c.PointAt(t)) < tolerance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Explodes the curve into its internal curves based on discontinuities
        /// </summary>
        /// <param name="curve">The input curve</param>
        /// <returns>A list of curve pieces</returns>
        public static List<Curve> ExplodeCurve(this Curve curve)
        {
            List<Curve> curves = new List<Curve>();

            double t1 = curve.Domain.T1;
            double t0 = curve.Domain.T0;
            double t;
            // Walks from the domain start and cuts at each G-smooth discontinuity in turn. Each
            // search starts from the previous break, so the pieces come out in parameter order.
            // Example: a four-segment polyline parameterised 0 to 4 breaks at 1, 2 and 3, and the
            // tail piece from 3 to 4 is added below.
            while (curve.GetNextDiscontinuity(Continuity.Gsmooth_continuous, t0, t1, out t))
            {
                Curve c = curve.Trim(t0, t);
                if (c != null)
                    curves.Add(c);

                t0 = t;
            }

            // Adds the remainder from the last break to the domain end; when there was no break,
            // this is the whole curve.
            if (t0 != t1)
            {
                Curve c = curve.Trim(t0, t1);
                if (c != null)
                    curves.Add(c);
            }

            return curves;
        }

        /// <summary>
        /// Explodes the curve into its internal curves based on discontinuities
        /// </summary>
        /// <param name="curve">The input curve</param>
        /// <returns>An array of curve pieces</returns>
        public static Curve[] Explode(this Curve curve)
        {
            // Dispatches on the runtime type because the typed overloads below are chosen at
            // compile time. Any other curve type comes back whole in a one-element array.
            if (curve is PolylineCurve)
            {
                return ((PolylineCurve)curve).Explode();
            }
            else if (curve is PolyCurve)
            {
                ((PolyCurve)curve).RemoveNesting();
                // RemoveNesting flattens nested polycurves in place, changing the caller's curve,
                // so the explode yields leaf segments rather than sub-polycurves.
                return ((PolyCurve)curve).Explode();
            }
            else if (curve is NurbsCurve)
            {
                return ((NurbsCurve)curve).Explode();
            }
            return new Curve[] { curve };
        }

        /// <summary>
        /// Explodes the curve into its internal polyline curves based on discontinuities
        /// </summary>
        /// <param name="curve">The input curve</param>
        /// <returns>An array of polyline curves</returns>
        public static Curve[] Explode(this PolylineCurve curve)
        {
            // DuplicateSegments gives one curve per polyline segment. A single-span polyline that
            // yields none is returned as itself rather than as an empty array.
            Curve[] ret = curve.DuplicateSegments();
            if (curve.SpanCount == 1 && (ret == null || ret.Length == 0))
            {
                Curve[] clone = { curve };
                return clone;
            }
            return ret;
        }

        /// <summary>
        /// Explodes the curve into its internal curves based on discontinuities
        /// </summary>
        /// <param name="curve">The input curve</param>
        /// <returns>An array of curve pieces</returns>
        public static Curve[] Explode(this NurbsCurve curve)
        {
            // A single-span NURBS curve is returned as the same instance; otherwise
            // DuplicateSegments produces the pieces.
            if (curve.SpanCount == 1)
            {
                Curve[] clone = { curve };
                return clone;
            }
            return curve.DuplicateSegments();
        }

        /// <summary>
        /// Degrees to radians: 180.0 gives π, 90.0 gives π/2.
        /// </summary>
        public static double ToRadians(this double val)
        {
            return (Math.PI / 180) * val;
        }
        /// <summary>
        /// Integer overload: 45 gives π/4, about 0.785.
        /// </summary>
        public static double ToRadians(this int val)
        {
            return (Math.PI / 180) * Convert.ToDouble(val);
        }

        /// <summary>
        /// Runs the intersection in both argument orders and returns true if either finds at least
        /// one event, overlaps included.
        /// </summary>
        public static bool Intersects(this Curve c1, Curve c2, double tolerance)
        {
            bool cls = Intersection.CurveCurve(c1, c2, tolerance, tolerance).Count() > 0;
            if (!cls)
            {
                cls = Intersection.CurveCurve(c2, c1, tolerance, tolerance).Count() > 0;
            }
            return cls;
        }

        /// <summary>
        /// Projects the curve onto the world XY plane and simplifies it
        /// </summary>
        /// <param name="c"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public static Curve ProjectToZPlane(this Curve c, double tol)
        {
            // ProjectToPlane flattens the curve onto z = 0 in world XY; NbSimplify then tries to
            // rebuild it from lines and arcs within tol.
            return Curve.ProjectToPlane(c, Plane.WorldXY).NbSimplify(tol);
        }

        /// <summary>
        /// Returns a simplified copy when Rhino can simplify within tol, otherwise the input curve
        /// itself; invalid curves are returned untouched. Callers can therefore get back the very
        /// instance they passed in.
        /// </summary>
        public static Curve NbSimplify(this Curve curve, double tol)
        {
            Curve rc = curve;
            if (curve.IsValid)
            {
                Curve sCurve = curve.Simplify(CurveSimplifyOptions.All, tol, tol);
                if (sCurve != null)
                {
                    rc = sCurve;
                }
            }
            return rc;
        }

        public static bool EqualsWithinTolerance(this double d1, double d2, double tol)
        {
            // Strict comparison: a difference exactly equal to tol is not counted as equal.
            return Math.Abs(d1 - d2) < tol;

        }

        /// <summary>
        /// Distance between the nearest points of two curves: 0 when they touch or cross, null when
        /// Rhino cannot compute the pair.
        /// </summary>
        public static double? ClosestDistanceTo(this Curve from, Curve to)
        {
            if (!from.ClosestPoints(to, out Point3d pA, out Point3d pB))
            {
                return null;
            }
            return pA.DistanceTo(pB);
        }

        /// <summary>
        /// Breaks a curve into simple spans such as lines, arcs, circles, polylines or leftover
        /// NURBS pieces. It merges pieces that share a circle centre or a line direction, drops
        /// pieces no longer than tolerance, and chains the rest end to start; the ordered chain
        /// goes out through spans. The return value is always the input curve, null for null input,
        /// and invalid input returns with spans null. At least one span must remain before
        /// chaining, since First throws on an empty list.
        /// </summary>
        public static Curve NbSimplifySpans(this Curve curve, double tolerance, out List<Curve> spans)
        {
            if (curve == null)
            {
                spans = null;
                return null;
            }

            if (!curve.IsValid)
            {
                spans = null;
                return curve;
            }

            var original = curve;

            List<Curve> allSpans = new List<Curve>();

            // Each segment is split further at its span boundaries. The finer spans replace the
            // segment only when every one is a line, arc or circle, so a mixed segment stays
            // whole.
            var segs = curve.DuplicateSegments();
            if (segs == null || segs.Length == 0)
            {
                // A curve with no segments but at least one span is kept whole.
                if (curve.SpanCount > 0)
                {
                    allSpans.Add(curve);
                }
            }
            else
            {
                foreach (var seg in segs)
                {
                    var foundSpans = seg.ExplodeSpans();
                    if (foundSpans.All(s => s.IsArc() || s.IsCircle() || s.IsLinear()))
                    {
                        allSpans.AddRange(foundSpans);
                    }
                    else
                    {
                        allSpans.Add(seg);
                    }
                }
            }

            List<Curve> nurbCurves = new List<Curve>();
            List<ArcCurve> arcC = new List<ArcCurve>();
            List<LineCurve> linC = new List<LineCurve>();
            List<Curve> polylineC = new List<Curve>();

            // Sorts spans into buckets. Closed arcs skip the arc bucket and fall through to the
            // polyline or NURBS checks; lines that are not LineCurves are rebuilt from their end
            // points.
            foreach (var s in allSpans)
            {
                if (s.IsLinear())
                {
                    linC.Add(s is LineCurve lc ? lc : new LineCurve(s.PointAtStart, s.PointAtEnd));
                }
                else if (s.IsArc() && s.TryGetArc(out Arc arc) && !s.IsClosed)
                {
                    arcC.Add(new ArcCurve(arc));
                }
                else if (s.IsPolyline() && s.TryGetPolyline(out Polyline pLine))
                {
                    polylineC.Add(new PolylineCurve(pLine));
                }
                else
                {
                    nurbCurves.Add(s);
                }
            }

            List<Curve> arcCs = new List<Curve>();
            if (arcC.Count() > 0)
            {
                // Groups arcs by centre. Each arc joins the first existing key within tolerance of
                // its centre, which a plain dictionary lookup could not do because it needs exact
                // equality; otherwise it starts a new group. Example: centres (0,0,0) and
                // (0.0005,0,0) with tolerance 0.001 share one group.
                Dictionary<Point3d, List<ArcCurve>> acs = new Dictionary<Point3d, List<ArcCurve>>();
                acs.Add(arcC.First().Arc.Center, new List<ArcCurve>() { arcC.First() });

                foreach (var ac in arcC.Skip(1))
                {
                    Point3d? ptC = null;
                    foreach (var pt in acs.Keys)
                    {
                        if (pt.EpsilonEquals(ac.Arc.Center, tolerance))
                        {
                            ptC = pt;
                            break;
                        }
                    }
                    if (ptC == null)
                    {
                        acs.Add(ac.Arc.Center, new List<ArcCurve>() { ac });
                    }
                    else
                    {
                        acs[ptC.Value].Add(ac);
                    }
                }
                foreach (var key in acs.Keys)
                {
                    // Joins co-centred arcs. A joined loop is rebuilt as a full circle through the
                    // centre, in a plane with a +Z normal and with a radius taken from its start
                    // point, and goes to the NURBS bucket. An open joined run becomes one arc
                    // through its start point, start tangent and end point.
                    Curve[] outs = Curve.JoinCurves(acs[key], tolerance);
                    if (outs == null || outs.Length == 0) //cannot join
                    {
                        arcCs.AddRange(acs[key]);
                    }
                    else
                    {
                        foreach (Curve jCurve in outs)
                        {
                            if (jCurve.IsClosed)
                            {
                                double rd = jCurve.PointAtStart.DistanceTo(key);
                                nurbCurves.Add(new ArcCurve(new Circle(new Plane(key, Vector3d.ZAxis), rd)));
                            }
                            else
                            {
                                arcCs.Add(new ArcCurve(new Arc(jCurve.PointAtStart, jCurve.TangentAtStart, jCurve.PointAtEnd)));
                            }
                        }
                    }
                }
            }

            // Groups lines by start tangent; directions with negative X are reversed, so lines
            // running opposite ways land in one group. Grouping uses exact vector equality, so
            // tangents differing in the last digit form separate groups. Directions with X = 0 are
            // not normalised, so (0,1,0) and (0,-1,0) stay apart.
            var lins = linC.GroupBy(lc =>
            {
                Vector3d vLc = new Vector3d(lc.TangentAtStart);

                if (vLc.X < 0) vLc.Reverse();
                return vLc;
            })
                .ToDictionary(g => g.Key, g => g.ToList());

            var linCs = new List<Curve>();

            foreach (var key in lins.Keys)
            {
                // Single lines pass through unchanged. Larger groups are joined, and each joined
                // run is reduced to a straight LineCurve between its ends, dropping interior
                // vertices.
                if (lins[key].Count() == 1)
                {
                    linCs.AddRange(lins[key]);
                }
                else
                {
                    Curve[] outs = Curve.JoinCurves(lins[key], tolerance);
                    if (outs == null || outs.Count() == 0) //cannot join
                    {
                        linCs.AddRange(lins[key]);
                    }
                    else
                    {
                        linCs.AddRange(outs.Select(c => new LineCurve(c.PointAtStart, c.PointAtEnd)));
                    }
                }
            }

            // The order of concatenation decides the first span, which seeds the chain below: a
            // NURBS piece if there is one, then lines, polylines and arcs.
            spans = nurbCurves.Concat(linCs).Concat(polylineC).Concat(arcCs).Where(c => c.IsValid).ToList();

            var lens = spans.Select(s => s.GetLength()).ToList();
            // Short pieces, of length tolerance or less, are removed only when something longer
            // exists, so a curve made entirely of tiny pieces keeps them.
            if (lens.Any(c => c > tolerance))
            {
                List<Curve> newSpans = new List<Curve>();
                for (int i = 0; i < lens.Count(); i++)
                {
                    if (lens[i] > tolerance)
                    {
                        newSpans.Add(spans[i]);
                    }
                }
                spans = newSpans;
            }


            // Tolerance value = the largest gap found that will be joined
            var newOrderedCurves = new LinkedList<Curve>();
            // Greedy chaining: the first span seeds the chain, and each pass attaches one other
            // span whose end meets the chain's current start or end within tolerance, reversing it
            // when needed. Spans never reached are left out of the output. safeLimit caps the
            // number of passes at the span count.
            newOrderedCurves.AddFirst(spans.First());
            Point3d cStart = spans.First().PointAtStart;
            Point3d cEnd = spans.First().PointAtEnd;
            bool foundSpan = false;
            int safe = 0;
            int safeLimit = spans.Count();
            do
            {
                foundSpan = false;
                Curve remove = null;
                // Skip(1) keeps the seed span, which stays at index 0, out of the search. A
                // matched span is removed only after the loop, so the list is not changed while it
                // is being enumerated.
                foreach (var c in spans.Skip(1))
                {
                    if (c.PointAtStart.EpsilonEquals(cEnd, tolerance))
                    {
                        newOrderedCurves.AddLast(c);
                        cEnd = c.PointAtEnd;
                        foundSpan = true;
                    }
                    else if (c.PointAtEnd.EpsilonEquals(cStart, tolerance))
                    {
                        newOrderedCurves.AddFirst(c);
                        cStart = c.PointAtStart;
                        foundSpan = true;
                    }
                    else if (c.PointAtStart.EpsilonEquals(cStart, tolerance))
                    {
                        // Reverse flips the span in place, so its end now meets the chain's start
                        // before it is prepended.
                        c.Reverse();
                        newOrderedCurves.AddFirst(c);
                        cStart = c.PointAtStart;
                        foundSpan = true;
                    }
                    else if (c.PointAtEnd.EpsilonEquals(cEnd, tolerance))
                    {
                        c.Reverse();
                        newOrderedCurves.AddLast(c);
                        cEnd = c.PointAtEnd;
                        foundSpan = true;
                    }
                    if (foundSpan)
                    {
                        remove = c;
                        break;
                    }
                }
                if (foundSpan)
                {
                    spans.Remove(remove);
                }
                safe++;
            } while (foundSpan && safe < safeLimit);
            spans = newOrderedCurves.ToList();
            // Try to join (for nice visualisation) but will still use segmented spans if not a valid join
            var joined = Curve.JoinCurves(newOrderedCurves, tolerance);
            if (joined != null && joined.Count() == 1)
            {
                curve = joined.First();
            }
            return original;
        }

        /// <summary>
        /// Splits at internal span boundaries: a curve of n spans yields n−1 split parameters, the
        /// maximum of every span domain except the last. Example: three spans on [0,3] with knots
        /// at 1 and 2 split into [0,1], [1,2] and [2,3]. A single-span curve returns itself.
        /// </summary>
        public static Curve[] ExplodeSpans(this Curve curve)
        {
            if (curve.SpanCount == 1) return new Curve[] { curve };

            SortedSet<double> kPars = new SortedSet<double>();
            for (int i = 0; i < curve.SpanCount - 1; i++)
            {
                kPars.Add(curve.SpanDomain(i).Max);
            }
            return curve.Split(kPars);
        }

        /// <summary>
        /// False for null or empty sequences; otherwise every brep must be non-null, valid and
        /// manifold.
        /// </summary>
        public static bool ContainsValidBreps(this IEnumerable<Brep> breps)
        {
            return breps != null && breps.Count() > 0 ? breps.All(b => b.IsValidBrep()) : false;
        }

        /// <summary>
        /// As ContainsValidBreps, but every brep must also be a closed solid.
        /// </summary>
        public static bool ContainsValidSolidBreps(this IEnumerable<Brep> breps)
        {
            return breps != null && breps.Count() > 0 ? breps.All(b => b.IsValidSolidBrep()) : false;
        }

        public static bool IsValidBrep(this Brep brep)
        {
            return brep != null && brep.IsValid && brep.IsManifold;
        }

        public static bool IsValidSolidBrep(this Brep brep)
        {
            return brep != null && brep.IsValid && brep.IsManifold && brep.IsSolid;
        }

        /// <summary>
        /// Extrudes the curve straight along +Z by Depth into a brep, optionally capped. A
        /// single-segment curve becomes one extrusion surface. A multi-segment curve is extruded
        /// segment by segment, and the side surfaces are joined, keeping the first joined piece.
        /// With cap set, a non-solid result is closed with CapPlanarHoles or, failing that, with a
        /// planar face from the curve plus a copy moved up by Depth; a result that stays open is
        /// returned as it is. Returns null for an invalid curve or a failed single extrusion.
        /// </summary>
        public static Brep ExtrudeToBrep(this Curve curve, double Depth, double tolerance, bool cap = true)
        {
            if (!curve.IsValid)
            {
                return null;
            }

            Curve first = null;
            Brep outBrep;
            List<Brep> pts = new List<Brep>();
            Curve[] segs = curve.DuplicateSegments();
            // Count() ≤ 1 also covers a curve with no segments; either way the whole curve is
            // extruded as one surface.
            if (segs.Count() <= 1)
            {
                first = curve.DuplicateCurve();
                Surface s = Surface.CreateExtrusion(first, new Vector3d(0, 0, Depth));
                if (s == null)
                {
                    return null;
                }
                outBrep = s.ToBrep();
            }
            else
            {
                // Failed or invalid segment extrusions are skipped rather than aborting, so the
                // joined side wall can have gaps and then fail to cap.
                foreach (var part in segs)
                {
                    Surface s = Surface.CreateExtrusion(part, new Vector3d(0, 0, Depth));

                    if (s != null && s.IsValid)
                    {
                        pts.Add(s.ToBrep());
                    }
                }

                // JoinBreps can return several pieces; only the first is kept.
                outBrep = Brep.JoinBreps(pts, tolerance).First();
            }

            if (cap)
            {
                if (!outBrep.IsSolid)
                {
                    if (first == null)
                    {
                        first = curve.DuplicateCurve();
                    }
                    Brep cappedBrep = outBrep.CapPlanarHoles(tolerance);
                    if (cappedBrep != null && cappedBrep.IsSolid)
                    {
                        outBrep = cappedBrep;
                    }
                    else
                    {
                        //using rib Z range 9 and tol 0.01 - Brep.CreatePlanarBreps gave a bad dimension entry when extruding failed .CapPlanarHoles does not!
                        Brep[] capBreps = Brep.CreatePlanarBreps(first, tolerance);
                        if (capBreps != null && capBreps.Length == 1)
                        {
                            Brep capBrep = capBreps.First();
                            // The lid is a duplicate moved up by Depth, so it sits on the top
                            // edges of the walls. The three-way join must give exactly one solid
                            // to replace outBrep.
                            Brep capLidBrep = (Brep)capBrep.DuplicateBrep().MoveZ(Depth);
                            Brep[] triJoinedBreps = Brep.JoinBreps(new List<Brep>() { capBrep, outBrep, capLidBrep }, tolerance);
                            if (triJoinedBreps != null && triJoinedBreps.Length == 1 && triJoinedBreps.First().IsSolid)
                            {
                                outBrep = triJoinedBreps.First();
                            }
                        }
                    }
                }

                // Gives the solid outward normals, so later IsPointInside and NbIsPointInside
                // checks treat it the right way round. This runs for every capped call, including
                // one that was already solid.
                if (outBrep.SolidOrientation == BrepSolidOrientation.Inward)
                {
                    outBrep.Flip();
                }
            }

            return outBrep;
        }
        /// <summary>
        /// Translates the object in place along Z and returns the same instance. A caller that
        /// needs the original must duplicate it first, as the lid creation above does.
        /// </summary>
        public static GeometryBase MoveZ(this GeometryBase o, double distance)
        {
            o.Translate(new Vector3d(0, 0, distance));
            return o;
        }

        /// <summary>
        /// Normal of the first face at the middle of its UV domain; any other faces of a multi-face
        /// brep are ignored.
        /// </summary>
        public static Vector3d Normal(this Brep b)
        {
            return b.Faces[0].NormalAt(b.Faces[0].Domain(0).Mid, b.Faces[0].Domain(1).Mid);
        }

        /// <summary>
        /// Merges all the possible faces of the brep. A new Brep is returned if a merge occurred and this new Brep is valid based on the supplied
        /// assumption, otherwise the original Brep is returned if a merge did not occur or the new Brep is not valid.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static Brep NbMergeCoplanarFaces(this Brep b, double tolerance, bool assumeSolid = true)
        {
            // Works on a duplicate, so the caller's brep is never changed. A false return from
            // MergeCoplanarFaces, meaning nothing was merged, also gives back the original.
            Brep rc = b.DuplicateBrep();
            if (!rc.MergeCoplanarFaces(tolerance) ||
                (!assumeSolid && !rc.IsValidBrep()) ||
                (assumeSolid && !rc.IsValidSolidBrep()))
            {
                return b;
            }
            return rc;
        }

        /// <summary>
        /// Single-cutter overload that wraps the list version.
        /// </summary>
        public static Brep[] SubtractBrep(this Brep objBrepFrom, Brep objBrepBy, double tolerance, IDebugLogger logger)
        {
            return SubtractBrep(objBrepFrom, new List<Brep>() { objBrepBy }, tolerance, logger);
        }

        /// <summary>
        /// Subtracts the cutter breps from objBrepFrom. Rhino's boolean difference is tried first
        /// and kept only when every result is a valid solid. Otherwise the subtraction is rebuilt
        /// by hand. The main brep's faces are split against the cutters, and the cutters' faces
        /// against the main brep. The main brep's outside pieces, the cutters' inside pieces
        /// (flipped), and coincident main-brep pieces whose normals oppose a cutter piece are then
        /// joined into solids. Returns null when any split fails, and the main brep alone for a
        /// null or empty cutter list.
        /// </summary>
        public static Brep[] SubtractBrep(this Brep objBrepFrom, List<Brep> objBrepBys, double tolerance, IDebugLogger logger)
        {
            if (!objBrepBys.ContainsValidItems())
            {
                return new Brep[] { objBrepFrom };
            }
            Brep[] refinedBreps = Brep.CreateBooleanDifference(new Brep[] { objBrepFrom }, objBrepBys, tolerance);
            if (refinedBreps != null && refinedBreps.ContainsValidSolidBreps())
            {
                for (int i = 0; i < refinedBreps.Count(); i++)
                {
                    // The refinedBreps are for subtracting a single face, consequently many redundant faces are created
                    refinedBreps[i] = refinedBreps[i].NbMergeCoplanarFaces(tolerance, true);
                }
                // Logging is optional: with a null logger these calls are skipped.
                logger?.PreservePreviousLayers();
                logger?.Log(refinedBreps, "Resulting native subtraction of breps");
                return refinedBreps;
            }
            else
            {
                // Fallback path: each face of the main brep is handled as its own single-face
                // brep.
                var objBreps = objBrepFrom.NbExplode();
                if (objBreps == null)
                {
                    return null;
                }

                List<Brep> foundIntersections = new List<Brep>();
                List<Brep> foundOutsides = new List<Brep>();
                List<Brep> foundOnSurfaces = new List<Brep>();
                List<Brep> allBrepBys = new List<Brep>();
                for (int s = 0; s < objBrepBys.Count(); s++)
                {
                    // Faces are collected from every cutter; each is later split only against the
                    // main brep.
                    allBrepBys.AddRange(objBrepBys[s].NbExplode());
                }

                List<Brep> allInsideBrepFroms = new List<Brep>();
                List<Brep> allOutsideBrepFroms = new List<Brep>();
                List<Brep> allOnSurfaceBrepFroms = new List<Brep>();

                foreach (var b in objBreps)
                {
                    // Each main-brep face is classified against all cutters at once, so a piece
                    // counts as inside if it lies inside any cutter.
                    if (!b.SplitByRelationshipTo(objBrepBys, tolerance, out Brep[] ins, out Brep[] outs, out Brep[] onS, logger))
                    {
                        return null;
                    }
                    allInsideBrepFroms.AddRange(ins);
                    allOutsideBrepFroms.AddRange(outs);
                    allOnSurfaceBrepFroms.AddRange(onS);
                }

                logger?.PreservePreviousLayers();

                // Split the breps to subtract into pieces using the main brep
                foreach (var b in allBrepBys)
                {
                    if (!b.SplitByRelationshipTo(objBrepFrom, tolerance, out Brep[] ins, out Brep[] outs, out Brep[] onS, logger))
                    {
                        return null;
                    }

                    if (ins != null && ins.Count() > 0)
                    {
                        // flip brep to be used to cut the main brep
                        for (int f = 0; f < ins.Count(); f++)
                        {
                            // Flip changes these split pieces in place. They are fresh breps made
                            // from duplicated faces, not the caller's cutters, and once flipped
                            // they become the walls of the cavity.
                            ins[f].Flip();
                        }
                        foundIntersections.AddRange(ins);
                    }
                    if (outs != null && outs.Count() > 0)
                    {
                        foundOutsides.AddRange(outs);
                    }
                    if (onS != null && onS.Count() > 0)
                    {
                        foundOnSurfaces.AddRange(onS);
                    }
                }

                List<Brep> unjointBrepBys = new List<Brep>();

                // Add sections of the main brep that lie outside the breps to subtract
                unjointBrepBys.AddRange(allOutsideBrepFroms);

                // Add the flipped sections of the breps to subtract that lie inside the main brep
                unjointBrepBys.AddRange(foundIntersections);

                // Only add polysurface breps that are on the surface of the main brep
                foreach (var onS in foundOnSurfaces)
                {
                    // A main-brep piece lying on a cutter's surface is kept only where a cutter
                    // piece coincides with it and faces the opposite way. When either surface is
                    // NURBS, the match is by area and centroid within tolerance. Otherwise
                    // single-face pairs must intersect and have opposite normals at an interior
                    // point of the main-brep piece.
                    AreaMassProperties onSAmp = AreaMassProperties.Compute(onS);
                    foreach (var inCut in allOnSurfaceBrepFroms)
                    {
                        if (onS.Surfaces.First() is NurbsSurface || inCut.Surfaces.First() is NurbsSurface)
                        {
                            AreaMassProperties inCutAmp = AreaMassProperties.Compute(inCut);
                            // Example: at tolerance 0.01, two coincident square pieces of area 4.0
                            // with equal centroids pass, while a 4.0 piece against a 3.9 piece
                            // does not.
                            if (Math.Abs(onSAmp.Area - inCutAmp.Area) < tolerance)
                            {
                                if (onSAmp.Centroid.DistanceTo(inCutAmp.Centroid) < tolerance)
                                {
                                    // Have to consider whether the normals are different - eg via subtraction with a box
                                    if (onS.Faces.First().NormalAt(onSAmp.Centroid).IsParallelTo(inCut.Faces.First().NormalAt(inCutAmp.Centroid)) == -1)
                                    {
                                        unjointBrepBys.Add(inCut);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (onS.Faces.Count == 1 && inCut.Faces.Count == 1)
                            {
                                if (onS.Intersects(inCut, tolerance, out bool definiteOverlap))
                                {
                                    var pt = inCut.InternalPointOnSurface(tolerance);
                                    if (onS.Faces.First().NormalAt(pt).IsParallelTo(inCut.Faces.First().NormalAt(pt)) == -1)
                                    {
                                        unjointBrepBys.Add(inCut);
                                    }
                                }
                            }
                        }
                    }
                }

                logger?.Log(unjointBrepBys, "Breps before join");

                // Both the boolean result and the output array of CncHelper.NbJoinIntoSolid are
                // inspected below, and jBs is returned in every case.
                bool result = CncHelper.NbJoinIntoSolid(unjointBrepBys, tolerance, out Brep[] jBs, logger, true);
                logger?.Log(jBs, "joinedBreps");
                var invalidBreps = jBs.Where(jb => !jb.IsValidSolidBrep()).ToList();
                // Repairs results that are not valid solids. For each such brep, faces with area
                // under tolerance are dropped and the rest rejoined, and the brep is replaced only
                // when exactly one piece results. A brep with no tiny faces, or one that rejoins
                // into several pieces, is returned unchanged.
                if (!result || invalidBreps.Count() > 0)
                {
                    for (int j = 0; j < jBs.Count(); j++)
                    {
                        if (!jBs[j].IsValidSolidBrep())
                        {
                            var fBs = jBs[j].NbExplode();
                            int ind = 0;
                            List<Brep> validBreps = new List<Brep>();
                            for (int s = 0; s < fBs.Count(); s++)
                            {
                                if (fBs[s].GetArea() < tolerance)
                                {
                                    ind++;
                                }
                                else
                                {
                                    validBreps.Add(fBs[s]);
                                }
                            }
                            if (ind > 0)
                            {
                                var mergedBrep = Brep.JoinBreps(validBreps, tolerance);
                                if (mergedBrep != null && mergedBrep.Count() == 1)
                                {
                                    jBs[j] = mergedBrep.First();
                                }
                            }
                        }
                    }
                }
                return jBs;
            }
        }

        /// <summary>
        /// Projects p onto the face to get its UV parameters, then returns the face normal there.
        /// </summary>
        public static Vector3d NormalAt(this BrepFace bf, Point3d p)
        {
            bf.ClosestPoint(p, out double u, out double v);
            return bf.NormalAt(u, v);
        }

        /// <summary>
        /// Single-main-brep overload.
        /// </summary>
        public static bool SplitByRelationshipTo(this Brep surfaceBrep, Brep mainBrep, double tolerance, out Brep[] insides, out Brep[] outsides, out Brep[] onSurfaces, IDebugLogger logger)
        {
            return SplitByRelationshipTo(surfaceBrep, new Brep[] { mainBrep }, tolerance, out insides, out outsides, out onSurfaces, logger);
        }

        /// <summary>
        /// Splits surfaceBrep along its intersections with the main breps and sorts the pieces into
        /// those inside any main brep, those on a main brep's surface, and the rest, outside. The
        /// intersection curves come from CncHelper.CncIntersectSurfaceSolid for each main brep; the
        /// pieces come from NbSplit and are classified by RelativeTo. With no intersection curves
        /// at all, the whole brep goes inside or outside by one interior-point test. Returns false,
        /// with all three outputs null, only when NbSplit fails.
        /// </summary>
        public static bool SplitByRelationshipTo(this Brep surfaceBrep, IEnumerable<Brep> mainBreps, double tolerance, out Brep[] insides, out Brep[] outsides, out Brep[] onSurfaces, IDebugLogger logger)
        {
            List<Brep> insidesList = new List<Brep>();
            List<Brep> outsidesList = new List<Brep>();
            List<Brep> onSurfacesList = new List<Brep>();
            insides = null;
            outsides = null;
            onSurfaces = null;

            List<Brep> inBreps = new List<Brep>() { surfaceBrep };
            inBreps.AddRange(mainBreps);
            logger?.Log(inBreps, "Breps involved in SplitByRelationshipTo");
            List<Curve> allSplitCurves = new List<Curve>();
            foreach (Brep mainBrep in mainBreps)
            {
                CncHelper.CncIntersectSurfaceSolid(mainBrep, surfaceBrep, tolerance, out Curve[] splitCurves, logger);
                if (splitCurves != null && splitCurves.Length > 0)
                {
                    allSplitCurves.AddRange(splitCurves);
                }
            }

            logger?.PreservePreviousLayers();

            if (allSplitCurves.Count() > 0)
            {
                // Curves are exploded into segments, invalid ones are removed and the rest
                // simplified before splitting, so the face is cut by lines and arcs where
                // possible.
                allSplitCurves = allSplitCurves.SelectMany(c => c.Explode()).ToList();
                logger?.Log(allSplitCurves, "Original intersection curves");
                allSplitCurves = allSplitCurves.Where(ic => ic.IsValid).Select(ic => ic.NbSimplify(tolerance)).ToList();
                Brep[] bBreps = surfaceBrep.NbSplit(allSplitCurves.ToArray(), tolerance);
                logger?.Log(allSplitCurves, "SplitBy intersection curves");
                logger?.Log(bBreps, "SplitBy split breps");

                if (bBreps == null)
                {
                    return false;
                }

                foreach (var b in bBreps)
                {
                    // Inside takes priority over on-surface, then outside: a piece inside one main
                    // brep and on the surface of another is reported as inside.
                    if (mainBreps.Any(mb => b.RelativeTo(mb, tolerance) == RelativeBrepPosition.Inside))
                    {
                        insidesList.Add(b);
                    }
                    else if (mainBreps.Any(mb => b.RelativeTo(mb, tolerance) == RelativeBrepPosition.OnSurface))
                    {
                        onSurfacesList.Add(b);
                    }
                    else
                    {
                        outsidesList.Add(b);
                    }
                }
            }
            else
            {
                var pointToTest = surfaceBrep.InternalPointOnSurface(tolerance);
                // The test is strict, so in this branch a surface lying on a main brep's boundary
                // counts as outside.
                if (mainBreps.Any(mb => mb.IsPointInside(pointToTest, tolerance, true)))
                {
                    // Scenes in rasterRibTests from left 200, right 198 and bottom 199
                    // can end up differently on different machines (Linux v Windows)
                    insidesList.Add(surfaceBrep);
                }
                else
                {
                    outsidesList.Add(surfaceBrep);
                }
            }

            insides = insidesList.ToArray();
            outsides = outsidesList.ToArray();
            onSurfaces = onSurfacesList.ToArray();

            logger?.Log(insides, "Split breps inside main brep");
            logger?.Log(outsides, "Split breps outside main brep");
            logger?.Log(onSurfaces, "Split breps on surface of main brep");

            return true;
        }

        /// <summary>
        /// Splits the first face of b by the curves and returns each resulting face as its own
        /// brep; a multi-face b has only Faces[0] split. Invalid pieces are joined with each other
        /// and added back. For a non-solid b where CncHelper.GetSingularities returns true, pieces
        /// with any edge of length tolerance or less are dropped. Returns null when Rhino's split
        /// fails.
        /// </summary>
        public static Brep[] NbSplit(this Brep b, IEnumerable<Curve> splitCurves, double tolerance)
        {
            List<Brep> rc = new List<Brep>();

            // The split runs on a duplicate, so the caller's brep is untouched.
            Brep bw = b.DuplicateBrep();

            //.Split does not give a default tolerance (just uses document) so the return breps may not be good. A brep with discoincident end points was produced
            var cutb = bw.Faces[0].Split(splitCurves, tolerance);

            if (cutb == null)
            {
                return null;
            }

            for (int i = 0; i < cutb.Faces.Count(); i++)
            {
                rc.Add(cutb.Faces[i].DuplicateFace(false));
            }

            var invalidsWithin = rc.Where(sb => !sb.IsValid);

            if (invalidsWithin.Count() > 0)
            {
                List<Brep> joined = new List<Brep>();
                joined.AddRange(rc.Where(sb => sb.IsValid));
                // JoinBreps may merge the invalid pieces into fewer breps; its outputs replace
                // those pieces.
                joined.AddRange(Brep.JoinBreps(invalidsWithin, tolerance));
                rc = joined;
            }

            // if the 'surface' is not central to 'b' new breps are created with sides that cannot be extruded - thus if splits do not produce valid
            // Breps then they are silently ignored - not just for planar surfaces - updated to be any surface type as .Split likely to have the same issue
            if (!b.IsSolid)
            {
                // This edge-length filter applies only to open breps; a solid b keeps every piece.
                if (CncHelper.GetSingularities(b, out List<Surface> topBottoms, out List<Point3d> corners))
                {
                    List<Brep> validBreps = new List<Brep>();
                    foreach (var p in rc)
                    {
                        if (p.Edges.All(e => e.GetLength() > tolerance))
                        {
                            validBreps.Add(p);
                        }
                    }
                    rc = validBreps;
                }
            }
            return rc.ToArray();
        }

        /// <summary>
        /// Classifies brep b against mainBrep by sampling. An interior point of b that is strictly
        /// inside, by NbIsPointInside, gives Inside; one outside even the non-strict test gives
        /// Outside. A point on the boundary is inconclusive, so the midpoints of b's edge segments
        /// are tested next: any strictly inside gives Inside, and any outside gives Outside. Only
        /// when every sample lies on mainBrep's surface is OnSurface returned.
        /// </summary>
        public static RelativeBrepPosition RelativeTo(this Brep b, Brep mainBrep, double tolerance)
        {
            Point3d pointToTest = b.InternalPointOnSurface(tolerance);

            if (mainBrep.NbIsPointInside(pointToTest, tolerance, true))
            {
                return RelativeBrepPosition.Inside;
            }
            if (!mainBrep.IsPointInside(pointToTest, tolerance, false))
            {
                return RelativeBrepPosition.Outside;
            }

            var edgePoints = b.DuplicateEdgeCurves().SelectMany(c => c.Explode()).Select(c => c.MidPoint()).ToList();
            if (edgePoints.Any(ep => mainBrep.IsPointInside(ep, tolerance, true)))
            {
                return RelativeBrepPosition.Inside;
            }
            if (edgePoints.Any(ep => !mainBrep.IsPointInside(ep, tolerance, false)))
            {
                return RelativeBrepPosition.Outside;
            }

            return RelativeBrepPosition.OnSurface;
        }

        /// <summary>
        /// Removes doubled-back or overlapping segments from a multi-segment curve. Points where
        /// segments overlap are collected, and every segment is split there. Duplicate pieces, with
        /// the same end points in either direction and equal length, are dropped, and the rest are
        /// joined. The simplified join is returned only if it comes out as one piece; otherwise, or
        /// for a curve with a single segment, the input is returned.
        /// </summary>
        public static Curve CleanCurve(this Curve crv, double tolerance)
        {
            var cs = crv.Explode();
            if (cs == null)
            {
                return crv;
            }

            if (cs.Count() == 1)
            {
                return crv;
            }

            List<Point3d> ics = new List<Point3d>();
            List<Curve> toBeRemoved = new List<Curve>();
            foreach (Curve c1 in cs)
            {
                foreach (var oc in cs.Where(e => e != c1))
                {
                    // For an overlap event, PointA and PointA2 are the ends of the overlapping
                    // stretch on c1, and each is added once, deduplicated within tolerance.
                    // Example: segments (0,0)-(10,0) and (10,0)-(4,0) overlap from x=4 to x=10,
                    // giving split points at x=4 and x=10.
                    foreach (var io in Intersection.CurveCurve(c1, oc, tolerance, tolerance).Where(i => i.IsOverlap))
                    {
                        if (ics.All(p => !p.EpsilonEquals(io.PointA, tolerance)))
                        {
                            ics.Add(io.PointA);
                        }
                        if (ics.All(p => !p.EpsilonEquals(io.PointA2, tolerance)))
                        {
                            ics.Add(io.PointA2);
                        }
                    }
                }
            }

            List<Curve> cand = new List<Curve>();
            foreach (var c in cs)
            {
                // Every segment is split at every collected point. SplitByPoints is called with no
                // distance limit, so a point not on a segment still maps to its nearest parameter.
                cand.AddRange(c.SplitByPoints(ics));
            }

            foreach (Curve c1 in cand)
            {
                // The first piece of any duplicate pair survives. Once c1 is kept, every matching
                // piece is marked, and marked pieces are never used to mark others.
                if (!toBeRemoved.Contains(c1))
                {
                    foreach (var oc in cand.Where(c => c != c1))
                    {
                        // Continuing the example, the two pieces from x=4 to x=10 match in end
                        // points and in length 6, so one is removed.
                        if (c1.EdgePointsEqualWithinTolerance(oc, tolerance) && c1.GetLength().EqualsWithinTolerance(oc.GetLength(), tolerance))
                        {
                            toBeRemoved.Add(oc);
                        }
                    }
                }
            }

            Curve[] joined = Curve.JoinCurves(cand.Where(c => !toBeRemoved.Any(r => c == r)).ToList(), tolerance);
            if (joined == null || joined.Count() != 1)
            {
                return crv;
            }

            return joined.First().NbSimplify(tolerance);
        }

        /// <summary>
        /// Collects the curve parameter nearest each point and splits the curve there. With
        /// maximumDistance above zero, points farther than that from the curve are ignored; at the
        /// default of 0, every point contributes, however distant.
        /// </summary>
        public static Curve[] SplitByPoints(this Curve c, IEnumerable<Point3d> points, double maximumDistance = 0)
        {
            List<double> parameters = new List<double>();
            foreach (var pt in points)
            {
                if (maximumDistance > 0)
                {
                    if (c.ClosestPoint(pt, out double t, maximumDistance))
                    {
                        parameters.Add(t);
                    }
                }
                else
                {
                    if (c.ClosestPoint(pt, out double t))
                    {
                        parameters.Add(t);
                    }
                }
            }
            return c.Split(parameters);
        }

        public static bool EdgePointsEqualWithinTolerance(this Curve c1, Curve c2, double tol)
        {
            var c1pts = c1.EdgePoints();
            var c2pts = c2.EdgePoints();
            // Orientation-insensitive: each end of c1 must match either end of c2 within tol. Both
            // ends of c1 may match the same end of c2, so a closed c1 matches any c2 that starts
            // or ends at its seam.
            return c1 != null && c2 != null && c1pts.All(p1 => p1.EpsilonEquals(c2pts[0], tol) || p1.EpsilonEquals(c2pts[1], tol));
        }

        public static Point3d[] EdgePoints(this Curve c)
        {
            // Start point first, then end point.
            return new Point3d[] { c.PointAtStart, c.PointAtEnd };
        }

        /// <summary>
        /// Get all types in an assembly - with test whether we can load them first.
        /// </summary>
        /// <param name="assembly">Assembly to analyze.</param>
        /// <returns>An IEnumerable of types that can be successfully loaded from the input assembly.</returns>
        /// <remarks>
        /// Assembly.GetExportedTypes can also throw exceptions when loading types, however we won't
        /// as we're using the simpler Assembly.GetTypes
        /// </remarks>
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The exception carries the types that did load, with nulls for those that failed;
                // only the nulls are filtered out.
                return e.Types.Where(t => t != null);
            }
        }

        public static Vector3d[] PerpendicularVectorsXY(this Vector3d v, bool unitise = false)
        {
            // Both in-plane perpendiculars, left first.
            return new Vector3d[] { LeftPerpendicularXY(v, unitise), RightPerpendicularXY(v, unitise) };
        }

        /// <summary>
        /// Rotates the XY part 90° counter-clockwise and drops Z, so (1,0,5) becomes (0,1,0). A
        /// vector with zero X and Y stays zero even with unitise, because Unitize cannot scale a
        /// zero vector.
        /// </summary>
        public static Vector3d LeftPerpendicularXY(this Vector3d v, bool unitise = false)
        {
            var pv = new Vector3d(-v.Y, v.X, 0);
            if (unitise)
            {
                pv.Unitize();
            }
            return pv;
        }

        /// <summary>
        /// Clockwise counterpart: (1,0,5) becomes (0,-1,0).
        /// </summary>
        public static Vector3d RightPerpendicularXY(this Vector3d v, bool unitise = false)
        {
            var pv = new Vector3d(v.Y, -v.X, 0);
            if (unitise)
            {
                pv.Unitize();
            }
            return pv;
        }

        /// <summary>
        /// Tries to turn b into an outward-facing solid: it caps planar holes when open, flips
        /// inward-facing solids, merges coplanar faces and splits kinky faces. Flip and
        /// SplitKinkyFaces work in place, so the caller's brep can change when no capped copy was
        /// made. NbMergeCoplanarFaces runs with its solid check, so the merge is discarded unless
        /// the result is a valid solid.
        /// </summary>
        public static Brep RepairBrep(this Brep b, double tolerance)
        {
            if (!b.IsSolid)
            {
                // CapPlanarHoles returns null on failure; the uncapped brep is then kept.
                b = b.CapPlanarHoles(tolerance) ?? b;
            }
            if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward)
            {
                b.Flip();
            }
            b = b.NbMergeCoplanarFaces(tolerance);
            b.Faces.SplitKinkyFaces();
            return b;
        }

        /// <summary>
        /// Examines the contents of the input IRout List to find Breps
        /// that geometrically overlap to form RoutGroups composed of the
        /// overlapping Breps. Assumes the input is non-stock Breps as the
        /// primary use is for creating routes.
        /// 
        /// All input IRouts will be returned in a new RoutGroup.
        /// Routs that result in a Brep that is in no way intersected by
        /// any other breps will be in a RoutGroup of one Brep.
        /// </summary>
        /// <param name="nonStockRouts"></param>
        /// <returns>List of RoutGroups</returns>
        public static List<RoutGroup> FindIntersectingRoutGroups(this IEnumerable<IRout> nonStockRouts, double curveProximityThreshold,
                                                                 double tolerance, IDebugLogger logger)
        {
            // Greedy clustering of routs by their breps. The first remaining rout seeds a group.
            // Each inner pass scans the remaining routs and moves in the first one whose brep
            // intersects any brep already in the group, with either a definite overlap or a
            // successful CncHelper.NbBooleanUnionSimple. Passes repeat until one adds nothing; the
            // group is then closed and the next remaining rout seeds a new one. Each rout ends up
            // in exactly one group. The input must hold at least one rout, since First throws on
            // an empty list.
            var groups = new List<RoutGroup>(); // list of routGroups that may intersect with many breps
            var remainingIRouts = new List<IRout>(); // New List so that Linq can be used on this List
            remainingIRouts.AddRange(nonStockRouts);
            int outerCount = 0;

            do
            {
                outerCount++;
                int innerCount = 0;

                var poppedBrep = remainingIRouts.First();
                var cGroup = new RoutGroup(tolerance);
                cGroup.Add(poppedBrep);
                logger?.Log(poppedBrep.Brep, $"   Added to outerCount #{outerCount}");
                remainingIRouts.Remove(poppedBrep);

                bool breakNow;

                do
                {
                    innerCount++;
                    breakNow = false;

                    var searchList = new List<IRout>();
                    // A copy is iterated because the matched rout is removed from remainingIRouts
                    // inside the loop.
                    searchList.AddRange(remainingIRouts);

                    foreach (var routPair in searchList)
                    {
                        logger?.PreservePreviousLayers();

                        logger?.Log(routPair.Brep, $" routBeingSearched for innerCount #{innerCount}");

                        foreach (var cgB in cGroup.Breps)
                        {
                            logger?.Log(cgB, $" currGrpBrep for innerCount #{innerCount}");
                            if (routPair.Brep.Intersects(cgB, tolerance, out bool definiteOverlap))
                            {
                                // && binds tighter than ||, so a definite overlap alone is enough;
                                // otherwise the union must return true and also report unionWork.
                                if (definiteOverlap || CncHelper.NbBooleanUnionSimple(routPair.Brep, cgB, tolerance, out var unionedBreps, out bool unionWork) && unionWork)
                                {
                                    breakNow = true;
                                }
                                else
                                {
                                    logger?.Log(routPair.Brep, $"   intersecting but non-unionable brep for innerCount #{innerCount}");
                                }
                            }
                            else
                            {
                                logger?.Log(routPair.Brep, $"   Non-intersecting brep for innerCount #{innerCount}");
                            }
                        }

                        // After a match the scan restarts from the beginning, so the grown group
                        // is tested again against every remaining rout.
                        if (breakNow)
                        {
                            remainingIRouts.Remove(routPair);
                            breakNow = true;
                            cGroup.Add(routPair);
                            break;
                        }
                    }
                }
                while (breakNow && remainingIRouts.Count() > 0);

                groups.Add(cGroup);
            } while (remainingIRouts.Count() > 0);
            return groups;
        }

        /// <summary>
        /// Height of the brep's exact bounding box along world Z.
        /// </summary>
        public static double MaxZRange(this Brep b)
        {
            BoundingBox bbox = b.GetBoundingBox(true);
            return bbox.Max.Z - bbox.Min.Z;
        }

        /// <summary>
        /// Appends v to the list stored under k, creating the list on first use. Returns false when
        /// the dictionary throws, for example on a null key.
        /// </summary>
        public static bool Upsert<U, V>(this Dictionary<U, List<V>> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                {
                    d[k].Add(v);
                }
                else
                {
                    d.Add(k, new List<V>() { v });
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sequence version. An existing list gets vs appended. A new key stores a fresh list
        /// copied from vs, so later changes to vs do not alter it.
        /// </summary>
        public static bool Upsert<U, V>(this Dictionary<U, List<V>> d, U k, IEnumerable<V> vs)
        {
            try
            {
                if (d.ContainsKey(k))
                {
                    d[k].AddRange(vs);
                }
                else
                {
                    d.Add(k, vs.ToList());
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the value under an existing key or adds a new entry; returns false only if the
        /// dictionary throws.
        /// </summary>
        public static bool Upsert<U, V>(this Dictionary<U, V> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                {
                    d[k] = v;
                }
                else
                {
                    d.Add(k, v);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or its content cannot be parsed as Settings.
        /// </summary>
        public static Settings DeserialiseSettingsFromFile(this string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            return File.ReadAllText(filePath).DeserialiseSettingsFromJson();
        }

        /// <summary>
        /// Encodes the text as UTF-8 and reads it as Settings with DataContractJsonSerializer. Any
        /// exception, including one from malformed JSON or null content, yields null.
        /// </summary>
        public static Settings DeserialiseSettingsFromJson(this string content)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Settings));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                {
                    return (Settings)serializer.ReadObject(ms);
                }
            }
            catch { return null; }
        }
    }
}
