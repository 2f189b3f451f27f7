// Shared by the host examples: reads a scene file into a stand-in Rhino document and describes
// what a document holds.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorraNix.Examples
{
    /// <summary>
    /// A scene file holds one item a line; '#' starts a comment. "layer NAME" makes a layer with no
    /// curves; "NAME: line|polyline|arc|circle POINTS" puts a curve on layer NAME, making the layer the
    /// first time it is named. Points are x,y or x,y,z; an arc is start, a point on it, end; a circle
    /// is centre and radius.
    /// </summary>
    public static class Scene
    {
        public static List<(string Layer, Curve Curve)> Load(RhinoDoc doc, string path)
        {
            var curves = new List<(string, Curve)>();
            int lineNumber = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                lineNumber++;
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("layer ", StringComparison.OrdinalIgnoreCase))
                {
                    LayerIndex(doc, line.Substring(6).Trim());
                    continue;
                }
                var colon = line.IndexOf(':');
                if (colon < 0) throw new FormatException($"{path}:{lineNumber}: expected 'LAYER: SHAPE POINTS'");
                var layer = line.Substring(0, colon).Trim();
                var curve = ReadCurve(line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), $"{path}:{lineNumber}");
                doc.Objects.AddCurve(curve, new ObjectAttributes { LayerIndex = LayerIndex(doc, layer) });
                curves.Add((layer, curve));
            }
            return curves;
        }

        static int LayerIndex(RhinoDoc doc, string name)
        {
            var existing = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            return existing?.Index ?? doc.Layers.Add(name, Color.Black);
        }

        static Curve ReadCurve(string[] parts, string where)
        {
            Point3d Pt(string s)
            {
                var v = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
            }
            switch (parts[0].ToLowerInvariant())
            {
                case "line": return new LineCurve(Pt(parts[1]), Pt(parts[2]));
                case "polyline": return new PolylineCurve(parts.Skip(1).Select(Pt));
                case "arc": return new ArcCurve(new Arc(Pt(parts[1]), Pt(parts[2]), Pt(parts[3])));
                case "circle": return new ArcCurve(new Circle(Pt(parts[1]), double.Parse(parts[2], CultureInfo.InvariantCulture)));
                default: throw new FormatException($"{where}: unknown shape '{parts[0]}'");
            }
        }

        static string F(double d) => Math.Round(d, 3).ToString(CultureInfo.InvariantCulture);
        static string F(Point3d p) => $"{F(p.X)},{F(p.Y)},{F(p.Z)}";

        /// <summary>One line about a piece of geometry.</summary>
        public static string Describe(object geometry)
        {
            switch (geometry)
            {
                case Curve c:
                    return $"{c.GetType().Name} {F(c.PointAtStart)} to {F(c.PointAtEnd)}, length {F(c.GetLength())}{(c.IsClosed ? ", closed" : "")}";
                case Brep b:
                    var box = b.GetBoundingBox(true);
                    return $"Brep of {b.Faces.Count} faces, {(b.IsSolid ? "solid" : "open")}, box {F(box.Min)} to {F(box.Max)}";
                case Point3d p:
                    return $"Point {F(p)}";
                case null:
                    return "(nothing)";
                default:
                    return geometry.ToString();
            }
        }

        /// <summary>Prints the layers and the objects with the indices that prompts take.</summary>
        public static void List(RhinoDoc doc, TextWriter output)
        {
            output.WriteLine("Layers:");
            foreach (var l in doc.Layers)
            {
                var parent = l.ParentLayerId == Guid.Empty ? "" : $" (in {doc.Layers[doc.Layers.Find(l.ParentLayerId, true, -1)]?.Name})";
                output.WriteLine($"  [{l.Index}] {l.Name}{parent}{(l.IsVisible ? "" : " (hidden)")}");
            }
            output.WriteLine("Objects:");
            int i = 0;
            foreach (var o in doc.Objects)
            {
                var geometry = new ObjRef(o).Geometry();
                output.WriteLine($"  {i++}: on {doc.Layers[o.Attributes.LayerIndex]?.Name}: {Describe(geometry)}");
            }
        }
    }
}
