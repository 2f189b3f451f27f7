/*
 * Grasshopper component that sends a list of curves and a chosen side to
 * Command.FindInternalCorners and outputs a found flag, the corner points and any messages. When
 * placed with Side unwired, it adds a value list of Inside and Outside with Inside preselected.
 * The side text picks Inside when empty or equal to Inside by Eq; any other text picks Outside.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NorraNix.Shared;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;

namespace NorraNix.Components
{
    public class FindInternalCornersComponent : GH_Component
    {
        public FindInternalCornersComponent() : base("FindInternalCorners", "FindInternalCorners",
            "Finds any intersections where ",
            "CNC", "2.5D")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access lets one or several curves describe the loop; the shared command gets
            // them as an array.
            pManager.AddCurveParameter("Curves", "C", "Curve(s) forming a closed loop to test for internal corners", GH_ParamAccess.list);
            pManager.AddTextParameter("Side", "S", "The side to check for internal corners, either on the inside or outside angles of each line intersection in the loop", GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Found", "F", "Boolean depicting whether any internal corners were found", GH_ParamAccess.item);
            pManager.AddPointParameter("CornerPoints", "P", "Internal corner points found", GH_ParamAccess.list);
            pManager.AddTextParameter("Result_info", "R", "Result info and errors", GH_ParamAccess.list);
        }

        public override void AddedToDocument(GH_Document doc)
        {
            // Don't want to do anything if no document, ie a copy within the same doc
            if (doc != null)
            {
                // Add default value data for radioButtonList
                if (Params.Input[1].SourceCount == 0)
                {
                    var vl = new GH_ValueList();
                    vl.CreateAttributes();
                    var x = Attributes.Pivot.X;
                    var y = Attributes.Pivot.Y;
                    // Offsets the list 10 units left of the component's width-adjusted edge and 10
                    // units down, closer than the dogbone component's list.
                    vl.Attributes.Pivot = new PointF(x - vl.Attributes.Bounds.Width - 10, y + 10);
                    vl.ListItems.Clear();
                    // The display name comes from the enum, and the value is a quoted expression
                    // so the list emits the plain text Inside or Outside.
                    var inside = new GH_ValueListItem(PointContainment.Inside.ToString(), "\"Inside\"");
                    var outside = new GH_ValueListItem(PointContainment.Outside.ToString(), "\"Outside\"");
                    vl.ListItems.Add(inside);
                    vl.ListItems.Add(outside);

                    // add the valuelist to the component's own doc
                    doc.AddObject(vl, false);
                    // set to "Inside"
                    vl.SelectItem(0);
                    Params.Input[1].AddSource(vl);
                }
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            var curves = new List<Curve>();
            String sideInput = "Inside";

            // With no curve data the solve stops and all outputs stay empty.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref sideInput);

            var msgs = new List<String>();
            // Any text other than Inside, including "Outside" or a typo, selects Outside, so a bad
            // value never raises an error here.
            PointContainment side = (string.IsNullOrEmpty(sideInput) || sideInput.Trim().Eq(PointContainment.Inside.ToString())) ?
                                     PointContainment.Inside : PointContainment.Outside;

            var icrnrsResult = Cnc.Shared.Command.FindInternalCorners(curves.ToArray(), side, tolerance, 
                                                    out bool found, 
                                                    out List<Point3d> insideCornerPoints);

            if (icrnrsResult?.Info?.Any() == true) msgs.AddRange(icrnrsResult.Info);
            if (icrnrsResult?.Errors?.Any() == true) msgs.AddRange(icrnrsResult.Errors);
            // We fail so often/long we want to avoid giving an error message just for input data we know we can't use
            if (icrnrsResult.Success)
            {
                DA.SetData(0, found);
                // When no corners are found, Found is false and CornerPoints is left empty rather
                // than set to an empty list.
                if (insideCornerPoints != null && insideCornerPoints.Any())
                    DA.SetDataList(1, insideCornerPoints);
            }

            if (msgs != null && msgs.Any())
                DA.SetDataList(2, msgs);

            // Tracking errors are swallowed so they cannot change the solution.
            try
            {
                var gh_vers = typeof(GH_Component).Assembly.GetName().Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(this.NickName, "Grasshopper v" + gh_vers, icrnrsResult?.Errors);
            }
            catch { }
        }

        protected override Bitmap Icon => Properties.Resources.FindInternalCorners;

        public override Guid ComponentGuid => new Guid("CC2D0DD8-001E-4AED-8DCA-5996A7AADE92");
    }

}
