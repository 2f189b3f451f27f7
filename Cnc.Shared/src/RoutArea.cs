/*
 * Builds the closed solid for a pocket area rout. Make3d simplifies the outer and inner curves
 * into spans, writing the simplified curves back into the shared CncCurveArea. It then makes one
 * planar floor, extrudes every span up by Depth as a wall, adds a raised copy of the floor as the
 * ceiling, and joins all of them into a solid. When no single floor with the expected holes can be
 * made, it falls back to Make3d_old, which extrudes the outer curve and subtracts the extruded
 * inner curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Cnc.Shared
{
    public class RoutArea : RoutBase, IRoutArea
    {
        public CncCurveArea CncCurveArea { get; private set; }
        public RoutArea(double depth, CncCurveArea cncCurveArea, double tol, Loggers.IDebugLogger logger)
            : base(depth, tol, logger)
        {
            CncCurveArea = cncCurveArea;
        }

        /// <summary>
        /// Accepts only one brep whose inner loop count equals numInners. For example, an outer
        /// curve with two holes must give one face with two inner loops, and a result split into
        /// separate pieces is rejected.
        /// </summary>
        private bool TryPlanarFloor(int numInners, double tolerance, out Brep floor)
        {
            // 1) Try planar on original curve list
            var breps = Brep.CreatePlanarBreps(CncCurveArea.AllCurves, tolerance);
            // 2) Fallback: simplify curves and try again
            if (breps == null)
            {
                var simplified = CncCurveArea.AllCurves.Select(c => c.NbSimplify(tolerance)).ToArray();

                breps = Brep.CreatePlanarBreps(simplified, tolerance);
            }

            // 3) Final check
            if (breps.ContainsValidBreps() && breps.Length == 1
                && breps[0].Loops.Count(l => l.LoopType == BrepLoopType.Inner) == numInners)
            {
                floor = breps[0];
                return true;
            }

            floor = null;
            return false;
        }
        private bool SimplifyCncCurve(out int numInners, out List<Curve> outerSpans, out List<List<Curve>> innerSpans)
        {
            // Counted before simplification, so it reflects the inner curves as given.
            numInners = CncCurveArea.Inners == null ? 0 : CncCurveArea.Inners.Count();
            var simplifiedOuter = CncCurveArea.Curve.NbSimplifySpans(tolerance, out outerSpans);
            var simplifiedInners = new List<Curve>();
            innerSpans = new List<List<Curve>>();
            if (CncCurveArea.Inners.ContainsValidItems())
            {
                foreach (Curve inner in CncCurveArea.Inners)
                {
                    List<Curve> spansOfInner;
                    simplifiedInners.Add(inner.NbSimplifySpans(tolerance, out spansOfInner));
                    innerSpans.Add(spansOfInner);
                }
                CncCurveArea.Inners = simplifiedInners;
            }

            // The outer curve is replaced only when its simplification succeeded and each inner
            // produced a span list. The inners were already replaced above whenever any existed.
            if (simplifiedOuter != null && innerSpans.Count() == numInners)
            {
                CncCurveArea.Curve = simplifiedOuter;
                if (numInners > 0)
                {
                    CncCurveArea.Inners = simplifiedInners;
                }
                return true;
            }
            return false;
        }

        private bool ExtrudeWallsBySpans(List<Curve> spans, out List<Brep> walls)
        {
            walls = new List<Brep>();
            foreach (Curve span in spans)
            {
                // One wall face per span, extruded straight up along +Z by Depth from the curve
                // plane.
                Brep wall = Surface.CreateExtrusion(span, new Vector3d(0, 0, Depth)).ToBrep();
                walls.Add(wall);
            }
            return walls.Count() > 0;
        }

        public override Result Make3d()
        {
            SimplifyCncCurve(out var numInners, out var outerSpans, out var innerSpans);
            if (!TryPlanarFloor(numInners, tolerance, out var floor))
            {
                return Make3d_old();
            }

            outerSpans = outerSpans.Select(s => s.DuplicateCurve()).ToList();
            ExtrudeWallsBySpans(outerSpans, out var walls);
            if (numInners > 0)
            {
                foreach (List<Curve> span in innerSpans)
                {
                    if (ExtrudeWallsBySpans(span, out var innerWalls))
                    {
                        walls.AddRange(innerWalls);
                    }
                }
            }

            walls.Add(floor);

            // The ceiling is the floor moved up by Depth, so it matches the top edges of the
            // walls.
            Brep ceiling = floor.DuplicateBrep();
            ceiling.Translate(new Vector3d(0, 0, Depth));
            walls.Add(ceiling);

            if (CncHelper.NbJoinIntoSolid(walls, tolerance, out Brep[] joinedSolids, logger, true))
            {
                Brep = joinedSolids.First();
                // ensure outward-facing normals
                if (Brep.SolidOrientation == BrepSolidOrientation.Inward) Brep.Flip();
            }

            // Catches a failed join as well as a joined shape that is not a valid closed solid.
            if (Brep == null || !Brep.IsValid || !Brep.IsSolid)
                return new Result(false, "Unable to create solid for area rout");

            logger?.Log(Brep, "Make3d RoutArea result");
            return new Result(true);

        }
        public Result Make3d_old()
        {
            Brep = CncCurveArea.Curve.ExtrudeToBrep(Depth, tolerance, true);
            if (Brep == null)
                return new Result(false, "Unable to create solid for area rout");
            if (CncCurveArea.Inners.ContainsValidItems())
            {
                var innerBreps = new List<Brep>();
                foreach (var inner in CncCurveArea.Inners)
                {
                    var innerBrep = inner.ExtrudeToBrep(Depth, tolerance, true);
                    if (innerBrep != null && innerBrep.IsValid) innerBreps.Add(innerBrep);
                }

                // If subtraction gives no valid solid, Brep stays as the outer extrusion without
                // openings. Inner extrusions that failed are left out without notice.
                var subtracted = Brep.SubtractBrep(innerBreps, tolerance, logger);
                if (subtracted.ContainsValidSolidBreps())
                {
                    Brep = subtracted.First();
                }
            }

            if (Brep.SolidOrientation == BrepSolidOrientation.Inward) Brep.Flip();

            logger?.Log(Brep, "Make3d RoutArea result");
            return new Result(true);
        }
    }
}
