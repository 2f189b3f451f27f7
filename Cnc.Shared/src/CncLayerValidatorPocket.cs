/*
 * Turns a name holding pocket into a layer through the shared profile and pocket base, with depth
 * from the first word ending in mm, or 0 when there is none.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class CncLayerValidatorPocket : CncLayerValidatorProfilePocketBase, ICncLayerValidator
    {
        public CncLayerValidatorPocket() : base(MillingSide.Indeterminate) { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            if (!nameParts.Contains("pocket")) return null;
            double depth = Millimetres(nameParts);
            return CreateCncLayer(depth);
        }
    }
}
