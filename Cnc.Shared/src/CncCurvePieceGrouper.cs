/*
 * Finds the piece under a picked point among all curves of a drawing and gathers it into a
 * CncCurvePieceGroup. The layer indices given to the constructor decide which curves count as
 * outer profiles, inner profiles, pockets and engravings. GetBasedOnPoint first finds the
 * outside-profile outline that holds the point. It turns that outline, the outlines nested in it
 * and the inner profiles into a planar stock surface. That surface then decides which closed
 * pocket curves and which engravings belong to the piece, with every curve–surface test going
 * through IntersectCurveBrep at the shared tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Cnc.Shared
{
    public class CncCurvePieceGrouper
    {
        private readonly int? profileOutsideIndex;
        private readonly int? profileInsideIndex;
        private readonly List<int> engravingIndices;
        private readonly List<int> pocketIndices;
        private readonly double tol;
        /// <summary>
        /// An engraving that misses the stock surface is still kept when it comes closer than this
        /// distance, in model units, to the stock outline or one of its inner profiles.
        /// </summary>
        private static readonly double engravingProximity = 15;

        /// <summary>
        /// GetPockets appends one message per open pocket curve; this class never clears the list,
        /// so messages from earlier calls stay in it.
        /// </summary>
        public List<string> errors { get; } = new List<string>();

        public CncCurvePieceGrouper(
            int profileOutsideIndex,
            int profileInsideIndex,
            List<int> engravingIndices,
            List<int> pocketIndices,
            double tol)
        {
            this.profileOutsideIndex = profileOutsideIndex;
            this.profileInsideIndex = profileInsideIndex;
            this.engravingIndices = engravingIndices;
            this.pocketIndices = pocketIndices;
            this.tol = tol;
        }

        public CncCurvePieceGroup GetBasedOnPoint(Point3d p, List<CncCurve> allCncCurves)
        {
            // The Z-flattened copies are used for the pockets, whose planar breps are built on Z=0;
            // the stock and engravings take the curves as given.
            var flattenedCncCurves = allCncCurves.Select(
                cnc => new CncCurve(cnc.LayerIndex, cnc.Curve.ProjectToZPlane(tol), cnc.Guid)).ToList();

            var foundStock = GetStock(
                p,
                allCncCurves,
                out var stockOuter,
                out var stockInnerCurves,
                out var stockSurface,
                tol);
            // With no stock outline around the point there is no piece, so the group is empty.
            if (foundStock == null) return new CncCurvePieceGroup();
            var pockets = GetPockets(stockSurface, flattenedCncCurves, tol);
            var engravings = GetEngravings(stockOuter, stockInnerCurves, stockSurface, allCncCurves);

            return new CncCurvePieceGroup(foundStock, pockets, engravings);
        }

        /// <summary>
        /// Returns the stock area and, through the out parameters, its outline, its inner-profile
        /// curves and its planar surface; all three stay null when no outline holds the point.
        /// </summary>
        private CncCurveArea GetStock(
            Point3d p,
            List<CncCurve> allCncCurves,
            out CncCurve stockOuter,
            out List<CncCurve> stockInnerCurves,
            out Brep stockSurface,
            double tol)
        {
            stockOuter = null;
            stockInnerCurves = null;
            stockSurface = null;

            var stocks = allCncCurves.Where(cnc => cnc.LayerIndex == profileOutsideIndex.Value).ToList();

            var foundContainingStockOuters = new List<CncCurve>();
            foreach(var sc in stocks)
            {
                // The containment test is made in the world XY plane, and a point lying on the
                // outline counts as inside.
                var containment = sc.Curve.Contains(p, Plane.WorldXY, tol);
                if(containment == PointContainment.Coincident || containment == PointContainment.Inside)
                {
                    foundContainingStockOuters.Add(sc);
                }
            }

            CncCurve foundStockOuter = null;
            if(foundContainingStockOuters.Count() == 1)
            {
                foundStockOuter = foundContainingStockOuters.First();
            }
            else
            {
                // With several outlines around the point, the one whose curve passes nearest to it
                // is taken. For example, distances 8, 5 and 2 are visited in that order and the
                // outline at 2 wins. Only a strictly smaller distance replaces the choice, so ties
                // keep the first one visited. Outlines whose closest point can't be found are
                // skipped.
                foundContainingStockOuters = foundContainingStockOuters
                    .OrderByDescending(oc => DistanceToPoint(oc.Curve, p)).ToList();

                double? currentMinDistance = null;
                foreach(var sc in foundContainingStockOuters)
                {
                    var distance = DistanceToPoint(sc.Curve, p);
                    if(distance == null
                       || currentMinDistance != null && distance >= currentMinDistance)
                    {
                        continue;
                    }

                    currentMinDistance = distance.Value;
                    foundStockOuter = sc;
                }
            }

            // Reached when no outline holds the point, including when there were no outline curves
            // at all.
            if(foundStockOuter == null)
            {
                return null;
            }

            var potentialInnerCurves = profileInsideIndex != null
                ? allCncCurves.Where(cnc => cnc.LayerIndex == profileInsideIndex).ToList()
                : new List<CncCurve>();

            // Other outside-profile outlines lying within the found one go to the brep builder
            // together with it, so the builder can treat them as nested boundaries of the stock
            // face.
            var potentialOuterCurvesCandidates = stocks
                .Except(new[] {foundStockOuter})
                .Where(soc => foundStockOuter.Contains(soc, tol))
                .Union(new[] {foundStockOuter}).ToList();

            var potentialInnerCurvesCandidates = potentialInnerCurves.Where(sic => foundStockOuter.Contains(sic, tol)).ToList();

            var planarBreps = Brep.CreatePlanarBreps(potentialOuterCurvesCandidates.Union(potentialInnerCurvesCandidates).Select(cnc => cnc.Curve), tol);
            // The stock surface is the first built brep that the found outline touches.
            var foundStockSurface = planarBreps.FirstOrDefault(s => IntersectCurveBrep(foundStockOuter.Curve, s));

            // Every inner-profile curve touching that surface is kept, not only the candidates
            // inside the outline.
            stockInnerCurves = potentialInnerCurves.Where(cnc => IntersectCurveBrep(cnc.Curve, foundStockSurface)).ToList();

            stockOuter = foundStockOuter;
            stockSurface = foundStockSurface;

            // The inside-profile layer is recorded as the inner layer, and the group constructor
            // puts the moved holes on that layer.
            return new CncCurveArea(profileOutsideIndex.Value, stockOuter.Curve, stockOuter.Guid,
                stockInnerCurves.Select(cnc => cnc.Curve),
                profileInsideIndex);
        }

        private List<CncCurve> GetEngravings(
            CncCurve stockOuter,
            IEnumerable<CncCurve> inners,
            Brep stockSurface,
            List<CncCurve> allCncCurves
        )
        {
            var curveEngravings = allCncCurves
                .Where(cnc => engravingIndices.Any(ei => cnc.LayerIndex == ei)).ToList();

            return curveEngravings.Where(ec =>
            {
                // An engraving is kept if it touches the stock surface, or else if it lies within
                // engravingProximity of the outline or of any inner profile. With the value 15,
                // text 10 units outside the outline is kept and text 20 units away is dropped.
                if(IntersectCurveBrep(ec.Curve, stockSurface))
                {
                    return true;
                }

                return stockOuter.Curve.ClosestDistanceTo(ec.Curve) < engravingProximity
                || inners.Any(icnc => icnc.Curve.ClosestDistanceTo(ec.Curve) < engravingProximity);
            }).ToList();
        }

        /// <summary>
        /// Receives the Z-flattened curves. Each pocket layer is handled on its own, so a pocket's
        /// outline and holes must lie on the same layer.
        /// </summary>
        private List<CncCurveArea> GetPockets(Brep stockSurface, List<CncCurve> allCncCurves, double tolerance)
        {
            var pockets = new List<CncCurveArea>();

            // Flatten all curves, they only matter on the Z=0 plane
            // Convert all curves to their planar breps, IF POSSIBLE
            foreach(var pi in pocketIndices)
            {
                var allPocketCurves = allCncCurves.Where(cnc => cnc.LayerIndex == pi).ToList();

                if(!allPocketCurves.ContainsValidItems())
                {
                    continue;
                }

                // Ensure all pocket curves in this layer that aren't closed are ignored
                var openCurves = allPocketCurves.Where(cnc => cnc.Curve != null && cnc.Curve.IsClosed == false).ToList();
                // Open curves can't bound a planar brep, so each is reported with its start point
                // and then dropped.
                if(openCurves.Any())
                {
                    foreach (var oc in openCurves)
                    {
                        var point = oc.Curve.PointAtStart;
                        errors.Add($"Open pocket curve found with starting point at: {point.X},{point.Y},{point.Z}");
                    }

                    allPocketCurves = allPocketCurves.Except(openCurves).ToList();
                }

                if(!allPocketCurves.ContainsValidItems())
                {
                    continue;
                }

                // Only pocket curves that are closed and intersect with the stock are acceptable
                // Foreach closed pocket curve, flatten them on the stock plane
                // Make a brep of all the flattened pocket curves
                // Detect intersections with the stock brep

                var planarPockets = Brep.CreatePlanarBreps(allPocketCurves.Select(cnc => cnc.Curve.ProjectToZPlane(tol)), tolerance);
                // Each brep built from the layer's closed curves that meets the stock surface
                // becomes one pocket, and breps lying off the stock are skipped.
                foreach(var ps in planarPockets.Where(pds => pds.Intersects(stockSurface, tol, out _)).ToList())
                {
                    // The curves bounding this brep are recovered by testing each of the layer's
                    // curves against it.
                    var pscs = allPocketCurves.Where(pdc => IntersectCurveBrep(pdc.Curve, ps)).ToList();

                    // NOTE: Only support one boundary + multiple inner curves
                    var outerIndex = GetOuterIndex(pscs.Select(cnc => cnc.Curve).ToList());

                    if(outerIndex == null)
                    {
                        continue;
                    }

                    // Every other curve touching the brep becomes a hole of the pocket, and the
                    // pocket stores layer pi as its inner layer.
                    var inners = pscs.Where((pc, i) => i != outerIndex).ToList();

                    var outer = pscs[outerIndex.Value];
                    pockets.Add(
                        new CncCurveArea(
                            outer.LayerIndex,
                            outer.Curve,
                            outer.Guid,
                            inners.Select(cnc => cnc.Curve),
                            pi)
                    );
                }
            }

            return pockets;
        }

        /// <summary>
        /// True only when the intersection call succeeds and yields at least one overlap curve or
        /// point, so a curve lying on the face counts as well as one crossing it.
        /// </summary>
        private bool IntersectCurveBrep(Curve c, Brep ps)
        {
            return Intersection.CurveBrep(c, ps, tol, out var overlapCurves, out var intersectionPoints) &&
                   ((overlapCurves != null && overlapCurves.Count() > 0) || (intersectionPoints != null && intersectionPoints.Count() > 0));
        }

        /// <summary>
        /// Null when no closest point is found on the curve.
        /// </summary>
        private double? DistanceToPoint(Curve c, Point3d p)
        {
            return !c.ClosestPoint(p, out var t) ? null : c.PointAt(t).DistanceTo(p);
        }

        /// <summary>
        /// A lone curve is its own outline; otherwise the first curve, in list order, for which
        /// Encloses is true against any other curve wins. For [hole, boundary], the hole encloses
        /// nothing and the boundary encloses the hole, so 1 is returned. The result is null when no
        /// curve encloses another, and the caller then drops that brep.
        /// </summary>
        private int? GetOuterIndex(List<Curve> pscs)
        {
            if(pscs.Count() == 1)
            {
                return 0;
            }

            for(var c1 = 0; c1 < pscs.Count(); c1++)
            {
                for(var c2 = 0; c2 < pscs.Count(); c2++)
                {
                    if(c2 == c1)
                    {
                        continue;
                    }

                    if(pscs[c1].Encloses(pscs[c2], tol, Plane.WorldXY))
                    {
                        return c1;
                    }
                }
            }

            return null;
        }
    }
}
