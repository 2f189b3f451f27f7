/*
 * Turns one piece's group of CNC curves into 3D solids. Make3d first checks the stock outline, its
 * inner curves, the pockets and the pocket inners for closure and internal corners. It then has
 * CreateMakeAllRouts build one rout per curve through the RoutFactory. Each built rout is lifted
 * so its top sits at the stock thickness. It is then stored as the stock rout (an area curve on
 * the profile-outside layer) or added to RoutsToSubtract. The Simple and Complex properties split
 * RoutsToSubtract by rout type so they can be subtracted later.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.FileIO;
using Rhino.Geometry;

namespace Cnc.Shared
{
    public class Piece
    {
        public Brep FinalBrep;
        /// <summary>
        /// Assigned only in CreateMakeAllRouts, when an area curve on the profile-outside layer
        /// yields a rout, so read StockBrep only after Make3d has set it.
        /// </summary>
        private IRout StockRout;

        # region Dependencies
        private readonly RoutFactory routFactory;
        private readonly CncLayerManagerBase lm;
        private readonly double thickness;
        private readonly CncCurvePieceGroup cncCurvePieceGroup;
        private readonly Loggers.IDebugLogger logger;
        private readonly bool isDebug;
        private double tolerance;

        public Brep StockBrep => StockRout.Brep;
        /// <summary>
        /// Selects by the concrete RoutArea class, while SimpleRouts below selects by the IRoutArea
        /// interface. Both read a copy that ProtectedList.Where takes under its lock.
        /// </summary>
        public List<Brep> SimpleRoutBreps => RoutsToSubtract
            .Where(r => r is RoutArea)
            .Select(r => r.Brep).ToList();

        public List<Brep> ComplexRoutBreps => RoutsToSubtract
            .Where(r => !(r is RoutArea))
            .Select(r => r.Brep).ToList();

        public List<IRout> SimpleRouts => RoutsToSubtract
            .Where(r => r is IRoutArea)
            .ToList();

        /// <summary>
        /// Only IRoutEngraving routs count as complex, so a rout that implements neither interface
        /// appears in neither list.
        /// </summary>
        public List<IRout> ComplexRouts => RoutsToSubtract
            .Where(r => r is IRoutEngraving)
            .ToList();
        # endregion
        public ProtectedList<Brep> failed = new ProtectedList<Brep>();
        /// <summary>
        /// Holds every successfully built rout except the stock, and adds go through
        /// ProtectedList's lock.
        /// </summary>
        private readonly ProtectedList<IRout> RoutsToSubtract = new ProtectedList<IRout>();
        public Piece(CncCurvePieceGroup cncCurvePieceGroup, CncLayerManagerBase lm, double thickness, RoutFactory routFactory,
            Loggers.IDebugLogger logger, bool isDebug, double tolerance)
        {
            this.cncCurvePieceGroup = cncCurvePieceGroup;
            this.lm = lm;
            this.thickness = thickness;
            this.routFactory = routFactory;
            this.logger = logger;
            this.isDebug = isDebug;
            this.tolerance = tolerance;
        }

        /// <summary>
        /// Checks the stock and pocket curves, then creates the 3D routs of the piece.
        /// </summary>
        /// <returns>
        /// Result.Success = TRUE => all curves are valid and the routs were created.
        /// Result.Success = FALSE => a curve is open or has internal corners, or a rout could not be created.
        /// </returns>
        public Result Make3d()
        {
            // An open or missing outline is rejected before the corner check runs.
            if(cncCurvePieceGroup.Stock?.Curve.IsClosed != true)
            {
                return new Result(false, $"Outline curve is not closed");
            }
            // The stock outside is tested with points outside the curve, while inner stock curves
            // and pockets use inside, because material lies on opposite sides. A curve is rejected
            // when the check completes and finds internal corners on that side.
            if(
                CncHelper.CheckForInternalCorners(cncCurvePieceGroup.Stock.Curve, PointContainment.Outside, tolerance, 
                    out bool isClosed, out bool foundInternalCorners, out string msg, out List<Point3d> internalCornerPts) 
                && (!isClosed || foundInternalCorners))
            {
                return new Result(false, "Stock outside curve is not closed or has internal corners");
            }

            // Inner stock curves are optional, so a null or empty Inners list skips this loop.
            if(cncCurvePieceGroup.Stock.Inners?.Any() == true)
            {
                foreach(Curve innerStock in cncCurvePieceGroup.Stock.Inners)
                {
                    if (
                        CncHelper.CheckForInternalCorners(innerStock, PointContainment.Inside, tolerance, 
                            out isClosed, out foundInternalCorners, out msg, out internalCornerPts) &&
                        (!isClosed || foundInternalCorners))
                    {
                        return new Result(false, "Stock inner curve is not closed or has internal corners");
                    }
                }
            }
            
            // Pockets are optional as well, so null or empty skips every pocket check.
            if(cncCurvePieceGroup.Pockets?.Any() == true)
            {
                foreach (var pocket in cncCurvePieceGroup.Pockets)
                {
                    if (
                        CncHelper.CheckForInternalCorners(pocket.Curve, PointContainment.Inside, tolerance, 
                            out bool pocketIsClosed, out bool pocketFoundInternalCorners, out string pocketMsg, out List<Point3d> pocketInternalCornerPts) &&
                        (!pocketIsClosed || pocketFoundInternalCorners))
                    {
                        return new Result(false, "Pocket curve is not closed or has internal corners");
                    }
                    if(pocket.Inners?.Any() == true)
                    {
                        foreach(Curve inner in pocket.Inners)
                        {
                            // Pocket inners are tested with Outside points, mirroring the stock
                            // inners, because the material around them lies on the opposite side
                            // from the pocket's own curve.
                            if (
                                CncHelper.CheckForInternalCorners(inner, PointContainment.Outside, tolerance, 
                                    out bool innerIsClosed, out bool innerFoundInternalCorners, out string innerMsg, out List<Point3d> innerInternalCornerPts) 
                                && (!innerIsClosed || innerFoundInternalCorners))
                            {
                                return new Result(false, "Pocket inner curve is not closed or has internal corners");
                            }
                        }
                    }
                }
            }

            // Routs are built only after every curve above has passed, and a failure here returns
            // its collected errors unchanged.
            var r1 = CreateMakeAllRouts();
            if(!r1.Success)
            {
                return r1;
            }

            return new Result(true);
        }

        private Result CreateMakeAllRouts()
        {
            // Curves on this layer become the stock instead of a rout to subtract.
            var stockIndex = lm.GetProfileOutsideIndex();
            ProtectedList<string> errors = new ProtectedList<string>();

            # region Check Input Curves
            // Outer curves must all be valid before any rout is built. Debug mode logs the
            // offending curves so they can be inspected, otherwise only a hint is returned.
            var invalids = cncCurvePieceGroup.CncCurves.Select(cnc => cnc.Curve).Where(c => !c.IsValid);
            if(invalids.ContainsValidItems())
            {
                if(isDebug)
                {
                    logger?.Log(invalids, "Invalid curves");
                    return new Result(false, "Found invalid curves");
                }
                else
                { 
                    return new Result(false, "Found invalid outline curves - switch to debug mode to see invalid curves"); 
                }
            }

            List<Curve> invalidInners = new List<Curve>();
            // Only area curves carry inners, and their invalid inners are pooled so one message
            // covers all areas.
            foreach (var cncArea in cncCurvePieceGroup.CncCurves.Where(cnc=>(cnc is CncCurveArea) && ((CncCurveArea)cnc).Inners.ContainsValidItems()).Cast<CncCurveArea>().ToList())
            {
                var invalidOnes = cncArea.Inners.Where(c => !c.IsValid).ToList();
                invalidInners.AddRange(invalidOnes);
            }
            if (invalidInners.ContainsValidItems())
            {
                if (isDebug)
                {
                    logger?.Log(invalidInners, "Invalid inner curves");
                    return new Result(false, "Found invalid inner curves");
                }
                else
                {
                    return new Result(false, "Found invalid inner curves - switch to debug mode to see invalid curves");
                }
            }
            # endregion

            foreach (var cncCurve in cncCurvePieceGroup.CncCurves)
            {
                // Area curves become pocket routs and all other curves engraving routs. A null
                // return from the factory means the curve is not routed, and it is skipped without
                // an error.
                IRout rout = (cncCurve is CncCurveArea cncCurveArea) ? 
                    routFactory.CreatePocketRout(cncCurveArea) : 
                    routFactory.CreateEngravingRout(cncCurve);
                if (rout != null)
                {
                    Result r = rout.Make3d();
                    if (!r.Success)
                    {
                        foreach (string s in r.Errors)
                        {
                            errors.Add(s);
                        }
                        // A failed rout adds its errors and the loop goes on, so every curve is
                        // attempted and the final Result lists all failures together.
                        continue;
                    }

                    if (rout.Brep != null)
                    {
                        // Routs are extruded upward by Depth from their curves, so shifting by
                        // thickness minus depth puts their top at the stock's top. With thickness
                        // 18 and depth 6 the solid moves up 12 and spans 12 to 18 above the curve
                        // plane. A depth equal to the thickness gives no shift.
                        rout.Brep.Transform(Transform.Translation(new Vector3d(0, 0, thickness - rout.Depth)));
                        if (rout != null)
                        {
                            // If several area curves sit on the stock layer, each overwrites
                            // StockRout and the last one wins. Routs stored here stay even when
                            // the method later returns errors.
                            if (cncCurve is CncCurveArea && cncCurve.LayerIndex == stockIndex)
                            {
                                StockRout = rout;
                            }
                            else
                            {
                                RoutsToSubtract.Add(rout);
                            }
                        }
                    }
                }
            }

            if (errors.Count() > 0)
            {
                return new Result(false, errors.ToList());
            }
            return new Result(true);
        }
    }
}
