/*
 * Small helpers shared by the plug-in: a null-aware case-insensitive string comparison, an
 * insert-or-replace for dictionaries, and loading Settings from a JSON file or string, where a
 * failure returns null with the reason in the out message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;

namespace NorraNix.Shared
{
    public static class Extensions
    {
        /// <summary>
        /// Two nulls count as equal and a single null never matches; otherwise case is ignored
        /// under the invariant culture, so "Alpha".Eq("ALPHA") is true.
        /// </summary>
        public static bool Eq(this string s1, string s2) =>
            s1 == null && s2 == null ? true : (s1 != null && s2 != null ? s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase) : false);

        public static bool Upsert<U, V>(this Dictionary<U, V> d, U k, V v)
        {
            // Any exception, such as the one a null key raises, becomes a false return instead of
            // propagating.
            try
            {
                if (d.ContainsKey(k))
                {
                    d[k] = v;
                }
                else
                {
                    d.Add(k, v);
                }
                return true;
            }
            catch { }
            return false;
        }

        public static Settings DeserialiseSettingsFromFile(this string filePath, out string message)
        {
            if (File.Exists(filePath))
            {
                return DeserialiseSettingsFromJson(File.ReadAllText(filePath), out message);
            }
            message = $"Settings file not found at {filePath}";
            return null;
        }

        public static Settings DeserialiseSettingsFromJson(this string content, out string message)
        {
            // Stays null on success, so callers can test it to tell success from failure.
            message = null;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(Settings));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                {
                    return (Settings)serializer.ReadObject(ms);
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return null;
        }
    }
}
