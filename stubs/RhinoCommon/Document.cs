// Stand-in for RhinoCommon's document and application (Rhino, Rhino.DocObjects,
// Rhino.DocObjects.Tables): a document with layers, objects, groups and views that behave like
// Rhino's tables, and the command line, which writes to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version => new Version(8, 0);

        public static void WriteLine(string message) => Runtime.HostUtils.Output.WriteLine(message);

        /// <summary>Runs a loaded command by its English name.</summary>
        public static Commands.Result ExecuteCommand(RhinoDoc document, string commandName)
        {
            var command = Runtime.HostUtils.Commands.FirstOrDefault(c => string.Equals(c.EnglishName, commandName, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                WriteLine($"Unknown command: {commandName}");
                return Commands.Result.UnknownCommand;
            }
            try
            {
                return command.Run(document);
            }
            catch (Exception ex)
            {
                // As in Rhino, an exception in a command ends that command, not the host.
                WriteLine($"Command {command.EnglishName} failed: {ex.GetType().Name}: {ex.Message}");
                return Commands.Result.Failure;
            }
        }

        /// <summary>Scripts of Rhino's own commands run nothing here.</summary>
        public static bool RunScript(string script, bool echo) => false;
        public static bool RunScript(uint documentSerialNumber, string script, bool echo) => false;
    }

    public sealed class RhinoDoc : IDisposable
    {
        static uint serials;

        internal RhinoDoc()
        {
            RuntimeSerialNumber = ++serials;
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
            Groups = new GroupTable();
            Views = new ViewTable();
            // A new document has one layer, the current one, as in Rhino.
            Layers.Add("Default", Color.Black);
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc();

        public uint RuntimeSerialNumber { get; }
        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public void Dispose() { }
    }

    public class PersistentSettings
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public void SetInteger(string key, int value) => values[key] = value;
        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => values[key] = value;
        public T GetEnumValue<T>(string key, T defaultValue) where T : struct, IConvertible => Get(key, defaultValue);
        public void SetEnumValue<T>(string key, T enumValue) where T : struct, IConvertible => values[key] = enumValue;
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        PolysrfFilter = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public sealed class Layer
    {
        internal Layer() { }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public bool IsDeleted { get; internal set; }
        public bool IsVisible { get; set; } = true;
        public int Index { get; internal set; }
        public string Name { get; set; }
        internal Color Color { get; set; }
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; set; }
        internal GeometryBase Geometry { get; set; }
        internal bool IsDeleted { get; set; }
        internal bool IsSelected { get; set; }

        internal ObjectType ObjectType => Geometry switch
        {
            Curve _ => ObjectType.Curve,
            Brep _ => ObjectType.Brep,
            PointGeometry _ => ObjectType.Point,
            _ => ObjectType.None
        };

        public int Select(bool on)
        {
            IsSelected = on;
            return 1;
        }
    }

    /// <summary>A point added to the document.</summary>
    internal class PointGeometry : GeometryBase
    {
        internal Point3d Location;
        internal PointGeometry(Point3d location) { Location = location; }
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform.Apply(Location); return true; }
        internal override BoundingBox Box() => new BoundingBox(Location, Location);
    }

    /// <summary>A reference to an object, or to a part of it (a brep edge or a curve segment).</summary>
    public class ObjRef : IDisposable
    {
        readonly RhinoObject rhinoObject;
        readonly GeometryBase part;
        public ObjRef(RhinoObject rhinoObject) { this.rhinoObject = rhinoObject; }
        internal ObjRef(RhinoObject rhinoObject, GeometryBase part, ComponentIndex index) : this(rhinoObject)
        {
            this.part = part;
            GeometryComponentIndex = index;
        }
        public Guid ObjectId => rhinoObject.Id;
        public ComponentIndex GeometryComponentIndex { get; }
        public RhinoObject Object() => rhinoObject;
        public GeometryBase Geometry() => part ?? rhinoObject.Geometry;
        public Curve Curve() => Geometry() as Curve;
        public Brep Brep() => rhinoObject.Geometry as Brep;
        public void Dispose() { }
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool DeletedObjects { get; set; }
        public bool HiddenObjects { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludeLights { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        internal readonly List<Layer> All = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public int CurrentLayerIndex { get; private set; }
        public Layer CurrentLayer => All.Count == 0 ? null : All[CurrentLayerIndex];

        public Layer this[int index] => index >= 0 && index < All.Count ? All[index] : null;

        /// <summary>The new layer's index, or -1 when a top-level layer of that name exists.</summary>
        public int Add(string layerName, Color layerColor)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            if (All.Any(l => !l.IsDeleted && l.ParentLayerId == Guid.Empty && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase))) return -1;
            var layer = new Layer { Name = layerName, Color = layerColor, Index = All.Count };
            All.Add(layer);
            return layer.Index;
        }

        public int Find(Guid layerId, bool ignoreDeletedLayers, int notFoundReturnValue)
        {
            var l = All.FirstOrDefault(x => x.Id == layerId && !(ignoreDeletedLayers && x.IsDeleted));
            return l == null ? notFoundReturnValue : l.Index;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= All.Count || All[layerIndex].IsDeleted) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        /// <summary>Deletes a layer with its objects; the current layer and a layer with children stay.</summary>
        public bool Purge(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted || layerIndex == CurrentLayerIndex) return false;
            if (All.Any(l => !l.IsDeleted && l.ParentLayerId == layer.Id)) return false;
            foreach (var o in doc.Objects.Live.Where(o => o.Attributes.LayerIndex == layerIndex).ToList()) doc.Objects.Delete(o, true);
            layer.IsDeleted = true;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => All.Where(l => !l.IsDeleted).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> all = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>The objects in the document, in the order they are listed and picked by index.</summary>
        internal IEnumerable<RhinoObject> Live => all.Where(o => !o.IsDeleted);

        Guid AddObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var copy = geometry switch
            {
                Curve c => (GeometryBase)c.DuplicateCurve(),
                Brep b => b.DuplicateBrep(),
                _ => geometry
            };
            var attrs = new ObjectAttributes { LayerIndex = attributes?.LayerIndex ?? doc.Layers.CurrentLayerIndex };
            var o = new RhinoObject(copy, attrs);
            all.Add(o);
            return o.Id;
        }

        public Guid Add(GeometryBase geometry) => AddObject(geometry, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddObject(brep, attributes);
        public Guid AddCurve(Curve curve) => AddObject(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddObject(curve, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => AddObject(new PointGeometry(point), attributes);

        public RhinoObject Find(Guid objectId) => Live.FirstOrDefault(o => o.Id == objectId);

        public bool Delete(Guid objectId, bool quiet) => Delete(Find(objectId), quiet);
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.IsDeleted) return false;
            obj.IsDeleted = true;
            return true;
        }

        public bool Replace(Guid objectId, Curve curve)
        {
            var o = Find(objectId);
            if (o == null || curve == null) return false;
            o.Geometry = curve.DuplicateCurve();
            return true;
        }

        public int UnselectAll()
        {
            var n = 0;
            foreach (var o in Live.Where(o => o.IsSelected)) { o.IsSelected = false; n++; }
            return n;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            all.Where(o => (settings.DeletedObjects || !o.IsDeleted)
                && (o.ObjectType & settings.ObjectTypeFilter) != 0
                && (settings.LayerIndexFilter < 0 || o.Attributes.LayerIndex == settings.LayerIndexFilter)
                && (settings.HiddenObjects || doc.Layers[o.Attributes.LayerIndex]?.IsVisible != false))
               .ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => Live.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class GroupTable
    {
        readonly Dictionary<string, List<Guid>> groups = new Dictionary<string, List<Guid>>();

        /// <summary>Enumerates the ids once, as Rhino does.</summary>
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            groups[groupName ?? Guid.NewGuid().ToString()] = objectIds.ToList();
            return groups.Count - 1;
        }
    }

    public sealed class ViewTable
    {
        /// <summary>Nothing is drawn here.</summary>
        public void Redraw() { }
    }
}
