/*
 * Recognises the 3D view layer only when the normalised name is the single word 3d, so "3D"
 * matches but "3D view" does not.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class CncLayerValidator3D : ICncLayerValidator
    {
        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            return nameParts.Count == 1 && nameParts.Contains("3d")
                ? new CncLayer {
                    Purpose = CncPurpose.ThreeDimensionView
                }
                : null;
        }
    }
}
