/*
 * Loads the Grasshopper components through the GH alias, places each one on the canvas document,
 * solves it with ComputeData, and reads Results by output index. Simulate builds data trees in
 * which geometry and layer names share branch paths, so item i of a geometry branch pairs with
 * item i of the same layer branch. Tree turns an output structure into paths and plain values for
 * the asserts. The Dogbone and FindInternalCorners components are driven through the value lists
 * wired to their inputs on placement, including when they are placed on a document that is not on
 * the canvas.
 */
extern alias GH;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using static NorraNix.Tests.Geo;

namespace NorraNix.Tests
{
    /// <summary>The Grasshopper plug-in, its components placed on a document and solved as Grasshopper does.</summary>
    public class GrasshopperTests
    {
        static T Place<T>(T component) where T : GH_Component
        {
            // Each call replaces RhinoDoc.ActiveDoc with a fresh headless document, so no test
            // sees another test's objects.
            RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
            Instances.ActiveCanvas.Document.AddObject(component, false);
            return component;
        }

        /// <summary>
        /// Writes data straight onto an input by index; ComputeData must run afterwards before the
        /// Results change.
        /// </summary>
        static void Set(GH_Component c, int index, object data) => ((GH_Param)c.Params.Input[index]).Data = data;

        /// <summary>
        /// Single fails the test unless exactly one value list is wired into that input.
        /// </summary>
        static GH_ValueList ValueList(GH_Component c, int index) => ((GH_Param)c.Params.Input[index]).Sources.OfType<GH_ValueList>().Single();

        static List<(GH_Path path, List<object> items)> Tree(GH_Component c, int output) =>
            ((IGH_Structure)c.Results[output]).Describe().Select(b => (b.path, b.items.Select(i => i.ScriptValue).ToList())).ToList();

        /// <summary>Feeds a simulate component branches of (layer, curve) and the thicknesses, and solves it.</summary>
        static T Simulate<T>(T c, double[] thicknesses, params (string layer, Curve curve)[][] branches) where T : GH_Component
        {
            var geometry = new GH_Structure<IGH_GeometricGoo>();
            var layers = new GH_Structure<GH_String>();
            var numbers = new GH_Structure<GH_Number>();
            // Branch i of the geometry tree and branch i of the layer tree get the curves and
            // names of branches[i] in the same order.
            for (int i = 0; i < branches.Length; i++)
            {
                foreach (var (layer, curve) in branches[i])
                {
                    geometry.Append(new GH_Curve(curve), i);
                    layers.Append(new GH_String(layer), i);
                }
            }
            // Thicknesses go one per branch, 0, 1 and so on, so a single thickness lands in branch
            // 0 only.
            for (int i = 0; i < thicknesses.Length; i++) numbers.Append(new GH_Number(thicknesses[i]), i);
            Set(c, 0, geometry);
            Set(c, 1, layers);
            Set(c, 2, numbers);
            c.ComputeData();
            return c;
        }

        static (string, Curve)[] Part(double x, bool engraved = false)
        {
            // The same part as in the Rhino tests, shifted by x so that parts in different
            // branches do not overlap. engraved adds a V-bit line across it.
            var part = new List<(string, Curve)> { ("Profile Outside", Poly(x, 0, x + 100, 0, x + 100, 60, x, 60, x, 0)), ("Pocket 6mm", Circle(x + 50, 30, 10)) };
            if (engraved) part.Add(("Vbit 90deg 3mm", Line(x + 20, 10, x + 80, 10)));
            return part.ToArray();
        }

        [Fact]
        public void LoaderProceedsAndTheAssemblyIsDescribed()
        {
            // The loader must let loading go ahead, and the plug-in must report the shared plug-in
            // version.
            Assert.Equal(GH_LoadingInstruction.Proceed, new GH::NorraNix.Loader().PriorityLoad());
            var info = new GH::NorraNix.NorraNixPlugin();
            Assert.Equal("NorraNix", info.Name);
            Assert.Equal(NorraNix.Shared.NorraNixPluginInfo.PluginVersion, info.Version);
        }

