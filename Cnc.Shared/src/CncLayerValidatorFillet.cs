/*
 * Builds a fillet engraving layer from a name holding fillet, a depth and a radius, then matches
 * known radius values to set the blade width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayerValidatorFillet : CncLayerValidatorEngravingBase, ICncLayerValidator
    {
        public CncLayerValidatorFillet() { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            if (!nameParts.Contains("fillet")) return null;
            const double bladeRadiusForSmallishFilletBits = 12.7;
            double bladeRadius = 0;
            double depth;
            double radius;
            // When a depth keyword is found, the radius comes from rad or r in the remaining
            // words, else from the first mm word. Without a depth keyword, the radius field is
            // read first and depth is the first mm word left.
            if (Depth(nameParts, out depth, out var remaining))
            {
                nameParts = remaining;
                if (!ExtractField(nameParts, new[] { "rad", "r" }, out radius, out remaining))
                    radius = Millimetres(nameParts);
            }
            else
            {
                if (ExtractField(nameParts, new[] { "rad", "r" }, out radius, out remaining))
                    depth = Millimetres(remaining);
            }
            // Only 3.2, 6.35, 15.9 and 16 set a blade radius, with 16 changed to 15.9; any other
            // radius leaves it 0. Half the blade radius becomes the bottom radius and the name's
            // radius is passed as the blade radius, so 6.35 gives BitRadii {0.5, 6.85}.
            if (radius == 3.2 || radius == 6.35) //378 bit
            {
                bladeRadius = 1;
            }
            else if (radius == 15.9 || radius == 16) //253 bit
            {
                radius = 15.9;
                bladeRadius = bladeRadiusForSmallishFilletBits;
            }
            double bitRadiusBottom = bladeRadius / 2;
            return CreateCncLayer(BitType.Fillet, radius, bitRadiusBottom, depth);
        }
    }
}
