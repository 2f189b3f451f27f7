/*
 * Static entry points for cutting a piece and shaping its corners. Make3dFromCurvesAndLayerNames
 * builds the piece's stock and rout solids from grouped curves and layer names, then subtracts the
 * routs through a subtraction coordinator. CreateDogboneCurves finds each curve's outward tangent
 * at the shared point and asks the tangent dogboner for the dogbone curves. It then splits the
 * host curves so the part touching the corner is dropped. FindInternalCorners passes the helper's
 * internal-corner check through as a Result.
 */
using Cnc.Shared.Loggers;
using Cnc.Shared.Subtraction;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public static class Command
    {
        public enum IntCrnr
        { First, Second, Both }
        /// <summary>
        /// Returns at once with both outs null when Piece.Make3d fails. Otherwise the stock brep
        /// with its simple and complex routs is added as one group keyed by the stock Guid, then
        /// subtracted. finalBrep is the first final brep only when they contain valid ones, and
        /// failedBreps is set only when some failed. The subtraction Result is returned either way,
        /// so it can come with a null finalBrep.
        /// </summary>
        public static Result Make3dFromCurvesAndLayerNames(double thickness, CncCurvePieceGroup cncCurvePieceGroup, RoutFactory routFactory, CncLayerManagerBase lm,  List<ISubtractor> subtractors, double tolerance, IDebugLogger logger, bool isDebug, out Brep finalBrep, out Brep[] failedBreps)
        {
            finalBrep = null;
            failedBreps = null;
            var failed = new List<Brep>();
            var piece = new Piece(cncCurvePieceGroup, lm, thickness, routFactory, logger, isDebug, tolerance);

            var r = piece.Make3d();
            if (!r.Success)
                return r;
            ISubtractionCoordinator sbc = new SubtractionCoordinator(subtractors, tolerance, logger);
            sbc.AddGroup(piece.StockBrep, piece.SimpleRouts, piece.ComplexRouts, cncCurvePieceGroup.Stock.Guid);
           
            var r1 = sbc.Subtract(true);
            if (sbc.FinalBreps.ContainsValidBreps())
            {
                finalBrep = sbc.FinalBreps.First();
            }
            else
                failed.AddRange(sbc.Failed);
            if (failed.Any())
                failedBreps = failed.ToArray();

            return r1;
        }

        /// <summary>
        /// crvs must hold two curves meeting at intPt. First puts the dogbone on the first curve,
        /// Second on the second, and Both splits it across both. The curves that are output
        /// replace the host curves near the corner.
        /// </summary>
        public static Result CreateDogboneCurves(
           Curve[] crvs,
           IntCrnr intCrnr,
           Point3d intPt,
           double bitDiameter,
           double tolerance,
           out List<Curve> dogboneCurves,
           out List<Curve> modifiedCrvs)
        {
            dogboneCurves = null;
            // The caller gets this copy of the input back when no dogbone is made.
            modifiedCrvs = crvs.ToList();

            //Find the edge unit vectors
            if (!GetOutwardsEdgeUnitVector(crvs[0], intPt, tolerance, out var crv0Vector))
                return new Result(false, "Unable to determine outwards tangent for first curve at intersection");

            // The inward vector is the reverse of the outward one. The one-sided branches pass the
            // host curve's inward vector with the other curve's outward vector.
            var crv0InVector = new Vector3d(crv0Vector);
            crv0InVector.Reverse();

            if (!GetOutwardsEdgeUnitVector(crvs[1], intPt, tolerance, out var crv1Vector))
                return new Result(false, "Unable to determine outwards tangent for second curve at intersection");
            var crv1InVector = new Vector3d(crv1Vector);
            crv1InVector.Reverse();

            //Make the dogbone curves
            bool success = false;
            List<string> messages;
            if (intCrnr == IntCrnr.First)
            {
                success = General.TangentDogboner.OneSidedDogbone(
                    intPt,
                    crvs[0],
                    crv0InVector,
                    crv1Vector,
                    bitDiameter,
                    tolerance,
                    "first",
                    out dogboneCurves,
                    out messages,
                    out var t);
                if (success)
                {
                    // The host is split at the parameter the dogboner returned and the piece clear
                    // of the corner is kept; only that one curve is returned. A split exception
                    // adds its message while success stays true.
                    if (SplitCurveForOneSidedDogbone(crvs[0], t, intPt, tolerance, out var newCurve, out var msg))
                    { }
                    else
                    { messages.Add(msg); }
                    modifiedCrvs = new List<Curve>() { newCurve };
                }
            }

            else if (intCrnr == IntCrnr.Second)
            {
                // The same steps as the First branch, with the roles of the two curves swapped.
                success = General.TangentDogboner.OneSidedDogbone
                    (intPt,
                    crvs[1],
                    crv1InVector,
                    crv0Vector,
                    bitDiameter,
                    tolerance,
                    "second",
                    out dogboneCurves,
                    out messages,
                    out var t);

                if (success)
                {
                    if (SplitCurveForOneSidedDogbone(crvs[1], t, intPt, tolerance, out var newCurve, out var msg))
                    { }
                    else
                    { messages.Add(msg); }
                    modifiedCrvs = new List<Curve>() { newCurve };
                }
            }
            else //Both
            {
                success = General.TangentDogboner.SharedDogbone(
                    intPt,
                    crvs[0],
                    crvs[1],
                    bitDiameter,
                    tolerance,
                    out dogboneCurves,
                    out messages,
                    out var t0,
                    out var t1);
                if (success)
                {
                    // Each curve is split at its own parameter; an exception here is written to
                    // the Rhino command line, not added to messages.
                    if (SplitCurvesForSharedDogbone(crvs, new[] { t0, t1 }, intPt, tolerance, out var newCurves, out var msg))
                    { }
                    else
                    { RhinoApp.WriteLine(msg); }
                    modifiedCrvs = newCurves.ToList();
                }
            }

            return new Result(success, messages);
        }

        public static Result FindInternalCorners(Curve[] crvs, PointContainment sideToCheck, double tolerance, out bool foundInternalCorners, out List<Point3d> foundInternalCornerPts)
        {
           string message;
            // The closed-curve flag from the helper is discarded; only its success flag and
            // message form the Result.
            return new Result(CncHelper.CheckForInternalCorners(crvs, sideToCheck, tolerance, out bool isClosed, out foundInternalCorners, out message, out foundInternalCornerPts), message);
        }

        /// <summary>
        /// Returns false only on an exception. Split pieces that are null or no longer than
        /// tolerance are dropped, and the first piece with neither end within tolerance of intPt is
        /// kept. For example, a line from (0,0) to (10,0) cut at (8,0), with the corner at (10,0),
        /// keeps the piece from (0,0) to (8,0). If no piece qualifies, newHostCurve stays null and
        /// true is still returned.
        /// </summary>
        private static bool SplitCurveForOneSidedDogbone(Curve hostCurve, double t, Point3d intPt, double tolerance, out Curve newHostCurve, out string message)
        {
            newHostCurve = null;
            message = null;

            try
            {
                //Split the curve
                var crvLens = hostCurve.Split(t)?.Where(c => c != null && c.GetLength() > tolerance);
                if (crvLens != null && crvLens.Any())
                {
                    newHostCurve = crvLens.FirstOrDefault(c => c.PointAtStart.DistanceTo(intPt) > tolerance && c.PointAtEnd.DistanceTo(intPt) > tolerance);
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            return true;
        }

        private static bool SplitCurvesForSharedDogbone(Curve[] crvs, double[] ts, Point3d intPt, double tolerance, out Curve[] newCrvs, out string message)
        {
            message = null;
            newCrvs = null;
            // Only the first two curves and parameters are used. Each entry of newCrvs is chosen
            // as in the one-sided split and can be null.
            if (crvs.Length < 2) return false;
            newCrvs = new Curve[2];
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    //Split the curves
                    var crvLens = crvs[i].Split(ts[i])?.Where(c => c != null && c.GetLength() > tolerance); ;
                    if (crvLens != null && crvLens.Any())
                    {
                        newCrvs[i] = crvLens.FirstOrDefault(c => c.PointAtStart.DistanceTo(intPt) > tolerance && c.PointAtEnd.DistanceTo(intPt) > tolerance);
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fails unless pt lies within tolerance of one of the curve's ends and a closest-point
        /// parameter is found there.
        /// </summary>
        private static bool GetOutwardsEdgeUnitVector(Curve c, Point3d pt, double tolerance, out Vector3d outwardEndVector)
        {
            if ((c.PointAtStart.DistanceTo(pt) > tolerance && c.PointAtEnd.DistanceTo(pt) > tolerance) || !c.ClosestPoint(pt, out var t))
            {
                outwardEndVector = new Vector3d();
                return false;
            }
            var tangent = new Vector3d(c.TangentAt(t));
            tangent.Unitize();

            //A half circle is drawn around the point on the side the tangent points to.
            //If the curve crosses it, the tangent points along the curve
            //and is reversed so that it points away from the curve
            var rotations = new Vector3d[] { new Vector3d(tangent), new Vector3d(tangent) };
            // Because the tangent and its ±90 degree rotations about Z are unit length, the arc
            // has radius 1 around pt, so the test looks at where the curve is 1 unit from the
            // corner. Only point intersections count, not overlaps.
            rotations[0].Rotate(Math.PI / 2, Vector3d.ZAxis);
            rotations[1].Rotate(-Math.PI / 2, Vector3d.ZAxis);
            rotations.All((v) => v.Unitize());
            var cir = new ArcCurve(new Arc(pt + rotations[0], pt + tangent, pt + rotations[1]));
            var ci = Intersection.CurveCurve(c, cir, tolerance, tolerance);
            if(ci != null && ci.Count >0)
            {
                if (ci.Where((ie) => ie.IsPoint).Any())
                    tangent.Reverse();
            }
            outwardEndVector = tangent;
            return true;
        }

        /// <summary>
        /// Only the first intersection event is used. No intersection, or an overlap, fails with a
        /// command-line message.
        /// </summary>
        private static bool ValidateInputCurves(Curve crv0, Curve crv1, double tolerance, out Point3d intPt)
        {
            intPt = new Point3d();

            // Curve Intersection Test, return if no intersection
            CurveIntersections ci = Intersection.CurveCurve(crv0, crv1, tolerance, tolerance);
            if (ci == null || ci.Count == 0)
            {
                RhinoApp.WriteLine("No intersection found.");
                return false;
            }

            //Its only a problem if it intersects at a point, not overlap
            if (!ci.First().IsPoint)
            {
                RhinoApp.WriteLine("No intersection found.");
                return false;
            }

            intPt = ci.First().PointA;

            //One of the input curves must end on the intersection    
            if ((
                intPt.DistanceTo(crv0.PointAtStart) > tolerance &&
                intPt.DistanceTo(crv0.PointAtEnd) > tolerance) ||
                (intPt.DistanceTo(crv1.PointAtStart) > tolerance &&
                intPt.DistanceTo(crv1.PointAtEnd) > tolerance))
            {
                RhinoApp.WriteLine("Intersection is not at the end of at least one of the selected curves.");
                return false;
            }
            return true;
        }
    }
}
