/*
 * Accepts a name holding both profile and outside as exact lower-case words, and builds the layer
 * through the shared base set to the outside milling side, always passing depth 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayerValidatorProfileOutside : CncLayerValidatorProfilePocketBase, ICncLayerValidator
    {
        public CncLayerValidatorProfileOutside()
            : base(MillingSide.Outside) { }

        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            if (!IsProfile(nameParts) || !nameParts.Contains("outside")) return null;
            double depth = 0;
            return CreateCncLayer(depth);
        }
    }
}
