/*
 * Grasshopper component that takes two curves meeting at an end point and asks
 * Command.CreateDogboneCurves for dogbone curves plus modified copies of the inputs. When placed
 * on a canvas with nothing wired to Position, it adds and wires a value list preset to Both.
 * SolveInstance reads the inputs, ValidateInputCurves finds the shared point, and the position
 * text is parsed to IntCrnr. The result picks which curves go to New_C1 and New_C2, info and
 * errors go to Result_info, and the command is passed to a usage tracker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Cnc.Shared;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using NorraNix.Shared;
using static Cnc.Shared.Command;

namespace NorraNix.Components
{
    public class DogboneComponent : GH_Component
    {
        public DogboneComponent() : base("CNC Dogbone", "CncDogbone",
            "Create curves for the reflex angle of any two intersecting curves",
            "CNC", "2.5D")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve_1", "C1", "First curve to use in creating dogbone curves", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curve_2", "C2", "Second curve to use in creating dogbone curves", GH_ParamAccess.item);
            pManager.AddTextParameter("Position", "Pos", "Position of dogbone relative to input curves", GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Dia", "Override of default/saved diameter of straight router bit", GH_ParamAccess.item);
            // When Position or Diameter is unset, GetData leaves SolveInstance's defaults in
            // place.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Dogbone curves", "DB", "Dogbone curves", GH_ParamAccess.list);
            pManager.AddCurveParameter("New_Curve_1", "New_C1", "Modified curve after creating dogbone curves", GH_ParamAccess.item);
            pManager.AddCurveParameter("New_Curve_2", "New_C2", "Modified curve after creating dogbone curves", GH_ParamAccess.item);
            pManager.AddTextParameter("Result_info", "R", "Result info and errors from creating the dogbone curves", GH_ParamAccess.list);
        }

        public override void AddedToDocument(GH_Document doc)
        {
            // Don't want to do anything if no document, ie a copy within the same doc
            if (doc != null)
            {
                // Add default value data for radioButtonList
                if (Params.Input[2].SourceCount == 0)
                {
                    var vl = new GH_ValueList();
                    vl.CreateAttributes();
                    var x = Attributes.Pivot.X;
                    var y = Attributes.Pivot.Y;
                    // Puts the list left of the component by its own width plus 30, and 30 lower.
                    vl.Attributes.Pivot = new PointF(x - vl.Attributes.Bounds.Width - 30, y + 30);
                    vl.ListItems.Clear();
                    var first = new GH_ValueListItem("First", "0");
                    var second = new GH_ValueListItem("Second", "1");
                    var both = new GH_ValueListItem("Both", "2");
                    vl.ListItems.Add(first);
                    vl.ListItems.Add(second);
                    vl.ListItems.Add(both);

                    // add the valuelist to the component's own doc
                    // The list must be in the document before AddSource, otherwise the wire points
                    // at an object the document does not hold.
                    doc.AddObject(vl, false);
                    // set to "Both"
                    vl.SelectItem(2);
                    // The wire makes the list the Position source, so a fresh component solves
                    // with "2" as its position text.
                    Params.Input[2].AddSource(vl);
                }
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The same model tolerance is used for the intersection test and for building the
            // dogbones.
            var tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            Curve curve0 = null;
            Curve curve1 = null;
            string dbPosition = "Shared";
            // The diameter defaults to the plugin's saved straight-bit diameter and is replaced
            // only when input 3 has data.
            var diameter = NorraNixPluginInfo.CncSettings.StraightBitDiameter;

            // Both curves are required; if either is missing, the solve ends with every output
            // empty.
            if (!DA.GetData(0, ref curve0)) return;
            if (!DA.GetData(1, ref curve1)) return;
            DA.GetData(2, ref dbPosition);
            DA.GetData(3, ref diameter);

            Point3d intPt;
            string message;
            var validResult = ValidateInputCurves(curve0, curve1, tolerance, out intPt, out message);
            if (!validResult)
            {
                // Index 3 is Result_info, so a failed validation reports only its message and no
                // curves.
                DA.SetData(3, message);
                return;
            }


            List<string> errMsgs = new List<string>();
            Cnc.Shared.Result dbCrvsResult = null;
            // Enum.TryParse accepts a member name or a numeric string, so the list values "0", "1"
            // and "2" map to the members with those underlying values.
            if (Enum.TryParse(dbPosition.Trim(), out IntCrnr crnr))
            {
                dbCrvsResult = Command.CreateDogboneCurves(new Curve[] { curve0, curve1 }, 
                                                               crnr, intPt, diameter, tolerance, 
                                                               out List<Curve> dbCurves, 
                                                               out List<Curve> outCrvs);

                if (dbCrvsResult?.Info?.Any() == true) errMsgs.AddRange(dbCrvsResult.Info);
                if (dbCrvsResult?.Errors?.Any() == true) errMsgs.AddRange(dbCrvsResult.Errors);
                // We fail so often we want to avoid giving an error message just for input data we know we can't use
                if (dbCrvsResult.Success)
                {
                    if (dbCurves != null && dbCurves.Any())
                        DA.SetDataList(0, dbCurves);

                    // outCrvs holds only the modified curves. For Second, curve0 passes through
                    // unchanged to New_C1 and outCrvs[0] goes to New_C2. For First, outCrvs[0]
                    // goes to New_C1 and curve1 passes through. For Both, outCrvs[0] and
                    // outCrvs[1] map in order.
                    DA.SetData(1, crnr == IntCrnr.Second ? curve0 : outCrvs[0]);
                    DA.SetData(2, crnr == IntCrnr.First ? curve1 : 
                                  crnr == IntCrnr.Both ?   outCrvs[1] : outCrvs[0]);
                }
            }
            else
            {
                errMsgs.Add("Invalid value for the dogbone position");
            }

            if (errMsgs != null && errMsgs.Any())
                DA.SetDataList(3, errMsgs);

            try
            {
                // Sends the Grasshopper assembly version with the nickname; the empty catch stops
                // a tracking failure from affecting the solve.
                var gh_vers = typeof(GH_Component).Assembly.GetName().Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(this.NickName, "Grasshopper v" + gh_vers, dbCrvsResult?.Errors);
            }
            catch { }
        }

        /// <summary>
        /// Only the first intersection event is used. It must be a point, not an overlap, and that
        /// point must lie within tolerance of an end of both curves. Two lines sharing a corner
        /// pass. A T, where crv1 ends in the middle of crv0, fails because the point is away from
        /// both ends of crv0.
        /// </summary>
        private bool ValidateInputCurves(Curve crv0, Curve crv1, double tolerance, out Point3d intPt, out string message)
        {
            message = null;
            // On failure intPt stays at the origin, and callers ignore it.
            intPt = new Point3d();

            var intEvts = Rhino.Geometry.Intersect.Intersection.CurveCurve(crv0, crv1, tolerance, tolerance);
            if (intEvts == null || intEvts.Count == 0)
            {
                message = "No intersection found.";
                return false;
            }
            else
            {
                if (!intEvts.First().IsPoint)
                {
                    message = "No intersection found.";
                    return false;
                }

                intPt = intEvts.First().PointA;
                if ((intPt.DistanceTo(crv0.PointAtStart) > tolerance && intPt.DistanceTo(crv0.PointAtEnd) > tolerance) ||
                    (intPt.DistanceTo(crv1.PointAtStart) > tolerance && intPt.DistanceTo(crv1.PointAtEnd) > tolerance))
                {
                    message = "Intersection is not at the end of at least one of the selected curves.";
                    return false;
                }

                return true;
            }

        }

        protected override Bitmap Icon => Properties.Resources.CncDogbone;

        public override Guid ComponentGuid => new Guid("715602DB-6ABC-43DB-99C2-70A6A2988C9C");

    }
}