        [Fact]
        public void CncSimulateOutputsTheModelAndItsDebugSteps()
        {
            var c = Place(new GH::NorraNix.CncSimulateComponent());
            // With input 3 set to true, outputs 3 and 4 are expected to carry branches with the
            // same paths in the same order.
            Set(c, 3, true);
            Simulate(c, new[] { 18.0 }, Part(0));
            // Output 0 holds one branch with one solid, its top at the thickness 18.
            var model = (Brep)Assert.Single(Assert.Single(Tree(c, 0)).items);
            Assert.True(model.IsSolid);
            Assert.Equal(18, model.GetBoundingBox(true).Max.Z);
            // Output 2 carries the same text that the CncSim command prints.
            Assert.Contains("Subtraction completed after method #1", Tree(c, 2)[0].items);
            Assert.NotEmpty(Tree(c, 3));
            Assert.Equal(Tree(c, 3).Select(b => b.path.ToString()), Tree(c, 4).Select(b => b.path.ToString()));
        }

        [Fact]
        public void PointsAndUnknownLayersAreLeftOutAndTheCurvesKeepTheirNames()
        {
            var c = Place(new GH::NorraNix.CncSimulateComponent());
            var geometry = new GH_Structure<IGH_GeometricGoo>();
            var layers = new GH_Structure<GH_String>();
            void Add(int branch, IGH_GeometricGoo goo, string layer)
            {
                geometry.Append(goo, branch);
                layers.Append(new GH_String(layer), branch);
            }
            // Branch 0 mixes a point, the part and a line on an unknown layer. Branch 1 holds only
            // a point, and branch 2 holds the part shifted by 200.
            Add(0, new GH_Point(new Point3d(50, 30, 0)), "Pocket 6mm");
            foreach (var (layer, curve) in Part(0)) Add(0, new GH_Curve(curve), layer);
            Add(0, new GH_Curve(Line(20, 70, 80, 70)), "Dimensions");
            Add(1, new GH_Point(new Point3d(0, 0, 0)), "Profile Outside");
            foreach (var (layer, curve) in Part(200)) Add(2, new GH_Curve(curve), layer);
            var numbers = new GH_Structure<GH_Number>();
            numbers.Append(new GH_Number(18), 0);
            Set(c, 0, geometry); Set(c, 1, layers); Set(c, 2, numbers);
            c.ComputeData();
            var models = Tree(c, 0);
            // Branch 1 gives no model, and the other two keep their paths {0} and {2} rather than
            // being renumbered.
            Assert.Equal(new[] { "{0}", "{2}" }, models.Select(b => b.path.ToString()));
            // A Max X of 100 shows that branch 0's model is the part at x 0 to 100.
            Assert.Equal(100, ((Brep)models[0].items.Single()).GetBoundingBox(true).Max.X);
        }

        [Fact]
        public void CncSimulateExtendedRefusesOnlyTheEngravedBranch()
        {
            // Each branch has its own thickness, and only the second branch carries an engraving.
            var c = Simulate(Place(new GH::NorraNix.Components.CncSimulateExtendedComponent()), new[] { 18.0, 18.0 }, Part(0), Part(200, true));
            var models = Tree(c, 0);
            // Branch {0} still gets its model. Branch {1} gets only the refusal text, prefixed
            // "Error:", on output 2, and output 3 stays null.
            Assert.Equal("{0}", Assert.Single(models).path.ToString());
            var info = Tree(c, 2);
            Assert.Equal("Error: This user is not authorised to use the extended functionality of the NorraNix Rhino Compute service", Assert.Single(info.Single(b => b.path.ToString() == "{1}").items));
            Assert.Null(c.Results[3]);
        }

        [Fact]
        public void OneThicknessServesEveryBranch()
        {
            // The single thickness in branch 0 serves both branches, so both models top out at Z
            // 12.
            var c = Simulate(Place(new GH::NorraNix.CncSimulateComponent()), new[] { 12.0 }, Part(0), Part(200));
            var models = Tree(c, 0).Select(b => (Brep)b.items.Single()).ToList();
            Assert.Equal(2, models.Count);
            Assert.All(models, m => Assert.Equal(12, m.GetBoundingBox(true).Max.Z));
        }

