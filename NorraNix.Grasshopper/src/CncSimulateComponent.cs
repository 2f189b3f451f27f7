/*
 * Defines the limited simulation component in the CNC / 2.5D category. Inputs, outputs and the
 * per-branch loop all come from CncSimulateComponentBase. Every branch is handed to the local
 * Make3dFromCurvesAndLayerNames command, with no remote path.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using Cnc;
using Cnc.Shared;
using Cnc.Loggers;
using Cnc.Subtraction;
using NorraNix.RhinoCompute;
using NorraNix.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace NorraNix
{
    public class CncSimulateComponent : CncSimulateComponentBase
    {
        public CncSimulateComponent()
          : base("CNCSimulate", "CncSim",
              "Create limited 3D polysurface simulation of 2.5D milling of stock based on blueprint")
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            SolveInstanceCommon(DA, Cnc.Shared.Command.Make3dFromCurvesAndLayerNames);
        }

        protected override Bitmap Icon => Properties.Resources.CncSim;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("843f3cdd-51c5-4ad3-a3ea-15e7d9dcb7c6");
    }
}
