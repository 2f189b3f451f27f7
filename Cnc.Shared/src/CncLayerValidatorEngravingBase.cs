/*
 * Gives engraving validators one builder for a milling layer whose profile runs from a bottom
 * radius at the cut depth to the bottom radius plus the blade radius at the surface.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    /// <summary>
    /// Abstract class for validating engraving bit layers.
    /// </summary>
    public abstract class CncLayerValidatorEngravingBase : CncLayerValidatorBase
    {
        /// <summary>
        /// For example, bladeRadius 6.35, bottom 0.5 and depth 8 give BitRadii {0.5, 6.85} at
        /// depths {8, 0}.
        /// </summary>
        protected CncLayer CreateCncLayer(BitType bitType, double bladeRadius, double bitRadiusBottom, double depthFromTop)
        {
            return new CncLayer
            {
                Purpose = CncPurpose.MillingInstruction,
                BitType = bitType,
                BitRadii = new List<double> { bitRadiusBottom, bladeRadius + bitRadiusBottom },
                BitRadiusDepths = new List<double> { depthFromTop, 0 },
                Representation = Representation.Engraving,
                MillingSide = MillingSide.Indeterminate,
                DepthFromTop = depthFromTop,
                BladeRadius = bladeRadius
            };
        }
    }
}