        [Fact]
        public void NoLayerNamesGiveNoOutputs()
        {
            var c = Place(new GH::NorraNix.CncSimulateComponent());
            var geometry = new GH_Structure<IGH_GeometricGoo>();
            geometry.Append(new GH_Curve(Rectangle(100, 60)), 0);
            var layers = new GH_Structure<GH_String>();
            // With a null layer name, every output stays null rather than holding empty trees.
            layers.Append(new GH_String(null), 0);
            var numbers = new GH_Structure<GH_Number>();
            numbers.Append(new GH_Number(18), 0);
            Set(c, 0, geometry); Set(c, 1, layers); Set(c, 2, numbers);
            c.ComputeData();
            Assert.All(c.Results, Assert.Null);
        }

        [Fact]
        public void DogboneUsesItsWiredValueList()
        {
            var c = Place(new GH::NorraNix.Components.DogboneComponent());
            var list = ValueList(c, 2);
            // Placing the component wires a value list into input 2, and that list starts at Both.
            Assert.Equal("Both", list.SelectedItem.Name);
            Set(c, 0, Line(0, 0, 50, 0));
            Set(c, 1, Line(0, 0, 0, 50));
            // This is the same 6.35 size used in CurveJobTests, so both trims match those results:
            // 50 − 3.175·√2 ≈ 45.510.
            Set(c, 3, 6.35);
            c.ComputeData();
            Assert.True(((Curve)Assert.Single((List<object>)c.Results[0])).IsArc());
            Assert.Equal(50 - 3.175 * System.Math.Sqrt(2), ((Curve)c.Results[1]).GetLength(), 3);
            Assert.Equal(50 - 3.175 * System.Math.Sqrt(2), ((Curve)c.Results[2]).GetLength(), 3);

            // With item 1 selected, output 1 keeps its full 50 and output 2 is trimmed to 43.65.
            list.SelectItem(1);
            c.ComputeData();
            Assert.Equal(50, ((Curve)c.Results[1]).GetLength(), 6);
            Assert.Equal(50 - 6.35, ((Curve)c.Results[2]).GetLength(), 3);

            // Placed on a document that is not on the canvas, the list goes into that document.
            var document = new GH_Document();
            document.AddObject(c = new GH::NorraNix.Components.DogboneComponent(), false);
            Assert.Contains(ValueList(c, 2), document.Objects);
        }

        [Fact]
        public void DogboneSaysWhatItCannotUse()
        {
            var c = Place(new GH::NorraNix.Components.DogboneComponent());
            Set(c, 0, Line(0, 0, 50, 0));
            // The second line starts at (0, 10), so the two lines never meet, and output 3 carries
            // a single string.
            Set(c, 1, Line(0, 10, 0, 50));
            c.ComputeData();
            Assert.Equal("No intersection found.", c.Results[3]);

            ((GH_Param)c.Params.Input[2]).Sources.Clear();
            Set(c, 1, Line(0, 0, 0, 50));
            Set(c, 2, "Middle");
            c.ComputeData();
            // This message comes as a list, and output 1 stays null.
            Assert.Equal("Invalid value for the dogbone position", Assert.Single((List<object>)c.Results[3]));
            Assert.Null(c.Results[1]);
        }

        [Fact]
        public void FindInternalCornersUsesItsWiredValueList()
        {
            var c = Place(new GH::NorraNix.Components.FindInternalCornersComponent());
            var list = ValueList(c, 1);
            // The list starts at Inside. The rectangle's four loose lines join, output 0 is true,
            // and output 1 holds four corners.
            Assert.Equal("Inside", list.SelectedItem.Name);
            Set(c, 0, new List<Curve> { Line(0, 0, 100, 0), Line(100, 0, 100, 60), Line(100, 60, 0, 60), Line(0, 60, 0, 0) });
            c.ComputeData();
            Assert.Equal(true, c.Results[0]);
            Assert.Equal(4, ((List<object>)c.Results[1]).Count);

            // Item 1 finds nothing on a convex rectangle, so output 0 is false and output 1 is
            // null.
            list.SelectItem(1);
            c.ComputeData();
            Assert.Equal(false, c.Results[0]);
            Assert.Null(c.Results[1]);

            var document = new GH_Document();
            // As with the dogbone, a document that is not on the canvas receives the wired list.
            document.AddObject(c = new GH::NorraNix.Components.FindInternalCornersComponent(), false);
            Assert.Contains(ValueList(c, 1), document.Objects);
        }
    }
}
