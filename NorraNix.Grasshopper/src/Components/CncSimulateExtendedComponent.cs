/*
 * Extended simulation component that differs from the basic one only in the delegate it passes to
 * the shared solve. For each part, the delegate picks a path. A group with engravings is built
 * remotely through NorraNix.RhinoCompute, using the plugin's authorisation flag and the user
 * access key from the settings. Any other group is built locally by the same command the basic
 * component uses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Cnc;
using Cnc.Shared;
using Cnc.Shared.Loggers;
using Cnc.Shared.Subtraction;
using Grasshopper.Kernel;
using NorraNix.RhinoCompute;
using NorraNix.Shared;
using Cnc.Subtraction;
using Rhino.Geometry;
using Cnc.Loggers;

namespace NorraNix.Components
{
    public class CncSimulateExtendedComponent : CncSimulateComponentBase
    {
        public CncSimulateExtendedComponent()
          : base("CNCSimulateExtended", "CncSimEx",
              "Create full 3D polysurface simulation of 2.5D milling of stock based on blueprint")
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            SolveInstanceCommon(DA, Make3dFnWithSelection);
        }

        protected Result Make3dFnWithSelection(double _thickness,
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
            // A null or empty engraving list takes the local path. The remote call does not
            // receive the rout factory or the subtractors built by the base class.
            if (_cncCurvePieceGroup.Engravings != null && _cncCurvePieceGroup.Engravings.Any())
            {
                return NorraNix.RhinoCompute.Command.Make3dFnRemote(NorraNixPluginInfo.IsAuthForEx, NorraNixPluginInfo.CncSettings.UserAccessKey, _thickness,
                  _cncCurvePieceGroup,
                  _lm,
                  _tolerance,
                  _logger,
                  _isDebug,
                  out _currBrep, out _currFailedBreps);
            }
            return Cnc.Shared.Command.Make3dFromCurvesAndLayerNames(_thickness, _cncCurvePieceGroup, _routFactory, _lm, _subtractors, _tolerance, _logger, _isDebug, out _currBrep, out _currFailedBreps);
        }

        protected override Bitmap Icon => Properties.Resources.CncSimEx;

        public override Guid ComponentGuid => new Guid("A66EF3B9-4DCA-49C4-837A-27DAFDB4E0FB");
    }
}
