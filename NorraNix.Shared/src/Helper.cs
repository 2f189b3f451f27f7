/*
 * Checks at startup whether the running plug-in version is still supported by the remote service
 * and refreshes a caller-supplied link table, with both remote calls bounded by one shared
 * timeout. ValidatePlugIn blocks its caller until the version check answers or the timeout passes;
 * the other two methods locate and load the user's settings file in the application-data folder.
 */
using Cnc.Shared;
using NorraNix.Shared;
using Settings = NorraNix.Shared.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NorraNix.Shared
{
    public static class Helper
    {
        /// <summary>
        /// Tracker also uses this value to bound its posts, so changing it affects both.
        /// </summary>
        public static int timeoutMilliseconds = 10000;

        public static bool ValidatePlugIn(IFileLogger logger, Dictionary<string, string> links)
        {
            // Maps the version to a release channel: "0.0.4-alpha" ends with "alpha" and becomes
            // "alpha", "0.0.0" is treated as alpha too, and anything not ending in alpha or beta
            // counts as production.
            string versionStr = NorraNixPluginInfo.PluginVersion.Eq("0.0.0") ? "alpha" :
                NorraNixPluginInfo.PluginVersion.EndsWith("alpha") ? "alpha" :
                NorraNixPluginInfo.PluginVersion.EndsWith("beta") ? "beta" :
                "production";
            using (var timeoutCts = new CancellationTokenSource(timeoutMilliseconds))
            {
                try
                {
                    Task<bool> linksTask = Task.Run(async () =>
                    {
                        try
                        {
                            // A null table skips the fetch entirely; otherwise each returned entry
                            // is added or overwrites the existing link with the same key.
                            if (links == null) return true;
                            var result = await CncHelper.GetSimpleDictionaryFromEndpoint(NorraNixPluginInfo.NorraNixLinksUrl,
                                "retrieve links");
                            if (result.Dictionary != null)
                            {
                                foreach (var key in result.Dictionary.Keys)
                                {
                                    links.Upsert(key, result.Dictionary[key]);
                                }
                                return true;
                            }
                        }
                        catch { }
                        return false;
                    }, timeoutCts.Token);

                    var didNotTimeOutTask = Task.WhenAny(linksTask,
                        Task.Delay(Timeout.Infinite, timeoutCts.Token).ContinueWith(_ => false)).Unwrap();

                    Task<bool> validPluginCheckTask = Task.Run(async () =>
                    {
                        try
                        {
                            var result = await CncHelper.GetSimpleDictionaryFromEndpoint(NorraNixPluginInfo.NorraNixVersionSupportedUrl,
                                $"determine if {versionStr} is supported");
                            // The answer is looked up by channel name and parsed as a boolean; a
                            // missing key, an unparsable value or an exception all count as
                            // unsupported.
                            if (result.Dictionary != null && result.Dictionary.ContainsKey(versionStr))
                            {
                                if (bool.TryParse(result.Dictionary[versionStr],
                                    out bool valid))
                                {
                                    return valid;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.Log("Error in call to to determine if version was supported", ex);
                        }
                        return false;
                    }, timeoutCts.Token);

                    // When the token fires after timeoutMilliseconds the infinite delay is
                    // cancelled, but its continuation still runs and yields false, so the race
                    // gives false after about ten seconds instead of waiting on a slow endpoint.
                    var splashTask = Task.WhenAny(validPluginCheckTask,
                        Task.Delay(Timeout.Infinite, timeoutCts.Token).ContinueWith(_ => false)).Unwrap();
                    
                    // Blocks the calling thread; only the version check decides the result, while
                    // the links fetch runs alongside it.
                    return splashTask.Result;
                }
                catch (OperationCanceledException)
                {
                    logger?.Log("Valid plug-in check timed out");
                }
                
            }
            return false;
        }

        public static bool SettingsFileExists() =>
            File.Exists(Path.Combine(Settings.NorraNixAppDataFolder, Cnc.Shared.Settings.SettingsFileName));

        public static Settings DeserialiseSettings(out string message) =>
            Path.Combine(Settings.NorraNixAppDataFolder, Cnc.Shared.Settings.SettingsFileName).DeserialiseSettingsFromFile(out message);
    }
}
