/*
 * Reads numbers out of a layer name that has been split into words, for the validators that turn
 * names into CncLayer objects. A value is found as a word ending in mm, a word holding deg, or a
 * word next to a keyword such as depth or rad. ExtractDouble does the digit scraping behind most
 * of them. The out-parameter overloads also hand back the words with the keyword and its number
 * removed, so a caller can read depth first and then search what is left for a second value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cnc.Shared
{

    public abstract class CncLayerValidatorBase
    {
        /// <summary>
        /// Exact, case-sensitive word match; "Profile" would not count.
        /// </summary>
        protected bool IsProfile(List<string> nameParts) => nameParts.Contains("profile");

        /// <summary>
        /// Returns the word just before depth as a number only when that word holds mm, e.g.
        /// ["10mm","depth"] gives 10. It returns 0 when depth is missing, is the first word, or its
        /// neighbour lacks mm. Unlike the overload below, this one is case-sensitive.
        /// </summary>
        protected double Depth(List<string> nameParts)
        {
            if (!nameParts.Contains("depth")) return 0;
            var index = nameParts.IndexOf("depth");
            if (index < 1) return 0;
            var s = nameParts[index - 1];
            if (!s.Contains("mm")) return 0;
            return Convert.ToDouble(s.Trim().Replace("mm", ""));
        }

        /// <summary>
        /// Finds depth ignoring case and scrapes the word before it. Only when that value is above
        /// 0 does it return true with both words removed, e.g. ["Fillet","12mm","Depth","r6"] gives
        /// 12 and ["Fillet","r6"]. Otherwise depth is 0 and remainingParts is the same list
        /// instance that was passed in.
        /// </summary>
        protected bool Depth(List<string> nameParts, out double depth, out List<string> remainingParts)
        {
            depth = 0;
            var namePartsLower = nameParts.Select(n => n.ToLower()).ToList();
            var i = namePartsLower.IndexOf("depth");
            if (i > 0)
            {
                depth = ExtractDouble(namePartsLower[i - 1]);
                if (depth > 0)
                {
                    remainingParts = new List<string>();
                    for(int j =0; j < nameParts.Count(); j++)
                    {
                        if (j != i && j != i - 1)
                            remainingParts.Add(nameParts[j]);
                    }
                    return true;
                }     
            }
            remainingParts = nameParts;
            return false;
        }

        /// <summary>
        /// With several mm words the earliest wins; the result is 0 when there is none.
        /// </summary>
        protected double Millimetres(List<string> nameParts)
        {
            var part = nameParts.FirstOrDefault(p => p.ToLower().EndsWith("mm"));
            if (part == null) return 0;
            return Millimetres(part);
        }

        /// <summary>
        /// The suffix check ignores case and surrounding spaces, so "6.35MM" gives 6.35.
        /// </summary>
        protected double Millimetres(string part)
        {
            if (!part.Trim().ToLower().EndsWith("mm")) return 0;
            return ExtractDouble(part);
        }

        protected double Degrees(List<string> namePartsLower)
        {
            var part = namePartsLower.FirstOrDefault(n => n.Contains("deg"));
            if (part == null) return 0;
            var index = namePartsLower.IndexOf(part);
            var degIndex = part.IndexOf("deg");
            if (degIndex == 0)
            {
                index--;
                return Convert.ToDouble(namePartsLower[index].Trim(), CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(namePartsLower[index].Substring(0, degIndex), CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Keeps only digits and the first decimal point, stopping at a second point, then parses
        /// with the invariant culture. "r6.35mm" gives 6.35, "1.2.3" gives 1.2, and a word with no
        /// digits gives 0. A minus sign is dropped, so the result is never negative.
        /// </summary>
        private double ExtractDouble(string val)
        {
            var s = "";
            bool foundPoint = false;
            for (int i = 0; i < val.Length; i++)
            {
                if (val[i] == '.')
                {
                    if (foundPoint) break;
                    s += ".";
                    foundPoint = true;
                }
                else if (char.IsDigit(val[i])) s += val[i].ToString();
            }
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return 0;
        }

        /// <summary>
        /// Find the number following the field then remove both the field and number from the namePart list
        /// </summary>
        /// <param name="nameParts">List of words identifying the layer</param>
        /// <param name="fields">The words of which one is expected to be in the list</param>
        /// <param name="value">The value </param>
        /// <param name="remainingParts">The name parts left after removing the field and its number</param>
        protected bool ExtractField(List<string> nameParts, IEnumerable<string> fields, out double value, out List<string> remainingParts)
        {
            value = 0;
            var namePartsLower = nameParts.Select(n => n.ToLower()).ToList();
            var fieldsLower = fields.Select(f => f.ToLower()).ToList();
            // A word matches when it contains any field as a substring, so the field "r" matches
            // every word holding that letter; only the first match is used.
            var fieldNameParts = namePartsLower.Where(n => fieldsLower.Any(fl => n.Contains(fl))).ToList();
            if (fieldNameParts == null || fieldNameParts.Count() == 0)
            {
                remainingParts = nameParts;
                return false;
            }
            if (fieldNameParts != null && fieldNameParts.Count() > 0)
            {
                var fullField = fieldNameParts.First();
                var fieldIndex = nameParts.IndexOf(fullField);
                //Check for a double
                value = ExtractDouble(fullField);
                int valueIndex = -1;
                if (value == 0)
                {
                    //We'll look for a number before or after the field
                    if (fieldIndex > 0)
                    {
                        valueIndex = fieldIndex - 1;
                        value = ExtractDouble(nameParts[valueIndex]);
                    }
                    if (value == 0)
                    {
                        valueIndex = fieldIndex + 1;
                        if(valueIndex < nameParts.Count())
                            value = ExtractDouble(nameParts[valueIndex]);
                    }
                }
                // valueIndex is set as soon as a neighbour was tried, even if it gave 0. In that
                // case the field and that neighbour are still removed while the method returns
                // false.
                if (valueIndex >= 0)
                {
                    remainingParts = new List<string>();
                    for (int j = 0; j < nameParts.Count(); j++)
                    {
                        if (j != fieldIndex && j != valueIndex)
                            remainingParts.Add(nameParts[j]);
                    }
                }
                else
                    remainingParts = nameParts;
            }
            else
                remainingParts = nameParts;

            return value > 0d;
        }
    }
}
