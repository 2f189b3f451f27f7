// Stand-in for Grasshopper (Rhino's visual programming host): documents, components and their
// parameters, value lists, data trees and goo, and the solve that hands SolveInstance its data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; } = new GH_Canvas();
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public Kernel.GH_Document Document { get; set; } = new Kernel.GH_Document();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort
    }

    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual Bitmap Icon => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorContact => "";
        public virtual string AuthorName => "";
        public virtual string Description => "";
        public virtual string Name => "";
        public virtual string Version => "";
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
    }

    internal class GH_Attributes : IGH_Attributes
    {
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; } = new RectangleF(0, 0, 100, 20);
    }

    public interface IGH_DocumentObject
    {
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        bool Optional { get; set; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
    }

    /// <summary>A component's parameter: its sources, and data the host puts on it.</summary>
    internal class GH_Param : IGH_Param
    {
        internal string Name;
        internal GH_ParamAccess Access;
        internal object Default;
        internal readonly List<IGH_Param> Sources = new List<IGH_Param>();
        /// <summary>Data set on the parameter: an item, a list, or a GH_Structure.</summary>
        internal object Data;

        public bool Optional { get; set; }
        public int SourceCount => Sources.Count;
        public void AddSource(IGH_Param source) => Sources.Add(source);

        internal object Value => Sources.OfType<GH_ValueList>().Select(v => v.SelectedValue).FirstOrDefault() ?? Data;
    }

    public class GH_Document
    {
        internal readonly List<IGH_DocumentObject> Objects = new List<IGH_DocumentObject>();

        public bool AddObject(IGH_DocumentObject docObject, bool update)
        {
            if (docObject == null) return false;
            Objects.Add(docObject);
            if (docObject is GH_Component c)
            {
                if (c.Attributes == null) c.CreateAttributes();
                c.AddedToDocument(this);
            }
            else if (docObject is GH_ValueList v && v.Attributes == null) v.CreateAttributes();
            return true;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        internal List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : IGH_DocumentObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        internal string Name { get; }
        public string NickName { get; set; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public virtual IGH_Attributes Attributes { get; set; }
        protected virtual Bitmap Icon => null;
        public abstract Guid ComponentGuid { get; }

        internal void CreateAttributes() => Attributes = new GH_Attributes();

        public virtual void AddedToDocument(GH_Document document) { }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>What the last solve set on each output.</summary>
        internal object[] Results = new object[0];

        /// <summary>The message of an exception that ended the last solve, as Grasshopper shows it.</summary>
        internal string RuntimeError;

        /// <summary>Solves the component once, as Grasshopper does.</summary>
        internal void ComputeData()
        {
            var access = new GH_DataAccess(this);
            RuntimeError = null;
            try
            {
                // SolveInstance runs once here whatever the parameters' access, whereas
                // Grasshopper runs it once per iteration over the matched input data.
                SolveInstance(access);
            }
            catch (Exception ex)
            {
                RuntimeError = $"Solution exception: {ex.Message}";
            }
            Results = access.Outputs;
        }

        public class GH_InputParamManager
        {
            readonly List<IGH_Param> list;
            internal GH_InputParamManager(List<IGH_Param> list) { this.list = list; }
            public IGH_Param this[int index] => list[index];

            int Add(string name, GH_ParamAccess access, object @default = null)
            {
                list.Add(new GH_Param { Name = name, Access = access, Default = @default });
                return list.Count - 1;
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(name, access, @default);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
        }

        public class GH_OutputParamManager
        {
            readonly List<IGH_Param> list;
            internal GH_OutputParamManager(List<IGH_Param> list) { this.list = list; }

            int Add(string name, GH_ParamAccess access)
            {
                list.Add(new GH_Param { Name = name, Access = access });
                return list.Count - 1;
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, access);
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }

    /// <summary>Hands a component the data on its inputs and keeps what it sets on its outputs.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component component;
        internal readonly object[] Outputs;

        internal GH_DataAccess(GH_Component component)
        {
            this.component = component;
            Outputs = new object[component.Params.Output.Count];
        }

        object Input(int index) => ((GH_Param)component.Params.Input[index]).Value;

        static bool TryConvert<T>(object value, out T result)
        {
            if (value is IGH_Goo goo) value = goo.ScriptValue;
            if (value is T t) { result = t; return true; }
            try
            {
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                {
                    result = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch { }
            result = default;
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var p = (GH_Param)component.Params.Input[index];
            var value = p.Value;
            // Only the first item of a list reaches an item input in this stub; Grasshopper would
            // instead solve once for each item.
            if (value is IEnumerable e && !(value is string)) value = e.Cast<object>().FirstOrDefault();
            if (value == null) value = p.Default;
            if (value == null || !TryConvert(value, out T result)) return false;
            destination = result;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var value = Input(index);
            if (!(value is IEnumerable e) || value is string) return false;
            foreach (var item in e)
            {
                if (TryConvert(item, out T t)) list.Add(t);
            }
            return list.Count > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = Input(index) as GH_Structure<T>;
            return tree != null;
        }

        /// <summary>
        /// Outputs are kept as the raw objects the component passes; Grasshopper converts them to
        /// goo on the output parameter.
        /// </summary>
        public bool SetData(int paramIndex, object data) { Outputs[paramIndex] = data; return true; }
        public bool SetDataList(int paramIndex, IEnumerable data) { Outputs[paramIndex] = data?.Cast<object>().ToList(); return true; }
        public bool SetDataTree(int paramIndex, IGH_Structure tree) { Outputs[paramIndex] = tree; return true; }
    }

    public static class GH_Convert
    {
        public static GeometryBase ToGeometryBase(object data) => data is IGH_Goo g ? g.ScriptValue as GeometryBase : data as GeometryBase;
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        internal readonly int[] Indices;
        internal GH_Path(params int[] indices) { Indices = indices; }
        public GH_Path AppendElement(int element) => new GH_Path(Indices.Concat(new[] { element }).ToArray());
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        internal bool SameAs(GH_Path other) => Indices.SequenceEqual(other.Indices);
    }

    public interface IGH_Structure
    {
        IEnumerable<(GH_Path path, IEnumerable<IGH_Goo> items)> Describe();
    }

    public interface IGH_StructureEnumerator : IEnumerable<IGH_Goo>
    {
    }

    internal class GH_StructureEnumerator : IGH_StructureEnumerator
    {
        readonly IEnumerable<IGH_Goo> items;
        internal GH_StructureEnumerator(IEnumerable<IGH_Goo> items) { this.items = items; }
        public IEnumerator<IGH_Goo> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        public GH_Structure() { }

        public IList<GH_Path> Paths { get; } = new List<GH_Path>();
        public IList<List<T>> Branches { get; } = new List<List<T>>();
        public int PathCount => Paths.Count;

        public void Append(T data, GH_Path path) => Branch(path).Add(data);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => Branch(path).AddRange(data);

        List<T> Branch(GH_Path path)
        {
            for (int i = 0; i < Paths.Count; i++)
            {
                if (Paths[i].SameAs(path)) return Branches[i];
            }
            Paths.Add(path);
            Branches.Add(new List<T>());
            return Branches[Branches.Count - 1];
        }

        internal void Append(T data, params int[] path) => Append(data, new GH_Path(path));

        public IGH_StructureEnumerator AllData(bool skipNulls) =>
            new GH_StructureEnumerator(Branches.SelectMany(b => b).Where(x => !skipNulls || x != null).Cast<IGH_Goo>().ToList());

        public IEnumerable<(GH_Path path, IEnumerable<IGH_Goo> items)> Describe() =>
            Paths.Select((p, i) => (p, Branches[i].Cast<IGH_Goo>()));
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        internal string Name { get; }
        internal string Expression { get; }

        /// <summary>A quoted expression gives its text, any other its plain value.</summary>
        internal string Value => Expression.Length >= 2 && Expression.StartsWith("\"") && Expression.EndsWith("\"")
            ? Expression.Substring(1, Expression.Length - 2) : Expression;
    }

    public class GH_ValueList : IGH_Param
    {
        int selected = -1;

        public GH_ValueList() { }

        public IGH_Attributes Attributes { get; set; }
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public bool Optional { get; set; }
        public int SourceCount => 0;
        public void AddSource(IGH_Param source) { }

        public void CreateAttributes() => Attributes = new GH_Attributes();
        public void SelectItem(int index) => selected = index;

        internal GH_ValueListItem SelectedItem => selected >= 0 && selected < ListItems.Count ? ListItems[selected] : null;
        internal string SelectedValue => SelectedItem?.Value;
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptValue { get; }
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    public class GH_String : IGH_Goo
    {
        public GH_String(string text) { Value = text; }
        public string Value { get; set; }
        public object ScriptValue => Value;
        public override string ToString() => Value;
    }

    public class GH_Number : IGH_Goo
    {
        internal GH_Number(double value) { Value = value; }
        public double Value { get; set; }
        public object ScriptValue => Value;
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class GH_Brep : IGH_GeometricGoo
    {
        public GH_Brep(Brep brep) { Value = brep; }
        internal Brep Value { get; }
        public object ScriptValue => Value;
    }

    public class GH_Curve : IGH_GeometricGoo
    {
        public GH_Curve(Curve curve) { Value = curve; }
        internal Curve Value { get; }
        public object ScriptValue => Value;
    }

    public class GH_Point : IGH_GeometricGoo
    {
        /// <summary>
        /// This stub wraps the point in a PointGeometry, so ScriptValue gives a GeometryBase;
        /// Grasshopper's GH_Point holds a Point3d.
        /// </summary>
        public GH_Point(Point3d point) { Value = new Rhino.DocObjects.PointGeometry(point); }
        internal GeometryBase Value { get; }
        public object ScriptValue => Value;
    }
}
