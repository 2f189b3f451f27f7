/*
 * Builds a roundnose engraving layer from a name holding roundnose, reading depth and radius in
 * the same order as the fillet validator.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class CncLayerValidatorRoundnose : CncLayerValidatorEngravingBase, ICncLayerValidator
    {
        public CncLayerValidatorRoundnose() { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            if (!nameParts.Contains("roundnose")) return null;
            double radius;
            double depth;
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
            // A bottom radius of 0 makes the profile a point at the cut depth that widens to the
            // radius at the surface, e.g. radius 3 at depth 4 gives BitRadii {0, 3} at {4, 0}.
            return CreateCncLayer(BitType.Roundnose, radius, 0, depth);
        }
    }
}
