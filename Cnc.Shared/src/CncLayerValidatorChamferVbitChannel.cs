/*
 * Recognises a chamfer or V-bit layer whose name gives a depth in mm and an angle in degrees, and
 * builds an engraving layer for a bit whose tip is 0.25 in radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    /// <summary>
    /// Defines the cnc behavior for a VBit with a small flat tip that cuts a channel.
    /// </summary>
    public class CncLayerValidatorChamferVbitChannel : CncLayerValidatorBase, ICncLayerValidator
    {
        public CncLayerValidatorChamferVbitChannel() { }

        public CncLayer ToCncLayer(List<string> namePartsLower, Settings settings, CncLayer parent = null)
        {
            var depth = Millimetres(namePartsLower);
            var angle = Degrees(namePartsLower);
            // Because && binds tighter than ||, null is returned when none of chamfer, vbit or
            // v-bit is present, or depth is 0, or the angle lies outside 11 to 45.
            if (!namePartsLower.Contains("chamfer") && !namePartsLower.Contains("vbit") && !namePartsLower.Contains("v-bit") || depth == 0 || angle < 11 || angle > 45) return null;
            // The angle is measured from the bit axis. For example, 30 deg at 5mm gives tan 30 × 5
            // ≈ 2.89, plus the tip's 0.25, so about 3.14 at the surface.
            double bitBottomRadius = Math.Tan(angle * (Math.PI / 180)) * depth + 0.25;
            return new CncLayer
            {
                Purpose = CncPurpose.MillingInstruction,
                BitType = BitType.ChamferVbit,
                BitRadii = new List<double>() { 0.25, bitBottomRadius },
                BitRadiusDepths = new List<double>() { depth, 0 },
                Representation = Representation.Engraving,
                MillingSide = MillingSide.Indeterminate,
                DepthFromTop = depth,
                BladeAngle = angle
            };
        }
    }
}
