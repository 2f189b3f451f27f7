/*
 * Plugin entry point, loaded at Rhino startup. Its load step prepares logging and checks plugin
 * validity once. It then replaces the default settings with deserialised ones, points Rhino
 * Compute at a configured URL and decides whether remote commands are authorised. With consent, it
 * also creates the usage tracker that the commands report to.
 */
namespace NorraNix
{
    using Cnc.Shared;
    using NorraNix.Shared;
    using Rhino;
    using Rhino.Compute;
    using Rhino.PlugIns;
    using System;
    using System.IO;
    using static Cnc.Shared.CncHelper;

    public class NorraNixPlugin : PlugIn
    {
        public NorraNixPlugin()
        {
            Instance = this;
            NorraNix.Shared.Extensions.Eq("a", "b");

            // Reading the static property and discarding the value makes the runtime initialise
            // ComputeServer's static state here.
            _ = ComputeServer.WebAddress;
        }

        public static NorraNixPlugin Instance { get; private set; }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            if (!Directory.Exists(NorraNixPluginInfo.CncSettings.LogDirectory))
            {
                // A failure to create the log directory is ignored. The logger falls back to the
                // shared app-data logs folder only when LogDirectory is null.
                try
                {
                    Directory.CreateDirectory(NorraNixPluginInfo.CncSettings.LogDirectory);
                }
                catch { }
            }

            if (NorraNixPluginInfo.Logger == null)
            {
                NorraNixPluginInfo.Logger = new FileLogger(NorraNixPluginInfo.CncSettings.LogDirectory ?? Cnc.Shared.Settings.CncAppDataLogsFolder);
            }

            // Validity is checked only while the static flag is false; once the flag is true, the
            // check is not repeated.
            if (!NorraNixPluginInfo.ValidPlugin)
            {
                NorraNixPluginInfo.ValidPlugin = Helper.ValidatePlugIn(NorraNixPluginInfo.Logger, null);
            }

            if (NorraNixPluginInfo.ValidPlugin)
            {
                // Initialise settings
                var settings = Helper.DeserialiseSettings(out var deserialiseErrorMsg);
                if (!string.IsNullOrEmpty(deserialiseErrorMsg))
                {
                    NorraNixPluginInfo.Logger?.Log(deserialiseErrorMsg);
                }

                // If deserialisation yields nothing, the existing settings object stays in place
                // and the error is only logged.
                if (settings != null)
                {
                    NorraNixPluginInfo.CncSettings = settings;
                }

                if (!string.IsNullOrEmpty(NorraNixPluginInfo.CncSettings.RhinoComputeUrl))
                {
                    ComputeServer.WebAddress = NorraNixPluginInfo.CncSettings.RhinoComputeUrl;
                }

                // A key equal to its type's default skips the authorisation check and leaves
                // extended functionality off.
                if (NorraNixPluginInfo.CncSettings.UserAccessKey == default)
                {
                    NorraNixPluginInfo.IsAuthForEx = false;
                }
                else
                {
                    NorraNixPluginInfo.IsAuthForEx = CncHelper.IsAuthorisedForExtendedFunctionality(NorraNixPluginInfo.CncSettings.UserAccessKey, out var isAuthForExMsg);
                    if (!string.IsNullOrEmpty(isAuthForExMsg))
                    {
                        NorraNixPluginInfo.Logger?.Log(isAuthForExMsg);
                    }
                }

                RhinoApp.WriteLine($"NorraNix.Rhino is {(NorraNixPluginInfo.IsAuthForEx ? "" : "not ")}authorised to use the extended functionality on the NorraNix Rhino Compute service.");

                // Tracking stays on unless the settings refuse consent.
                if (NorraNixPluginInfo.CncSettings?.TrackingConsent ?? true)
                {
                    NorraNixPluginInfo.Tracker = new Tracker(NorraNixPluginInfo.CncSettings.UserAccessKey, NorraNixPluginInfo.PluginVersion, Environment.UserName);
                }

                RhinoApp.WriteLine($"Loaded NorraNix.Rhino");
            }
            else
            {
                RhinoApp.WriteLine($"NorraNix.Rhino is expired so will not function");
            }

            // The base load result is returned in both branches, so an invalid plugin still loads
            // and only prints a message.
            return base.OnLoad(ref errorMessage);
        }
    }
}
