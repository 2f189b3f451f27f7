// Host example: loads the NorraNix Grasshopper assembly as Grasshopper does, places its four
// components on a document, feeds them a scene's curves and the arguments, solves them and prints
// every output.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using NorraNix.Components;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace NorraNix.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var debug = args.Contains("--debug");
            // The debug flag is taken out before the positional arguments are counted, so it may
            // stand anywhere on the command line; it later goes to each simulate component's
            // fourth input as a bool.
            var rest = args.Where(a => a != "--debug").ToArray();
            // Scene and thickness are required, and the thickness is read with the invariant
            // culture: "2.5" parses, while "2,5" fails and gives the usage text with exit code 2.
            if (rest.Length < 2 || !double.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var thickness))
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/GrasshopperHost -- SCENE THICKNESS [POSITION] [SIDE] [DIAMETER] [--debug]");
                return 2;
            }
            var position = rest.Length > 2 ? rest[2] : null;
            var side = rest.Length > 3 ? rest[3] : null;
            // Unlike the thickness, the diameter goes through double.Parse, so text that does not
            // parse throws instead of printing the usage.
            double? diameter = rest.Length > 4 ? double.Parse(rest[4], CultureInfo.InvariantCulture) : (double?)null;

            var doc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = doc;
            var scene = Scene.Load(doc, rest[0]);

            // Loading the assembly, as Grasshopper does.
            Console.WriteLine($"PriorityLoad: {new NorraNix.Loader().PriorityLoad()}");
            var info = new NorraNix.NorraNixPlugin();
            Console.WriteLine($"{info.Name} {info.Version} by {info.AuthorName} ({info.AuthorContact}), {info.Id}: {info.Description}");

            var simulate = new CncSimulateComponent();
            var extended = new CncSimulateExtendedComponent();
            var dogbone = new DogboneComponent();
            var corners = new FindInternalCornersComponent();
            var ghDoc = Instances.ActiveCanvas.Document;
            // Components go into the document before any input is set, because AddObject is what
            // calls each component's AddedToDocument. Select further down takes the first value
            // list among an input's sources, and First throws when none is wired.
            foreach (var c in new GH_Component[] { simulate, extended, dogbone, corners }) ghDoc.AddObject(c, false);

            // Every curve and its layer name go into branch {0} in the same order, so item n of
            // the layer tree names the layer of item n of the geometry tree; the thickness tree
            // holds a single number.
            var geometry = new GH_Structure<IGH_GeometricGoo>();
            var layers = new GH_Structure<GH_String>();
            var thicknesses = new GH_Structure<GH_Number>();
            foreach (var (layer, curve) in scene)
            {
                geometry.Append(new GH_Curve(curve), 0);
                layers.Append(new GH_String(layer), 0);
            }
            thicknesses.Append(new GH_Number(thickness), 0);
            foreach (var c in new GH_Component[] { simulate, extended })
            {
                SetInput(c, 0, geometry);
                SetInput(c, 1, layers);
                SetInput(c, 2, thicknesses);
                SetInput(c, 3, debug);
            }

            var curves = scene.Select(s => s.Curve).ToList();
            // The dogbone takes the first two scene curves. With fewer curves, ElementAtOrDefault
            // sets null, and GetData then reports no data unless the input has a default.
            SetInput(dogbone, 0, curves.ElementAtOrDefault(0));
            SetInput(dogbone, 1, curves.ElementAtOrDefault(1));
            Select(dogbone, 2, position);
            // Without a diameter argument the input holds no data, so the component's registered
            // default, if it has one, is used.
            if (diameter.HasValue) SetInput(dogbone, 3, diameter.Value);
            SetInput(corners, 0, curves);
            // A null side leaves the value list's current selection as it is.
            Select(corners, 1, side);

            // Each component solves once, in this order. An exception inside a solve is kept in
            // RuntimeError and printed, so the remaining components still run.
            foreach (var c in new GH_Component[] { simulate, extended, dogbone, corners })
            {
                c.ComputeData();
                Print(c);
            }
            return 0;
        }

        /// <summary>
        /// Replaces any data already on the input rather than adding to it.
        /// </summary>
        static void SetInput(GH_Component component, int index, object data) => ((GH_Param)component.Params.Input[index]).Data = data;

        /// <summary>Selects an item by name in the value list wired into an input.</summary>
        static void Select(GH_Component component, int index, string name)
        {
            var list = ((GH_Param)component.Params.Input[index]).Sources.OfType<GH_ValueList>().First();
            if (name != null)
            {
                var i = list.ListItems.FindIndex(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                // When no item matches, the earlier selection stays and only a notice is printed.
                if (i < 0) Console.WriteLine($"{name} is not in the value list; its value is used as it is");
                else list.SelectItem(i);
            }
            Console.WriteLine($"{component.Name}: value list wired in, {list.SelectedItem?.Name} selected");
        }

        static void Print(GH_Component component)
        {
            Console.WriteLine($"{component.Name}:");
            if (component.RuntimeError != null) Console.WriteLine($"  {component.RuntimeError}");
            for (int i = 0; i < component.Results.Length; i++)
            {
                Console.WriteLine($"  {((GH_Param)component.Params.Output[i]).Name}:");
                // Structures are matched before plain enumerables, and strings are excluded from
                // the enumerable case so they print whole rather than one character per line.
                switch (component.Results[i])
                {
                    case null:
                        Console.WriteLine("    (no data)");
                        break;
                    case IGH_Structure tree:
                        foreach (var (path, items) in tree.Describe())
                            foreach (var item in items) Console.WriteLine($"    {path} {Scene.Describe(item?.ScriptValue)}");
                        break;
                    case IEnumerable list when !(list is string):
                        foreach (var item in list) Console.WriteLine($"    {Scene.Describe(item)}");
                        break;
                    default:
                        Console.WriteLine($"    {Scene.Describe(component.Results[i])}");
                        break;
                }
            }
        }
    }
}
