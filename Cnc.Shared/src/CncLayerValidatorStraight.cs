/*
 * Builds a straight-bit engraving layer with the same radius at the bottom and the surface, from a
 * name holding engrav or straight, a size and a depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayerValidatorStraight : CncLayerValidatorEngravingBase, ICncLayerValidator
    {
        public CncLayerValidatorStraight() { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            bool isDiameter = false;
            // The word bit marks the size as a diameter. It is removed first so it cannot be read
            // as a field's neighbour.
            if (nameParts.Contains("bit"))
            {
                nameParts = nameParts.Where(p => p != "bit").ToList();
                isDiameter = true;
            }
            double bitDiameter;
            double depth;
            // Once a depth is found, a layer is always made, even without engrav or straight;
            // without a depth, the field is required.
            if (Depth(nameParts, out depth, out var remaining))
            {
                nameParts = remaining;
                if (!ExtractField(nameParts, new[] { "engrav", "straight" }, out bitDiameter, out remaining))
                    bitDiameter = Millimetres(nameParts);
            }
            else
            {
                if (ExtractField(nameParts, new[] { "engrav", "straight" }, out bitDiameter, out remaining))
                    depth = Millimetres(remaining);
                else return null;
            }
            // With no size the radius is 3.175; with bit the size is halved. For example,
            // ["6mm","bit","straight","10mm","depth"] gives depth 10 and radius 3.
            var radius = bitDiameter == 0 ? 3.175 : isDiameter ? bitDiameter / 2 : bitDiameter;

            return new CncLayer
            {
                Purpose = CncPurpose.MillingInstruction,
                BitType = BitType.Straight,
                BitRadii = new List<double>() { radius, radius },
                BitRadiusDepths = new List<double>() { depth, 0 },
                Representation = Representation.Engraving,
                MillingSide = MillingSide.Indeterminate,
                DepthFromTop = depth,
                BladeRadius = 0
            };
        }
    }
}
