/*
 * Builds an engraving layer for a dovetail bit with a fixed 15 degree blade. The name must contain
 * dovetail and a depth in mm, and the bottom radius comes from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayerValidatorDovetail : CncLayerValidatorBase, ICncLayerValidator
    {
        private const double bladeAngle = 15;
        public CncLayerValidatorDovetail() { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            double depth = Millimetres(nameParts);
            if (!nameParts.Contains("dovetail") || depth == 0) return null;

            var bitRadii = new List<double>() { settings.DovetailBottomRadius };
            var bitRadiusDepths = new List<double>() { depth };
            // The bit narrows by tan 15 ≈ 0.268 for each mm above the bottom. With depth 10 the
            // surface radius is DovetailBottomRadius − 2.68.
            if (depth <= 13.5)
            {
                bitRadii.Add(settings.DovetailBottomRadius - Math.Tan(bladeAngle * Math.PI / 180) * depth);
                bitRadiusDepths.Add(0);
            }
            else
            {
                // Deeper than 13.5, the taper stops 13.5 above the bottom, at depth − 13.5 from
                // the top, and a 3.175 radius runs from there to the surface. For example, depth
                // 20 puts that step at 6.5.
                bitRadii.Add(settings.DovetailBottomRadius - Math.Tan(bladeAngle * Math.PI / 180) * 13.5);
                bitRadiusDepths.Add(depth - 13.5);
                bitRadii.Add(3.175);
                bitRadiusDepths.Add(0);
            };
            return new CncLayer
            {
                Purpose = CncPurpose.MillingInstruction,
                BitType = BitType.Dovetail,
                BitRadii = bitRadii,
                BitRadiusDepths = bitRadiusDepths,
                Representation = Representation.Engraving,
                MillingSide = MillingSide.Indeterminate,
                DepthFromTop = depth,
                BladeAngle = bladeAngle
            };
        }
    }
}
