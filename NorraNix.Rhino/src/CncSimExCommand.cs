/*
 * Registers the CncSimEx command, which runs the shared simulation workflow but chooses on each
 * run where the 3D geometry is built. Groups with engravings go to the Rhino Compute path,
 * together with the stored authorisation flag and access key. All other groups use the same local
 * routine as CncSim.
 */
namespace NorraNix
{
    using Cnc;
    using Cnc.Shared;
    using Cnc.Shared.Loggers;
    using Cnc.Shared.Subtraction;
    using NorraNix.RhinoCompute;
    using NorraNix.Shared;
    using Rhino.Geometry;
    using System.Collections.Generic;
    using System.Linq;
    using static Cnc.Shared.Command;

    /// <summary>
    /// Extended functionality CnC simulation, which uses Rhino Compute where required
    /// </summary>
    public class CncSimExCommand : CncSimCommandBase
    {
        public CncSimExCommand()
        {
            // The constructor exposes the Rhino-created command object through the static
            // Instance.
            Instance = this;
        }

        public static CncSimExCommand Instance { get; private set; }

        public override string EnglishName => "CncSimEx";

        /// <summary>
        /// Calls Make3dFromCurvesAndLayerNames in Cnc.Shared if no engravings, or Rhino Compute to do
        /// the processing if there are engravings
        /// </summary>
        protected Cnc.Shared.Result Make3dFnWithSelection(
            double _thickness,
            CncCurvePieceGroup _cncCurvePieceGroup,
            RoutFactory _routFactory,
            CncLayerManagerBase _lm,
            List<ISubtractor> _subtractors,
            double _tolerance,
            IDebugLogger _logger,
            bool _isDebug,
            out Brep _currBrep,
            out Brep[] _currFailedBreps)
        {
            // Engravings must be non-null and non-empty to go remote, so an empty list stays
            // local. The rout factory and subtractors are not passed on the remote path, so they
            // only matter for the local build.
            if (_cncCurvePieceGroup.Engravings != null && _cncCurvePieceGroup.Engravings.Any())
            {
                return RhinoCompute.Command.Make3dFnRemote(
                    NorraNixPluginInfo.IsAuthForEx,
                    NorraNixPluginInfo.CncSettings.UserAccessKey,
                    _thickness,
                    _cncCurvePieceGroup,
                    _lm,
                    _tolerance,
                    _logger,
                    _isDebug,
                    out _currBrep,
                    out _currFailedBreps);
            }

            // No engraving, so do it locally
            return Cnc.Shared.Command.Make3dFromCurvesAndLayerNames(
                _thickness,
                _cncCurvePieceGroup,
                _routFactory,
                _lm,
                _subtractors,
                _tolerance,
                _logger,
                _isDebug,
                out _currBrep,
                out _currFailedBreps
            );
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The method can be passed directly because its parameters, out parameters included,
            // match Make3dDelegate.
            return RunCommandCommon(doc, mode, Make3dFnWithSelection);
        }
    }
}
