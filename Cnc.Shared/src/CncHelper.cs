using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.Collections;
using Rhino.UI;
using System.IO;
using Cnc.Shared.Loggers;
using System.Net.Http;

namespace Cnc.Shared
{
    /// <summary>
    /// Stores any static functions used by the CncMaker addin, its input dialogue or both.
    /// </summary>
    public class CncHelper
    {
        #region Record/Replay region helper functions

        /// <summary>
        /// Returns the vector between the two passed points
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public static Vector3d VectorBetweenPoints(Point3d from, Point3d to)
        {
            return new Vector3d(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
        }

        #endregion

        #region Plugin Brep Helper Functions 

        /// <summary>
        /// This function has got the faster implementation, but a worse result that JoinBreps()!  It does at least cope
        /// well with flat Breps. It won't add extra vertices.
        /// </summary>
        /// <param name="bs">The input Breps</param>
        /// <param name="tolerance"></param>
        /// <param name="returnBreps">The resulting Breps</param>
        /// <param name="expectSolid">If you know that you're expecting solids (rather than open surfaces), then set this true.</param>
        /// <returns>True on success</returns>
        public static bool NbJoinIntoSolid(IEnumerable<Brep> bs, double tolerance, out Brep[] returnBreps, IDebugLogger logger, bool expectSolid = true)
        {
            Brep[] jbs;
            List<Brep> vfbList = new List<Brep>();
            List<Brep> otherBreps = new List<Brep>();
            foreach (Brep b in bs)
            {
                // Brep.Normal is an extension not shown here; a Brep whose normal is within
                // tolerance of plus or minus Z is treated as flat horizontal and handled
                // separately.
                if (Math.Abs(b.Normal().Z).EqualsWithinTolerance(1.0, tolerance))
                    vfbList.Add(b);
                else
                    otherBreps.Add(b);
            }

            Brep[] processedFBs = Brep.JoinBreps(vfbList, tolerance);
            if (processedFBs == null && logger != null)
                logger.Log(bs, "breps when joining flat breps fail");
            // The flat-face path is taken only when exactly two flat pieces result, such as a top
            // and bottom cap; any other count joins the inputs unchanged.
            if (processedFBs != null && processedFBs.Count() == 2)
            {
                for (int iFB = 0; iFB < processedFBs.Count(); ++iFB)
                {
                    processedFBs[iFB] = processedFBs[iFB].NbMergeCoplanarFaces(tolerance);
                    // A single merged face whose edges join into one loop is replaced by a fresh
                    // planar Brep, or by an edge surface from two halves split at mid length, to
                    // get a simpler boundary.
                    if (processedFBs[iFB].Faces.Count() == 1)
                    {
                        Curve[] edges = Curve.JoinCurves(processedFBs[iFB].DuplicateEdgeCurves(), tolerance);
                        if (edges.Count() == 1)
                        {
                            edges[0] = edges[0].NbSimplify(tolerance);
                            Brep[] planarBreps = Brep.CreatePlanarBreps(edges[0], tolerance);
                            double t;
                            if (planarBreps == null)
                            {
                                if (logger != null)
                                    logger.Log(edges, "  Failed CreatePlanarBreps");
                                if (edges[0].NormalizedLengthParameter(0.5d, out t))
                                    processedFBs[iFB] = Brep.CreateEdgeSurface(edges[0].Split(new double[] { 0d, t }));
                            }
                            else if (planarBreps.Count() == 1)
                                processedFBs[iFB] = planarBreps[0];
                        }
                    }
                }

                List<Brep> mergedBreps = new List<Brep>();
                mergedBreps.AddRange(otherBreps);
                mergedBreps.AddRange(processedFBs);
                jbs = Brep.JoinBreps(mergedBreps, tolerance);
            }
            else
                jbs = Brep.JoinBreps(bs, tolerance);
            // Uses the non-short-circuit &, but both sides are plain bools so the result is the
            // same.
            if (jbs != null & expectSolid)
            {
                for (int iResult = 0; iResult < jbs.Count(); ++iResult)
                {
                    if (!jbs[iResult].IsSolid)
                        jbs[iResult] = jbs[iResult].CapPlanarHoles(tolerance) ?? jbs[iResult];

                    // Fallback: drop each constituent in turn and try to close the rest by capping
                    // planar holes. The first valid solid wins.
                    if (!jbs[iResult].IsSolid)
                    {
                        // try without each of the breps in turn
                        Brep[] bsExploded = jbs[iResult].NbExplode();
                        for (int iConstituent = 0; iConstituent < bsExploded.Count(); ++iConstituent)
                        {
                            Brep[] capped = Brep.JoinBreps(bsExploded.Where((face, index) => index != iConstituent), tolerance);
                            if (capped.ContainsValidItems() && capped.Count() == 1)
                            {
                                Brep result = capped.First().CapPlanarHoles(tolerance);
                                if (result.IsValidSolidBrep())
                                {
                                    jbs[iResult] = result;
                                    break;
                                }
                            }
                        }
                    }

                    if (jbs[iResult].IsSolid)
                    {
                        jbs[iResult] = jbs[iResult].NbMergeCoplanarFaces(tolerance, true);
                        // Inward-facing solids are flipped so that results always face outward.
                        if (jbs[iResult].SolidOrientation == BrepSolidOrientation.Inward)
                            jbs[iResult].Flip();
                    }
                }
            }

            returnBreps = jbs;
            if (!returnBreps.ContainsValidSolidBreps() && logger != null)
                logger.Log(jbs, "jbs in CncHelper.NbJoinIntoSolid");
            return returnBreps.ContainsValidSolidBreps();
        }

        /// <summary>
        /// Gets the singularities associated with a surface
        /// </summary>
        /// <param name="brep"></param>
        /// <param name="surfaces">Stores the surfaces for each singularity</param>
        /// <param name="singularities">Stores the singularities</param>
        /// <returns>True if at least one singularity is found for the given surfaces</returns>
        public static bool GetSingularities(Brep brep, out List<Surface> surfaces, out List<Point3d> singularities)
        {
            surfaces = new List<Surface>();
            singularities = new List<Point3d>();

            for (int j = 0; j < brep.Surfaces.Count; j++)
            {
                Surface surface = brep.Surfaces[j];
                // Indices 0 to 3 are the south, east, north and west sides of the surface domain.
                // Each singular side adds the surface once, so the two lists stay index-aligned
                // and a surface can appear more than once.
                for (int i = 0; i < 4; i++)
                {
                    if (surface.IsSingular(i))
                    {
                        surfaces.Add(surface);
                        Interval u = surface.Domain(0);
                        Interval v = surface.Domain(1);

                        switch (i)
                        {
                            case 0:
                                singularities.Add(surface.PointAt(u.Mid, v.Min));
                                break;
                            case 1:
                                singularities.Add(surface.PointAt(u.Max, v.Mid));
                                break;
                            case 2:
                                singularities.Add(surface.PointAt(u.Mid, v.Max));
                                break;
                            case 3:
                                singularities.Add(surface.PointAt(u.Min, v.Mid));
                                break;
                        }
                    }
                }
            }

            return singularities.Count() > 0;
        }


        /// <summary>
        /// This function does not work well yet for cnc profile curves, but it does a passable job intersecting
        /// flat surfaces with a solid to create a closed perimeter curve.  However, grainlines often do not
        /// form that nice, closed perimeter curve.
        /// </summary>
        /// <param name="solidBrep"></param>
        /// <param name="surfaceBrep"></param>
        /// <param name="tolerance"></param>
        /// <param name="intersectionCurves"></param>
        /// <param name="logger"></param>
        /// <returns>True on success.</returns>
        public static bool CncIntersectSurfaceSolid(Brep solidBrep, Brep surfaceBrep, double tolerance, out Curve[] intersectionCurves, IDebugLogger logger)
        {
            // Grab the surface's edge curves before we possibly rebuild the surface
            Curve[] surfaceEdgeCrvs = surfaceBrep.DuplicateEdgeCurves();

            // The edges were taken from the unrebuilt surface so that endpoint checks run against
            // its true boundary.
            surfaceBrep = RebuildBrep(surfaceBrep);

            bool overlap;
            bool ok = surfaceBrep.Intersects(solidBrep, tolerance, out intersectionCurves, out overlap);
            if (ok)
            {
                //// explode them into simple curves
                intersectionCurves = intersectionCurves.SelectMany(ic => ic.Explode()).Where(ic => ic.GetLength() > tolerance).ToArray();

                // join them as much as possible into as few curves as possibles
                intersectionCurves = Curve.JoinCurves(intersectionCurves, tolerance);
                if (logger != null)
                    logger.Log(intersectionCurves, "Result from Intersects and immediate JoinedCurves");
            }
            // ok is tested first because intersectionCurves may be null when Intersects fails.
            if (!ok || !intersectionCurves.ContainsValidItems())
                return false;


            // if there's only one curve in the result,
            // and it's not an incomplete pocket loop curve, then ok is true,
            // otherwise try again.

            List<Curve> incompleteIntersections = intersectionCurves.Where(c => !c.IsClosed).ToList();
            for (int cToPrep = 0; cToPrep < incompleteIntersections.Count; ++cToPrep)
                incompleteIntersections[cToPrep] = incompleteIntersections[cToPrep].CleanCurve(tolerance);


            List<Tuple<Curve, CurveEnd>> curvesToExtend;
            // If no open curve has a loose end, the first result is accepted and the costlier
            // solid rebuild is skipped.
            if (!GetIncompleteIntersectionCurves(incompleteIntersections, surfaceEdgeCrvs, tolerance, out curvesToExtend))
                return true;

            solidBrep = RebuildBrep(solidBrep);
            if (logger != null)
                logger.Log(new[] { surfaceBrep, solidBrep }, "Rebuilt solid & surface");

            // with the solid rebuild, it might now intersect
            ok = surfaceBrep.Intersects(solidBrep, tolerance, out intersectionCurves, out overlap);
            if (ok)
            {
                //// explode them into simple curves
                intersectionCurves = intersectionCurves.SelectMany(ic => ic.Explode()).Where(ic => ic.GetLength() > tolerance).ToArray();

                // join them as much as possible into as few curves as possibles
                intersectionCurves = Curve.JoinCurves(intersectionCurves, tolerance);
            }
            if (!intersectionCurves.ContainsValidItems())
                return false;

            if (logger != null)
                logger.Log(intersectionCurves, "Intersection curves after rebuild");


            incompleteIntersections = intersectionCurves.Where(c => !c.IsClosed).ToList();
            for (int cToPrep = 0; cToPrep < incompleteIntersections.Count; ++cToPrep)
                incompleteIntersections[cToPrep] = incompleteIntersections[cToPrep].CleanCurve(tolerance);

            bool isIncompleteCurve = GetIncompleteIntersectionCurves(incompleteIntersections, surfaceEdgeCrvs, tolerance, out curvesToExtend);

            // Success means no dangling ends remain after the rebuild; curvesToExtend is computed
            // but not returned.
            return !isIncompleteCurve;
        }

        /// <summary>
        /// An experimental method that rebuilds a Brep (by rebuilding each of its surfaces) to make it spatially more
        /// homogeneous with surface spans that are closer in size (which can cause problems for other Brep methods).  The
        /// new surfaces are built as degree 3 with maximum control points possible limited to those that imply
        /// a length per span of specified spanSize.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="spanSize"></param>
        /// <returns></returns>
        public static Brep RebuildBrep(Brep b, double spanSize = 1.0)
        {
            Brep b2 = b.DuplicateBrep();
            for (int iFace = 0; iFace < b2.Faces.Count(); ++iFace)
            {
                Surface surf = b2.Faces[iFace].UnderlyingSurface();
                double w, h;
                surf.GetSurfaceSize(out w, out h);
                // Each direction gets at least 2 spans. For example, a 10.7 by 0.4 face with
                // spanSize 1 becomes 10 by 2 spans of degree 3.
                int spansU = Math.Max((int)(w / spanSize), 2);
                int spansV = Math.Max((int)(h / spanSize), 2);
                NurbsSurface nurbs = surf.Rebuild(3, 3, spansU, spansV);
                // The new surface is added to the duplicate and each face is repointed at it, so
                // the input Brep is left unchanged.
                int index = b2.AddSurface(nurbs);
                b2.Faces[iFace].ChangeSurface(index);
            }
            return b2;
        }


        /// <summary>
        /// Returns true if any of the curves are no close to the edges.  Those curves that are extendable are returned.
        /// Based on https://mcneel.myjetbrains.com/youtrack/issue/RH-44360
        /// </summary>
        /// <param name="ics"></param>
        /// <param name="edges"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool GetIncompleteIntersectionCurves(IEnumerable<Curve> ics, IEnumerable<Curve> edges, double tolerance, out List<Tuple<Curve, CurveEnd>> curvesToExtend)
        {
            List<Tuple<Curve, CurveEnd>> tmpCurvesToExtend = new List<Tuple<Curve, CurveEnd>>();
            object extendLock = new object();

            // Curves are tested in parallel; the shared list is only written under the lock, and
            // its order is not deterministic.
            Parallel.ForEach(ics, ic =>
            {
                List<Point3d> selfIntersectionPts = new List<Point3d>();

                CurveIntersections selfIntersections = Rhino.Geometry.Intersect.Intersection.CurveSelf(ic, tolerance);
                if (selfIntersections.ContainsValidItems())
                    selfIntersectionPts.AddRange(selfIntersections.Select(i => i.PointA));

                IEnumerable<Curve> othersCurves = ics.Where(c => c != ic);

                // An end counts as loose when it touches no edge, no other curve and none of the
                // curve's own self-intersections. At most one end per curve is recorded, with the
                // start tried first.
                if (!edges.ContainsPoint(ic.PointAtStart, tolerance) && !othersCurves.ContainsPoint(ic.PointAtStart, tolerance)
                    && !selfIntersectionPts.Any(si => si.EpsilonEquals(ic.PointAtStart, tolerance)))
                {
                    lock (extendLock)
                        tmpCurvesToExtend.Add(new Tuple<Curve, CurveEnd>(ic, CurveEnd.Start));
                }
                else if (!edges.ContainsPoint(ic.PointAtEnd, tolerance) && !othersCurves.ContainsPoint(ic.PointAtEnd, tolerance)
                    && !selfIntersectionPts.Any(si => si.EpsilonEquals(ic.PointAtEnd, tolerance)))
                {
                    lock (extendLock)
                        tmpCurvesToExtend.Add(new Tuple<Curve, CurveEnd>(ic, CurveEnd.End));
                }
            });

            curvesToExtend = tmpCurvesToExtend;
            return curvesToExtend.Count > 0;
        }


        public static bool NbBooleanUnionSimple(Brep brepA, Brep brepB, double tolerance, out Brep[] returnBreps, out bool anyOverlap)
        {
            returnBreps = null;
            anyOverlap = false;
            // Returns before unioning when the two do not intersect; anyOverlap is set by the
            // Intersects extension.
            if (!brepA.Intersects(brepB, tolerance, out anyOverlap))
                return false;

            Brep[] result = Brep.CreateBooleanUnion(new Brep[] { brepA, brepB }, tolerance);

            if(result.ContainsValidItems())
            {
                for(int i = 0; i< result.Count(); ++i)
                    result[i] = result[i].RepairBrep(tolerance);

                // Success only when every repaired result is a valid solid; otherwise returnBreps
                // stays null.
                if(result.ContainsValidSolidBreps())
                {
                    returnBreps = result;
                    return true;
                }
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Checks a curve for internal corners (certain curvature at a point).
        /// </summary>
        /// <param name="inputCurve"></param>
        /// <param name="sideToHaveNoInternalCorners"></param>
        /// <param name="tolerance"></param>
        /// <returns>True if the process of checking for internal corners finished successfully</returns>
        public static bool CheckForInternalCorners(Curve inputCurve, PointContainment sideToHaveNoInternalCorners, double tolerance,
            out bool isClosed, out bool foundInternalCorners, out string message, out List<Point3d> internalCornerPts)
        {
            return CheckForInternalCorners(new[] { inputCurve }, sideToHaveNoInternalCorners, tolerance,
                out isClosed, out foundInternalCorners, out message, out internalCornerPts);
        }

        /// <summary>
        /// Checks an array of curves for internal corners (where the curvatures of each pair of curves is the same at a point
        /// where they join and that curvature is towards the inside of the curves).  The method also checks that a given side of
        /// a closed curve doesn't have any internal corners.
        /// </summary>
        /// <param name="inputCurves">The input curves.  If more than one, they will all have to connect
        /// to create a single, closed curve.</param>
        /// <param name="sideToHaveNoInternalCorners">The side that you don't want to have any internal corners.</param>
        /// <param name="tolerance">Used to compare curvatures</param>
        /// <param name="message">Output explanation for why the check failed before determining whether there are internal corners</param>
        /// <param name="internalCornerPts">Location of found internal corners (if any) for sideToCheck</param>
        /// <returns>True if the process of checking for internal curves finished successfully</returns>
        public static bool CheckForInternalCorners(Curve[] inputCurves, PointContainment sideToCheck, double tolerance,
            out bool isClosed, out bool foundInternalCorners, out string message, out List<Point3d> internalCornerPts)
        {
            isClosed = false;
            foundInternalCorners = false;
            message = null;
            internalCornerPts = null;

            // Only Inside or Outside can be compared with the result of Curve.Contains.
            if (sideToCheck != PointContainment.Inside && sideToCheck != PointContainment.Outside)
            {
                message = "Invalid value for the wrong-side-to-have-internal-corners argument";
                return false;
            }

            if (inputCurves == null || !inputCurves.Any())
            {
                message = "No input curve(s) detected.";
                return false;
            }
            // Curves at or below tolerance in length are dropped, so a set of only tiny curves is
            // rejected.
            List<Curve> curves = inputCurves.Where(c => c != null && c.GetLength() > tolerance).ToList();
            if (curves == null || !curves.Any())
            {
                message = "Invalid input curve(s)";
                return false;
            }


            // if any belly-in curves, replace with many curves.
            List<Curve> bellyCurves = curves.SelectMany(c => c.ExplodeCurve()).ToList();

            CurveSpanNode prevNode = new CurveSpanNode(bellyCurves.First(), tolerance);
            List<CurveSpanNode> spanNodes = new List<CurveSpanNode>(bellyCurves.Count) { prevNode };
            List<Curve> remainingCurves = bellyCurves.Skip(1).ToList();
            Curve connected = null;
            int tries = 0;

            // Greedy chaining: each pass takes the first remaining piece with either end within
            // tolerance of the current end. The try limit of count minus 1 equals the most links
            // possible, so the loop always ends.
            do
            {
                connected = remainingCurves.FirstOrDefault(rp => rp.PointAtStart.DistanceTo(prevNode.End.Pt) < tolerance
                                                      || rp.PointAtEnd.DistanceTo(prevNode.End.Pt) < tolerance);
                if (connected != null)
                {
                    CurveSpanNode next = new CurveSpanNode(prevNode, connected, tolerance);
                    spanNodes.Add(next);
                    prevNode = next;
                    remainingCurves.Remove(connected);
                }
                ++tries;
            }
            while (connected != null && tries < bellyCurves.Count - 1);
            // Closed only when every piece was used and the chain returns to its start within
            // tolerance.
            if (remainingCurves.Count == 0 && spanNodes.Last().End.Pt.DistanceTo(spanNodes.First().Start.Pt) < tolerance)
            {
                isClosed = true;
                // The first node is made its own predecessor, since Prev is otherwise null for it.
                spanNodes.First().Prev = spanNodes.First();
            }

            if (!isClosed)
            {
                message = inputCurves.Length == 1
                        ? "Curve is not closed"
                        : "Joining curves doesn't result in a closed curve";
                return false;
            }

            #region Check for internal corners at any vertex and its location

            // check if any nodes have internal corners at either end in relation to the plane

            bool[] inwardsExternals = new bool[2];
            List<Point3d>[] internalCorners = new[] { new List<Point3d>(), new List<Point3d>() };

            // Starting from the last node pairs the closing joint (last end to first start) with
            // the first span.
            prevNode = spanNodes.Last();

            for (int i = 0; i < spanNodes.Count; i++)
            {
                // Angle is measured in the world XY plane between the previous span's end-inward
                // tangent and this span's start tangent, so the profile is assumed to lie flat in
                // XY.
                double angle = Vector3d.VectorAngle(prevNode.End.Inwards, spanNodes[i].Start.Inwards, Plane.WorldXY);

                // A straight continuation (angle of pi within tolerance) is no corner. Otherwise
                // angles below pi go into bucket 0, the rest into bucket 1; which bucket is the
                // enclosed side depends on the loop's direction, so both are collected and
                // resolved later by point containment.
                int? externalOfEnclosedArea = angle.EqualsWithinTolerance(Math.PI, tolerance)
                                        ? null : (angle < Math.PI - tolerance ? 0 : 1);

                if (externalOfEnclosedArea != null)
                {
                    // if this is the first internal corner encountered initialise output List
                    if (internalCornerPts == null)
                        internalCornerPts = new List<Point3d>();

                    inwardsExternals[externalOfEnclosedArea.Value] = true;
                    Vector3d av = prevNode.End.Inwards + spanNodes[i].Start.Inwards;
                    av.Unitize();
                    // Offsets the test point 2 * tolerance along the bisector of the two tangents
                    // so containment tests fall clearly to one side of the curve; e.g. with
                    // tolerance 0.01 the point sits 0.02 from the vertex.
                    Point3d ip = spanNodes[i].Start.Pt + av * 2 * tolerance;

                    internalCorners[externalOfEnclosedArea.Value].Add(ip);
                }

                prevNode = spanNodes[i];
            }

            int? foundCornerOnSide = null;
            if (inwardsExternals[0] || inwardsExternals[1])
            {
                // treat as closed curve... this MIGHT find self-intersections prior to join
                List<Curve> closedCurves = Curve.JoinCurves(inputCurves, tolerance)
                                                 ?.Where(c => c.IsValid && c.GetLength() > tolerance && c.IsClosed).ToList();

                if (closedCurves != null && closedCurves.Count == 1)
                {
                    Curve asClosedCurve = closedCurves.First();
                    // Bucket 0 is checked first, so when both buckets hit the check side only
                    // bucket 0's points are returned.
                    if (inwardsExternals[0] && ArePointsOnSide(sideToCheck, internalCorners[0], asClosedCurve, tolerance))
                        foundCornerOnSide = 0;
                    else if (inwardsExternals[1] && ArePointsOnSide(sideToCheck, internalCorners[1], asClosedCurve, tolerance))
                        foundCornerOnSide = 1;
                }
            }

            foundInternalCorners = foundCornerOnSide != null;
            if (foundInternalCorners)
            {
                internalCornerPts = internalCorners[foundCornerOnSide.Value];
                message = "Found at least one internal corner inside";
            }

            #endregion

            return true;
        }

        #region Private curve analysis helper functions

        private static bool ArePointsOnSide(PointContainment sideToCheck, List<Point3d> testPoints, Curve closedCurve, double tolerance)
        {
            if (testPoints != null && testPoints.Any())
            {
                foreach (Point3d testPoint in testPoints)
                {
                    if (closedCurve.Contains(testPoint, Plane.WorldXY, tolerance) == sideToCheck)
                        return true;
                }
            }
            return false;
        }

        private class CurveEdgeNode
        {
            public Vector3d Inwards, Outwards;
            public Point3d Pt;
            public CurveEdgeNode(Point3d pt, Vector3d inwards, Vector3d outwards)
            {
                Pt = pt;
                Inwards = new Vector3d(inwards);
                Outwards = new Vector3d(outwards);
                Inwards.Unitize();
                Outwards.Unitize();
            }
        }

        private class CurveSpanNode
        {
            public CurveEdgeNode Start;
            public CurveEdgeNode End;
            public CurveSpanNode Prev;
            protected double tolerance;

            public CurveSpanNode(Curve c, double tolerance)
            {
                CommonConstructor(c, tolerance);
            }

            public CurveSpanNode(CurveSpanNode prevSpanNode, Curve c, double tolerance)
            {
                Prev = prevSpanNode;
                CommonConstructor(c, tolerance);
                // Reverses when the curve's end is nearer the previous span's end, so the chain
                // keeps a consistent direction. Only the end nodes are swapped; the curve itself
                // is unchanged.
                if (c.PointAtEnd.DistanceTo(Prev.End.Pt) < c.PointAtStart.DistanceTo(Prev.End.Pt))
                    Reverse();
            }

            private void CommonConstructor(Curve c, double tolerance)
            {
                // Start's inward vector is the forward tangent and End's is the backward one, so
                // both point into the span from its ends.
                Start = new CurveEdgeNode(c.PointAtStart, c.TangentAtStart, c.TangentAtStart * -1);
                End = new CurveEdgeNode(c.PointAtEnd, c.TangentAtEnd * -1, c.TangentAtEnd);
                this.tolerance = tolerance;
            }

            public void Reverse()
            {
                CurveEdgeNode tmp = End;
                End = Start;
                Start = tmp;
            }
        }

        #endregion


        #region Settings file helper functions

        public struct GetSimpleDictionaryFromEndpointResult
        {
            public bool Success;
            public Dictionary<string, string> Dictionary;
            public string message;
        }

        public static bool SettingsFileExists()
        {
            return File.Exists(Path.Combine(Settings.CncAppDataFolder, Settings.SettingsFileName));
        }

        public static Settings DeserialiseSettings()
        {
            return CncExtensions.DeserialiseSettingsFromFile(Path.Combine(Settings.CncAppDataFolder, Settings.SettingsFileName));
        }

        public static async Task<GetSimpleDictionaryFromEndpointResult> GetSimpleDictionaryFromEndpoint(string url, string actionDescription, string header = null, string headerValue = null)
        {
            GetSimpleDictionaryFromEndpointResult result = new GetSimpleDictionaryFromEndpointResult();
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // The header is only added when both name and value are non-empty, so a call
                    // without a key sends a plain GET.
                    if (!string.IsNullOrEmpty(header) && !string.IsNullOrEmpty(headerValue))
                        client.DefaultRequestHeaders.Add(header, headerValue);

                    HttpResponseMessage response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();
                        using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(responseContent)))
                        {
                            // UseSimpleDictionaryFormat reads a plain JSON object such as
                            // {"authorised":"true"} as a dictionary, rather than the default array
                            // of Key/Value pairs. Values must be JSON strings for
                            // Dictionary<string,string>.
                            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>),
                                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

                            // Success is set before ReadObject; a malformed body throws
                            // SerializationException, which is not caught here and propagates to
                            // the caller.
                            result.Success = true;
                            result.Dictionary = (Dictionary<string, string>)jsonSerializer.ReadObject(memoryStream);
                            return result;
                        }
                    }
                    // Reached only on a non-success status; the success path has already returned.
                    result.message = $"Failed to {actionDescription}. Status code: {response.StatusCode}";
                }
                catch (HttpRequestException ex)
                {
                    result.message = "Error when trying to " + actionDescription + ": " + ex.Message + ".  url=" + url;
                }
            }
            // Both the non-success status and the caught HttpRequestException fall through to
            // here.
            result.Success = false;
            return result;
        }

        public static string NorraNixExtendedAuthorisedUrl = "https://api.licensing-host.example/extended/authorised";
        private static int timeoutMilliseconds = 10000;

        /// <summary>
        /// Synchronous version
        /// </summary>
        /// <param name="keyToTest"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsAuthorisedForExtendedFunctionality(Guid keyToTest, out string message)
        {
            message = null;

            const string authorisedKey = "authorised";
            string errMsg = null;

            using (var cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                try
                {
                    // Runs the lookup on the thread pool so that blocking on .Result here does not
                    // deadlock on a captured synchronisation context, such as the UI thread that
                    // calls this. Any exception or a missing or unparsable "authorised" entry
                    // yields false.
                    var mainTask = Task.Run(async () =>
                    {
                        try
                        {
                            var resultObject = await GetSimpleDictionaryFromEndpoint(NorraNixExtendedAuthorisedUrl,
                                "determine if extended functionality is authorised for given user access key", Settings.UserAccessKeyHeaderName, keyToTest.ToString());
                            // The service must return a JSON object whose "authorised" value
                            // parses as a bool ("true"/"false", any case); any other shape counts
                            // as not authorised.
                            if (resultObject.Dictionary != null && resultObject.Dictionary.ContainsKey(authorisedKey) && bool.TryParse(resultObject.Dictionary[authorisedKey], out bool val))
                                return val;
                        }
                        catch (Exception ex)
                        {
                            // errMsg is written from the pool thread and read after .Result
                            // returns, so it is only seen when the task completes before the
                            // timeout.
                            errMsg = "Error in call to to determine if extended functionality is authorised for the given user access key. " + ex.Message;
                        }
                        return false;
                    }, cts.Token);

                    // Whichever finishes first wins: the lookup's own true/false, or the delay
                    // that only completes, as false, after the token's timeout cancels it. If the
                    // token fires first, the delay continuation can surface as
                    // OperationCanceledException (possibly wrapped in AggregateException by
                    // .Result); the catch below handles only the former.
                    bool authorised = Task.WhenAny(mainTask, Task.Delay(-1, cts.Token).ContinueWith(_ => false)).Unwrap().Result;
                    message = errMsg;
                    return authorised;
                }
                catch (OperationCanceledException)
                {
                    message = "Valid plug-in check timed out";
                }
            }

            return false;
        }
        #endregion
    }
}
