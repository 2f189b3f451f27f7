/*
 * Marks a layer as debug when any of its name words is debug or when its parent is already a debug
 * layer, so everything beneath a debug layer is debug too.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class CncLayerValidatorDebug : ICncLayerValidator
    {
        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            return nameParts.Contains("debug") == false && (parent == null || parent.Purpose != CncPurpose.Debug)
                ? null
                : new CncLayer {
                    Purpose = CncPurpose.Debug
                };
        }
    }
}
