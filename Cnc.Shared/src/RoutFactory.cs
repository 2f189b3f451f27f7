/*
 * Creates IRout objects for CNC curves from their layer settings, and callers treat a null return
 * as nothing to rout.
 */
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Display;

// <summary>
// Provides logic for instantiating IRout objects
// </summary>
namespace Cnc.Shared
{
    public class RoutFactory
    {
        #region Dependencies
        protected readonly CncLayerManagerBase lm;
        protected readonly double thickness;
        protected readonly double tolerance;
        protected readonly Loggers.IDebugLogger logger;
        #endregion
        public RoutFactory(CncLayerManagerBase lm, double thickness, double tolerance, Loggers.IDebugLogger logger)
        {
            this.lm = lm;
            this.thickness = thickness;
            this.tolerance = tolerance;
            this.logger = logger;
        }
        public virtual IRout CreatePocketRout(CncCurveArea cncCurveArea)
        {
            CncLayer layer = lm.FindByLayerIndex(cncCurveArea.LayerIndex);

            // A layer DepthFromTop of 0 means cutting through the full thickness, so thickness 18
            // with depth 0 gives a depth of 18.
            double depth = (layer.DepthFromTop == 0) ? thickness : layer.DepthFromTop;

            // Only milling-instruction layers represented as areas yield a RoutArea, and every
            // other layer returns null.
            if (layer.Purpose != CncPurpose.MillingInstruction || layer.Representation != Representation.Area) return null;
            return new RoutArea(depth, cncCurveArea, tolerance, logger);
        }

        /// <summary>
        /// The base factory builds no engravings, and subclasses override this method to supply
        /// them.
        /// </summary>
        public virtual IRout CreateEngravingRout(CncCurve cncCurve)
        {
            return null;
        }

    }
}
