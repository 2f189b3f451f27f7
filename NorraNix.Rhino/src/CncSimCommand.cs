/*
 * Registers the CncSim command, which runs the shared simulation workflow with the local
 * Make3dFromCurvesAndLayerNames routine as its 3D builder, so all geometry is built in-process.
 */
namespace NorraNix
{
    using Cnc;
    using Cnc.Shared;
    using Cnc.Shared.Subtraction;
    using NorraNix.Shared;
    using Rhino.Geometry;
    using static Cnc.Shared.Command;

    public class CncSimCommand : CncSimCommandBase
    {
        public CncSimCommand()
        {
            // Rhino creates the command object, and the constructor exposes it through the static
            // Instance.
            Instance = this;
        }

        public static CncSimCommand Instance { get; private set; }

        public override string EnglishName => "CncSim";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            return RunCommandCommon(doc, mode, Make3dFromCurvesAndLayerNames);
        }
    }
}
