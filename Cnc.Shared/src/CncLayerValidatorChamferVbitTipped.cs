/*
 * Recognises a chamfer or V-bit layer with a depth in mm and an angle of at least 30 degrees, and
 * builds an engraving layer for a sharp-pointed bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    /// <summary>
    /// Defines the cnc behavior for a VBit that cuts at the point.
    /// </summary>
    public class CncLayerValidatorChamferVbitTipped : CncLayerValidatorBase, ICncLayerValidator
    {
        public CncLayerValidatorChamferVbitTipped() { }

        public CncLayer ToCncLayer(List<string> namePartsLower, Settings settings, CncLayer parent = null)
        {
            var depth = Millimetres(namePartsLower);
            var angle = Degrees(namePartsLower);
            // There is no upper angle limit, so angles from 30 to 45 also pass the channel
            // validator's angle check.
            if (!namePartsLower.Contains("chamfer") && !namePartsLower.Contains("vbit") && !namePartsLower.Contains("v-bit") || depth == 0 || angle < 30) return null;
            // The radius is 0 at the cut depth and tan(angle) × depth at the surface, e.g. 45 deg
            // at 3mm gives 3.
            double bitBottomRadius = Math.Tan(angle * (Math.PI / 180)) * depth;
            return new CncLayer
            {
                Purpose = CncPurpose.MillingInstruction,
                BitType = BitType.ChamferVbit,
                BitRadii = new List<double>() { 0, bitBottomRadius },
                BitRadiusDepths = new List<double>() { depth, 0 },
                Representation = Representation.Engraving,
                MillingSide = MillingSide.Indeterminate,
                DepthFromTop = depth,
                BladeAngle = angle
            };
        }
    }
}
