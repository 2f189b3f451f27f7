/*
 * Holds process-wide plug-in state as static members: the remote endpoint addresses, descriptive
 * metadata, and the shared settings, validity flag, tracker and logger that other classes read and
 * assign.
 */
using System;
using Settings = NorraNix.Shared.Settings;

namespace NorraNix.Shared
{
    public class NorraNixPluginInfo
    {
        private static string NorraNixApiBaseUrl = "https://api.cncplugin.example";

        /// <summary>
        /// Trimming the trailing slash keeps the joined path from getting a double slash if the
        /// base is changed to end with one.
        /// </summary>
        public static string NorraNixVersionSupportedUrl =>
            $"{NorraNixApiBaseUrl.TrimEnd('/')}/supported/all";
        public static string NorraNixLinksUrl =>
            $"{NorraNixApiBaseUrl.TrimEnd('/')}/links/all";
        public static string NorraNixTrackingProxyUrl =>
            $"{NorraNixApiBaseUrl.TrimEnd('/')}/tracking/azure";
        
        /// <summary>
        /// Helper reads the suffix of this value to pick the release channel it sends to the
        /// version-support check.
        /// </summary>
        public static string PluginVersion = "0.0.4-alpha";
        public static string PluginName = "NorraNix";
        public static string PluginAuthorName = "Alex Sample";
        public static string PluginAuthorContact = "author@mail.example";
        public static string PluginDescription =
            "Takes edge, pocket and engraving lines for 2.5D CNC routing and creates " +
            "polysurfaces representing milling outcomes.";
        public static string ReleasesRepoUrl = @"https://code.example/sample-owner/plugin-releases";

        public static Settings CncSettings { get; set; } = new Settings();

        public static bool ValidPlugin { get; set; } = false;

        public static string Layer3DName = "3D";
        public static bool IsAuthForEx = false;
        public static Tracker Tracker { get; set; }

        public static IFileLogger Logger { get; set; }
    }
}
