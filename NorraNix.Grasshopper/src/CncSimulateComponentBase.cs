/*
 * Turns Grasshopper trees of blueprint geometry, layer names and thicknesses into 3D milling
 * simulations, one per branch. Subclasses call SolveInstanceCommon from SolveInstance and pass the
 * delegate that builds each model. Per solve, one layer manager, one curve grouper, the shared
 * RhinoContext singleton and one logger are set up and reused for every branch. Each branch's
 * curves become a curve-piece group that goes to the delegate. Results, info text and optional
 * debug objects are written back under that branch's path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Cnc;
using Cnc.Shared;
using Cnc.Shared.Subtraction;
using Cnc.Loggers;
using Cnc.Subtraction;
using NorraNix.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace NorraNix
{
    public abstract class CncSimulateComponentBase : GH_Component
    {
        protected Make3dDelegate make3dDelegateFn = null;

        public CncSimulateComponentBase(string name, string nickName, string description)
          : base(name, nickName, description, "CNC", "2.5D")
        {
        }

        /// <summary>
        /// These input indices 0 to 4 are the indices SolveInstanceCommon reads with GetDataTree
        /// and GetData.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo", "Curves and points to use as the blueprint", GH_ParamAccess.tree);
            pManager.AddTextParameter("LayerNames", "LNs", "Layer names corresponding to the geometry", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Thicknesses", "T", "Thicknesses", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Debug", "D", "Output debug information", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Go", "Go", "Proceed with creating the simulation models", GH_ParamAccess.item, true);

            // Only Debug and Go may be left unconnected; a missing geometry, layer-name or
            // thickness tree makes the solve return before any output is set.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Output indices match the SetDataTree calls at the end of SolveInstanceCommon; 3 and 4
        /// are filled only in debug mode.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Model Breps", "B", "Simulation model breps (if successful)", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Failed Breps", "FB", "Breps created through failed boolean unions or differences", GH_ParamAccess.tree);
            pManager.AddTextParameter("Result information", "R", "Information about the result for each simulation", GH_ParamAccess.tree);
            pManager.AddTextParameter("Debug Layers", "DL", "Layer names for debug curves, breps and points", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Debug Objects", "DO", "Debug curves, breps and points associated with debug layers", GH_ParamAccess.tree);
        }

        protected void SolveInstanceCommon(IGH_DataAccess DA, Make3dDelegate make3dFn)
        {
            bool go = true;
            bool isDebug = false;
            // The document's absolute tolerance drives curve grouping, rout creation, subtraction
            // and the delegate alike.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            GH_Structure<IGH_GeometricGoo> geometryInputTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<GH_String> layerNameInputTree = new GH_Structure<GH_String>();
            GH_Structure<GH_Number> thicknessInputTree = new GH_Structure<GH_Number>();
            GH_Structure<GH_Brep> breps = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> failedBreps = new GH_Structure<GH_Brep>();
            GH_Structure<GH_String> infoOutputs = new GH_Structure<GH_String>();
            GH_Structure<GH_String> debugLayerNames = new GH_Structure<GH_String>();
            GH_Structure<IGH_Goo> debugOutputs = new GH_Structure<IGH_Goo>();

            // Get the inputs from the upstream components
            if (!DA.GetDataTree(0, out geometryInputTree)) return;
            if (!DA.GetDataTree(1, out layerNameInputTree)) return;
            if (!DA.GetDataTree(2, out thicknessInputTree)) return;
            DA.GetData(3, ref isDebug);
            DA.GetData(4, ref go);

            IGH_StructureEnumerator thicknessEnumerator = thicknessInputTree?.AllData(true);
            // AllData(true) skips nulls, so a thickness tree holding only nulls counts as empty
            // and ends the solve with no outputs.
            if (thicknessEnumerator == null || thicknessEnumerator.Any() == false || geometryInputTree == null || layerNameInputTree == null) return; // Not enough information
            // Parts are matched by branch index, not by path: with 3 geometry branches and 2
            // layer-name branches, only the first 2 parts are simulated.
            int outterLoopCount = Math.Min(geometryInputTree.PathCount, layerNameInputTree.PathCount); // Iterate over the outter curve list - should be the same as the layer list

            int? nonNullLayerNameCount = layerNameInputTree?.AllData(true)
                ?.Where((ghs) => ((GH_String)ghs).Value != null)?.Count();
            if (nonNullLayerNameCount.GetValueOrDefault() == 0) return; // Not enough information

            List<string> allLayerNames = layerNameInputTree.AllData(true).Cast<GH_String>().Select((ghs) => ghs.Value).ToList();
            // "3D" is always among the names given to the manager, even if no input uses it;
            // Distinct then removes names repeated across branches.
            allLayerNames.Add("3D");

            // Create a layer manager from the layer names given
            CncLayerManagerGrasshopper lm = new CncLayerManagerGrasshopper(allLayerNames.Distinct().ToList(), NorraNixPluginInfo.CncSettings);
            // When the manager has no profile outside or inside layer, -1 is passed to the grouper
            // in its place.
            CncCurvePieceGrouper groupUtil = new CncCurvePieceGrouper(lm.GetProfileOutsideIndex() ?? -1,
              lm.GetProfileInsideIndex() ?? -1,
              lm.GetEngravingIndices(),
              lm.GetPocketIndices(),
              tolerance);

            RhinoContext context = RhinoContext.Instance;
            // The singleton context must be initialised with this solve's manager before the
            // logger and subtractors below are built from it.
            context.Initialise(RhinoDoc.ActiveDoc, lm);
            DummyContextLogger debugDisplay = new DummyContextLogger(context);

            // When there is a single thickness value, or fewer thickness branches than parts, the
            // first value is repeated for every part: one value of 18 with 3 parts gives [18, 18,
            // 18]. Otherwise each part takes the first value of the thickness branch at the same
            // index, or 0.0 if that branch is empty: branches {12}, {18}, {} give [12, 18, 0].
            List<double> thicknesses = (thicknessInputTree.AllData(true).Count() == 1 && thicknessInputTree.AllData(true).First() is GH_Number) || thicknessInputTree.PathCount < outterLoopCount ? Enumerable.Repeat(((GH_Number)thicknessInputTree.AllData(true).First()).Value, outterLoopCount).ToList() : Enumerable.Range(0, outterLoopCount).Select((j) => thicknessInputTree.Branches[j]?.FirstOrDefault()?.Value ?? 0.0).ToList();
            // Raw error messages from every part are gathered here for the tracker call at the
            // end.
            List<string> errors = new List<string>();
            for (int i = 0; i < outterLoopCount; i++)
            {
                // Every output for this part is filed under the geometry tree's path, even though
                // the names and thicknesses were taken by index.
                GH_Path currentPath = geometryInputTree.Paths[i];
                // Common infrastructure
                RoutFactory rFactory = new RoutFactory(lm, thicknesses[i], tolerance, debugDisplay);
                List<GeometryBase> geometries = geometryInputTree.Branches[i].Select((g) => GH_Convert.ToGeometryBase(g)).ToList();
                // Only names whose geometry is a curve are kept, plus any names past the end of
                // the geometry list. For geometry [point, curveA, curveB] with names [n0, n1, n2],
                // this keeps [n1, n2].
                List<string> layerNames = layerNameInputTree.Branches[i].Where((ghv, j) => j >= geometries.Count || geometries[j] is Curve).Select((ghv) => ghv.Value).ToList();
                // Points and other non-curve geometry are dropped here, together with their layer
                // names above, so later curves keep their own names.
                List<Curve> curves = geometries.Where((g) => g is Curve).Cast<Curve>().ToList();
                // A branch with no curves has no part to simulate.
                if (curves.Count == 0) continue;
                // The point is the midpoint of the first curve on a "profile outside" layer, or of
                // the first curve when there is none.
                Point3d displayPoint = GetPoint(curves, layerNames);
                CncCurvePieceGroup topLevelCurvePieceGroup = groupUtil.GetBasedOnPoint(displayPoint, GetAllCncCurves(curves, layerNames, lm));

                // Create subtractors
                var subtractors = new List<ISubtractor>() { new DefaultSubtractor(context, tolerance, debugDisplay) };

                // Use the inner solver function to create the simulators
                Result result = make3dFn(thicknesses[i],
                  topLevelCurvePieceGroup,
                  rFactory,
                  lm,
                  subtractors,
                  tolerance,
                  debugDisplay,
                  isDebug,
                  out Brep currBrep,
                  out Brep[] currFailedBreps);


                // Flatten the information, errors, breps, and failedBreps trees
                if (result.Info != null && result.Info.Any())
                {
                    infoOutputs.AppendRange(result.Info.Select((m => new GH_String(m))), currentPath);
                }

                if (result.Errors != null && result.Errors.Any())
                {
                    // Errors go into the same info tree as other messages, marked with an "Error:
                    // " prefix, and are also kept unprefixed for tracking.
                    infoOutputs.AppendRange(result.Errors.Select((e) => new GH_String("Error: " + e)), currentPath);
                    errors.AddRange(result.Errors);
                }

                // On success only the model brep is output; failed breps are output only when the
                // result is not a success.
                if (result.Success)
                {
                    breps.Append(new GH_Brep(currBrep), currentPath);
                }
                else if (currFailedBreps != null)
                {
                    failedBreps.AppendRange(currFailedBreps?.Select((b) => new GH_Brep(b)), currentPath);
                }

                // Flatten the debug outputs across the datatree - to spit them out into grasshopper
                if (isDebug && debugDisplay.LayerNames != null && debugDisplay.LayerNames.Any())
                {
                    int currentDebugLayerIndex = 0;
                    // Only logger layers holding objects are used, in alphabetical order. Each
                    // gets its own sub-branch: for part path {0} and layers "a" and "b", these are
                    // {0;0} and {0;1}.
                    IEnumerable<string> debugLayerNameKeys = debugDisplay.LayerNames.Keys.Where((k) => debugDisplay.LayerNames[k] != null && debugDisplay.LayerNames[k].Any()).OrderBy((l) => l);
                    foreach (string name in debugLayerNameKeys)
                    {
                        GH_Path newPath = currentPath.AppendElement(currentDebugLayerIndex);
                        debugLayerNames.Append(new GH_String(name), newPath);
                        // Only Curve and Brep objects are copied to the debug output; any other
                        // object types on a layer are not output.
                        IEnumerable<Curve> debugCurves = debugDisplay.LayerNames[name].Where((o) => o is Curve).Cast<Curve>();
                        IEnumerable<Brep> debugBreps = debugDisplay.LayerNames[name].Where((o) => o is Brep).Cast<Brep>();

                        if (debugCurves != null && debugCurves.Any())
                        {
                            foreach (var curve in debugCurves)
                            {
                                debugOutputs.Append(new GH_Curve(curve), newPath);
                            }
                        }

                        if (debugBreps != null && debugBreps.Any())
                        {
                            foreach (var currBrp in debugBreps)
                            {
                                debugOutputs.Append(new GH_Brep(currBrp), newPath);
                            }
                        }

                        currentDebugLayerIndex++;
                    }
                }

            }

            // Put the outputs into the grasshopper output trees
            DA.SetDataTree(0, breps);
            DA.SetDataTree(1, failedBreps);
            DA.SetDataTree(2, infoOutputs);

            // Without debug mode, outputs 3 and 4 are never set for this solve.
            if (isDebug)
            {
                DA.SetDataTree(3, debugLayerNames);
                DA.SetDataTree(4, debugOutputs);
            }

            // Track the results as needed
            try
            {
                // The version reported is that of the Grasshopper assembly containing
                // GH_Component.
                string assemblyVersionString = typeof(GH_Component).Assembly.GetName().Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(NickName, $"Grasshopper v{assemblyVersionString}", errors);
            }
            catch { }
        }

        /// <summary>
        /// Builds one CncCurve per curve whose layer the manager knows, using the layer name at the
        /// same position; LayerNames must have at least as many entries as Curves.
        /// </summary>
        protected List<CncCurve> GetAllCncCurves(List<Curve> Curves, List<string> LayerNames, CncLayerManagerGrasshopper lm)
        {
            List<CncCurve> cncCurveList = new List<CncCurve>();

            for (int i = 0; i < Curves.Count(); i++)
            {
                // A curve on a layer name the manager cannot resolve is skipped.
                CncLayer foundLayer = lm.FindByName(LayerNames[i]);
                if (foundLayer == null) continue;
                cncCurveList.Add(new CncCurve(foundLayer.Index, Curves[i], new Guid()));
            }

            // The result can be shorter than Curves, so its positions need not line up with the
            // inputs.
            return cncCurveList;
        }

        /// <summary>
        /// Needs at least one curve, and at least as many non-null names as curves;
        /// SolveInstanceCommon skips branches with no curves before calling this. The match ignores
        /// case, so "Profile Outside" also counts.
        /// </summary>
        protected Point3d GetPoint(List<Curve> Curves, List<string> LayerNames)
        {
            for (int i = 0; i < Curves.Count; i++)
            {
                if (LayerNames[i].ToLower().Contains("profile outside")) return Curves[i].MidPoint();
            }

            return Curves[0].MidPoint();
        }
    }
}
