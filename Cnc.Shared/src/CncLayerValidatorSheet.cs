/*
 * Marks a layer as the sheet outline when any word of its name is sheet, whatever else the name
 * holds, such as "sheet 2".
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class CncLayerValidatorSheet : ICncLayerValidator
    {
        public CncLayer ToCncLayer(List<string> nameParts, Settings settings, CncLayer parent = null)
        {
            return nameParts.Contains("sheet") == false
                ? null
                : new CncLayer {
                    Purpose = CncPurpose.SheetOutline
                };
        }
    }
}
