/*
 * Toggles the debug flag on the shared settings object, prints the new value and reports the
 * command to the usage tracker.
 */
namespace NorraNix
{
    using NorraNix.Shared;
    using Rhino;
    using Rhino.Commands;

    /// <summary>
    /// Command to toggle debug level on/off
    /// </summary>
    public class NorraNixToggleDebugCommand : Rhino.Commands.Command
    {
        public NorraNixToggleDebugCommand()
        {
            Instance = this;
        }

        public static NorraNixToggleDebugCommand Instance { get; private set; }

        public override string EnglishName => "NorraNixToggleDebug";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            // CncSim and CncSimEx read this flag on each run to decide whether to create a cyan
            // debug display and to pass the debug flag to the 3D build, so the change takes effect
            // on the next run.
            NorraNixPluginInfo.CncSettings.IsDebug = !NorraNixPluginInfo.CncSettings.IsDebug;
            RhinoApp.WriteLine($"Debug set to {NorraNixPluginInfo.CncSettings.IsDebug}");

            try
            {
                var rhinoVersion = Rhino.RhinoApp.Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(EnglishName, "Rhino v" + rhinoVersion, null);
            }
            catch { }

            return Rhino.Commands.Result.Success;
        }
    }
}
