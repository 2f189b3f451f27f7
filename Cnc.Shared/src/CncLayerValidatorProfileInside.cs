/*
 * Accepts a name holding both profile and inside as exact lower-case words, and builds the layer
 * through the shared base set to the inside milling side, always passing depth 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayerValidatorProfileInside : CncLayerValidatorProfilePocketBase, ICncLayerValidator
    {
        public CncLayerValidatorProfileInside() : base(MillingSide.Inside) { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            if (!IsProfile(nameParts) || !nameParts.Contains("inside")) return null;
            double depth = 0;
            return CreateCncLayer(depth);
        }
    }
}
