using Cnc.Shared;
using Cnc.Shared.Loggers;
using Rhino.Compute;
using Rhino.Geometry;
using System;
using System.Linq;

namespace NorraNix.RhinoCompute
{
    /// <summary>
    /// Builds the solid of a part on the NorraNix Rhino Compute service, for the extended
    /// functionality that is not processed locally.
    /// </summary>
    public static class Command
    {
        /// <summary>
        /// Name of the service's function that makes the 3D model from curves and layer names.
        /// </summary>
        public static string Make3dFunctionName = "norranix/make3d";

        /// <summary>
        /// Refuses an unauthorised user without sending anything. Otherwise makes one call with the
        /// group's curves and their layer names, the thickness, the tolerance and the user access
        /// key; the service answers the model brep first and any failed breps after it. Any failure
        /// comes back as a failed Result with its message, and both out values are then null.
        /// </summary>
        public static Result Make3dFnRemote(bool isAuthForEx, Guid userAccessKey, double thickness, CncCurvePieceGroup group, CncLayerManagerBase lm, double tolerance, IDebugLogger logger, bool isDebug, out Brep finalBrep, out Brep[] failedBreps)
        {
            finalBrep = null;
            failedBreps = null;
            if (!isAuthForEx)
            {
                return new Result(false, "This user is not authorised to use the extended functionality of the NorraNix Rhino Compute service");
            }

            try
            {
                var curves = group.CncCurves.Select(c => c.Curve).ToArray();
                var layerNames = group.CncCurves.Select(c => lm.FindByLayerIndex(c.LayerIndex)?.Name).ToArray();
                var breps = ComputeServer.Post<Brep[]>(Make3dFunctionName, curves, layerNames, thickness, tolerance, userAccessKey.ToString());
                finalBrep = breps?.FirstOrDefault();
                failedBreps = breps?.Skip(1).ToArray();
                return new Result(finalBrep != null, finalBrep != null ? null : "The NorraNix Rhino Compute service returned no model");
            }
            catch (Exception ex)
            {
                return new Result(false, ex.Message);
            }
        }
    }
}
