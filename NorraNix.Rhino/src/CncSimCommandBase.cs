/*
 * Holds the workflow shared by the CNC simulation commands. It asks for a profile curve and a
 * material thickness, prepares the CNC layers and the Rhino context, and groups the document's
 * curves around the picked profile. It then hands that group to a caller-supplied Make3dDelegate.
 * Subclasses choose only that delegate, so local and remote building share the same prompts, layer
 * setup, error reporting and brep insertion. The order matters: the grouper needs layer indices
 * from the initialised layer manager, and the tolerance is read through RhinoContext.Instance
 * after it has been initialised.
 */
namespace NorraNix
{
    using Cnc;
    using Cnc.Loggers;
    using Cnc.Shared;
    using Cnc.Shared.Loggers;
    using Cnc.Shared.Subtraction;
    using Cnc.Subtraction;
    using NorraNix.Shared;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using static Cnc.Shared.Command;

    public abstract class CncSimCommandBase : Rhino.Commands.Command
    {
        protected Rhino.Commands.Result RunCommandCommon(Rhino.RhinoDoc doc, RunMode mode, Make3dDelegate make3dFn)
        {
            // Prompt for profile
            var profilePick = new Rhino.Input.Custom.GetObject();
            profilePick.SetCommandPrompt("Select profile outside line of shape");
            // Only curves can be picked. Any other result, such as Escape, ends the command with
            // the picker's own result.
            profilePick.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            var result = profilePick.Get();
            if (result != Rhino.Input.GetResult.Object)
            {
                Rhino.RhinoApp.WriteLine("No line was selected.");
                return profilePick.CommandResult();
            }

            // Prompt for thickness
            var thickness = 0.0;
            // Rhino enforces the range 0 to 36, but zero passes that bound, so the check below
            // rejects it separately.
            var res = RhinoGet.GetNumber("Enter material thickness", false, ref thickness, 0, 36.0);
            if (res != Rhino.Commands.Result.Success)
            {
                return res;
            }

            if (thickness <= 0)
            {
                Rhino.RhinoApp.WriteLine("Invalid thickness");
                return Rhino.Commands.Result.Failure;
            }

            // Initialise CnC objects
            var lm = new CncLayerManagerRhino(doc, NorraNixPluginInfo.CncSettings);
            // When layer setup fails, only the first error is shown.
            Cnc.Shared.Result initResult = lm.Initialise(thickness);
            if (!initResult.Success)
            {
                Rhino.RhinoApp.WriteLine(initResult.Errors[0]);
                return Rhino.Commands.Result.Failure;
            }

            List<CncLayer> t3dLayers = lm.FindByPurpose(CncPurpose.ThreeDimensionView);
            CncLayer new3dLayer;
            // Makes sure a layer with the three-dimension-view purpose exists, creating a black
            // one on first use and reusing the first match after that.
            if (t3dLayers.Count == 0)
            {
                new3dLayer = new CncLayer()
                {
                    Name = NorraNixPluginInfo.Layer3DName,
                    Purpose = CncPurpose.ThreeDimensionView,
                    Colour = Color.Black
                };
                lm.CreateLayer(new3dLayer);
            }
            else
            {
                new3dLayer = t3dLayers.First();
            }

            var rc = RhinoContext.Instance;
            // RhinoContext is a shared singleton, so it is re-pointed at the current document and
            // layer manager on every run before anything reads it.
            rc.Initialise(doc, lm);

            IDebugLogger debugLogger = null;
            if (NorraNixPluginInfo.CncSettings.IsDebug)
            {
                debugLogger = new DebugDisplay(rc, lm, Color.Cyan, 2, false);
            }

            var tolerance = RhinoContext.Instance.Doc.ModelAbsoluteTolerance;
            // A missing profile layer is passed as -1. Every curve in the document is flattened
            // onto the Z plane, and the midpoint of the picked profile curve chooses the group.
            var curvePieceGrouper = new CncCurvePieceGrouper(lm.GetProfileOutsideIndex() ?? -1, lm.GetProfileInsideIndex() ?? -1, lm.GetEngravingIndices(), lm.GetPocketIndices(), tolerance);
            var curves = rc.GetAllCurveObjectsInDocument()
                .Select(o => new CncCurve(o.LayerIndex(), o.ToCurve().ProjectToZPlane(tolerance), o.Id)).ToList();
            var cncCurvePieceGroup = curvePieceGrouper.GetBasedOnPoint(profilePick.Object(0).Object().ToCurve().MidPoint(), curves);

            // Any grouping error stops the command before any geometry is built.
            if (curvePieceGrouper.errors.Any())
            {
                foreach (var error in curvePieceGrouper.errors)
                {
                    Rhino.RhinoApp.WriteLine(error);
                }

                return Rhino.Commands.Result.Failure;
            }

            var routFactory = new RoutFactory(lm, thickness, tolerance, debugLogger);

            var currCurves = new List<Curve>();
            var currLayerNames = new List<string>();
            for (int i = 0; i < cncCurvePieceGroup.CncCurves.Count; i++)
            {
                currCurves.Add(cncCurvePieceGroup.CncCurves[i].Curve);
                currLayerNames.Add(lm.FindByLayerIndex(cncCurvePieceGroup.CncCurves[i].LayerIndex).Name);
            }

            Rhino.Geometry.Brep structureBrep;
            Rhino.Geometry.Brep[] failedBreps;
            var subtractors = new List<ISubtractor>() { new DefaultSubtractor(rc, tolerance, debugLogger) };
            var cmdResult = make3dFn(
                thickness,
                cncCurvePieceGroup,
                routFactory,
                lm,
                subtractors,
                tolerance,
                debugLogger,
                NorraNixPluginInfo.CncSettings.IsDebug,
                out structureBrep,
                out failedBreps);

            if (cmdResult.Success)
            {
                foreach (var info in cmdResult.Info)
                {
                    Rhino.RhinoApp.WriteLine(info);
                }
            }
            else
            {
                // Identical messages are merged: an error reported three times prints once,
                // followed by " (3)".
                var grouped = cmdResult.Errors.GroupBy(e => e);
                foreach (var grp in grouped)
                {
                    var text = grp.Key;
                    var quantity = grp.Count();
                    Rhino.RhinoApp.WriteLine(text + (quantity == 1 ? "" : $" ({quantity})"));
                }
            }

            // The resulting brep is added even when the result reports errors, as long as one was
            // produced.
            if (structureBrep != null)
            {
                rc.AddBrep(structureBrep);
            }

            doc.Views.Redraw();

            try
            {
                // Usage tracking sits inside an empty catch, so a tracking failure cannot change
                // the command's result.
                var rhinoVersion = Rhino.RhinoApp.Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(EnglishName, "Rhino v" + rhinoVersion, cmdResult.Errors);
            }
            catch { }

            if (!cmdResult.Success)
            {
                return Rhino.Commands.Result.Failure;
            }

            return Rhino.Commands.Result.Success;
        }
    }
}
