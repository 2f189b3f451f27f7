// Stand-in for RhinoCommon's commands, command-line prompts and plug-ins (Rhino.Commands,
// Rhino.Input, Rhino.Input.Custom, Rhino.PlugIns), and for the part of Rhino that loads a plug-in
// and answers prompts. Prompts print to the host's output and read one answer line from its input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        public PersistentSettings Settings { get; } = new PersistentSettings();
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Every run is interactive in this stub, whereas Rhino passes Scripted when a command runs
        /// from a script or macro.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1
    }

    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Runtime
{
    /// <summary>The host's side: its input and output, the loaded commands and plug-in loading.</summary>
    internal static class HostUtils
    {
        internal static TextReader Input { get; set; } = Console.In;
        internal static TextWriter Output { get; set; } = Console.Out;
        internal static readonly List<Commands.Command> Commands = new List<Commands.Command>();

        /// <summary>
        /// Loads a plug-in as Rhino does: creates its PlugIn subclass and one instance of each
        /// Command subclass in its assembly, then calls its load and says what it returned.
        /// </summary>
        internal static LoadReturnCode LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugInType = types.First(t => typeof(PlugIn).IsAssignableFrom(t));
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            foreach (var t in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
            {
                Commands.RemoveAll(c => c.GetType() == t);
                Commands.Add((Commands.Command)Activator.CreateInstance(t));
            }
            string message = null;
            var code = plugIn.Load(ref message);
            RhinoApp.WriteLine($"Loaded plug-in {assembly.GetName().Name}: {code}" + (string.IsNullOrEmpty(message) ? "" : $" ({message})"));
            return code;
        }

        /// <summary>Prints the prompt and reads one answer line; null at the end of input.</summary>
        internal static string Ask(string prompt)
        {
            Output.WriteLine(prompt);
            var line = Input.ReadLine();
            if (line != null) Output.WriteLine("> " + line);
            return line?.Trim();
        }
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Object = 10
    }

    public static class RhinoGet
    {
        /// <summary>An empty answer takes the default; the end of input cancels.</summary>
        public static Commands.Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            while (true)
            {
                var line = Runtime.HostUtils.Ask($"{prompt} <{outputNumber.ToString(CultureInfo.InvariantCulture)}>");
                if (line == null) return Commands.Result.Cancel;
                if (line.Length == 0) return Commands.Result.Success;
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    RhinoApp.WriteLine("Number expected.");
                    continue;
                }
                if (value < lowerLimit || value > upperLimit)
                {
                    RhinoApp.WriteLine($"Number must be between {lowerLimit.ToString(CultureInfo.InvariantCulture)} and {upperLimit.ToString(CultureInfo.InvariantCulture)}.");
                    continue;
                }
                outputNumber = value;
                return Commands.Result.Success;
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, int currentListOptionIndex)
        {
            Index = index;
            CurrentListOptionIndex = currentListOptionIndex;
        }

        public int Index { get; }
        public int CurrentListOptionIndex { get; }
    }

    public class OptionDouble : IDisposable
    {
        internal readonly double Min, Max;

        public OptionDouble(double initialValue, double min, double max)
        {
            CurrentValue = initialValue;
            Min = min;
            Max = max;
        }

        public double CurrentValue { get; set; }
        public void Dispose() { }
    }

    public class GetObject : IDisposable
    {
        class Opt
        {
            public string Name;
            public string[] Values;
            public int Current;
            public OptionDouble Number;
        }

        string prompt = "";
        readonly List<Opt> options = new List<Opt>();
        List<ObjRef> picked = new List<ObjRef>();
        CommandLineOption lastOption;
        GetResult lastResult = GetResult.NoResult;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// This stub stores these two flags but never reads them, while Rhino uses them to clear
        /// the selection before picking and to pick whole groups.
        /// </summary>
        public bool DeselectAllBeforePostSelect { get; set; }
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; }
        /// <summary>
        /// This is always false in this stub, since nothing can be preselected here; in Rhino it is
        /// true when the user selected the objects before the command started.
        /// </summary>
        public bool ObjectsWerePreselected => false;
        public int ObjectCount => picked.Count;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void ClearCommandOptions() => options.Clear();
        /// <summary>
        /// These three methods change nothing in this stub. In Rhino they control whether the
        /// selection is cleared on entry, whether preselected objects are accepted and whether
        /// picked objects are unselected on exit.
        /// </summary>
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public void EnableUnselectObjectsOnExit(bool enable) { }

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            options.Add(new Opt { Name = englishOptionName, Values = listValues.ToArray(), Current = listCurrentIndex });
            return options.Count;
        }

        public int AddOptionEnumList<T>(string englishOptionName, T defaultValue, T[] include) where T : struct, IConvertible
        {
            options.Add(new Opt { Name = englishOptionName, Values = include.Select(v => v.ToString()).ToArray(), Current = Array.IndexOf(include, defaultValue) });
            return options.Count;
        }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            options.Add(new Opt { Name = englishName, Number = numberValue });
            return options.Count;
        }

        public CommandLineOption Option() => lastOption;

        public Commands.Result CommandResult() =>
            lastResult == GetResult.Object || lastResult == GetResult.Option ? Commands.Result.Success : Commands.Result.Cancel;

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Reads object indices as the document lists them ("0" or "3 4"), or an option as
        /// Name=Value; a maximumNumber of zero means no upper limit. With SubObjectSelect, "3.1"
        /// picks segment 1 of curve 3 or edge 1 of brep 3.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            while (true)
            {
                var text = prompt + (options.Count == 0 ? "" : " ( " + string.Join(" ", options.Select(Describe)) + " )");
                var line = Runtime.HostUtils.Ask(text);
                if (line == null || line.Length == 0) return lastResult = GetResult.Cancel;
                if (line.Contains("="))
                {
                    if (TrySetOption(line)) return lastResult = GetResult.Option;
                    continue;
                }
                var live = doc?.Objects.Live.ToList() ?? new List<RhinoObject>();
                var refs = new List<ObjRef>();
                bool ok = true;
                foreach (var part in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var objRef = Pick(part, live);
                    if (objRef == null || (PickedType(objRef) & GeometryFilter) == 0)
                    {
                        RhinoApp.WriteLine($"{part} is not an object that can be picked here.");
                        ok = false;
                        break;
                    }
                    refs.Add(objRef);
                }
                if (!ok) continue;
                if (refs.Count < minimumNumber || (maximumNumber > 0 && refs.Count > maximumNumber))
                {
                    RhinoApp.WriteLine(maximumNumber == minimumNumber
                        ? $"Select {minimumNumber} object(s)."
                        : $"Select at least {minimumNumber} object(s)" + (maximumNumber > 0 ? $" and at most {maximumNumber}." : "."));
                    continue;
                }
                picked = refs;
                return lastResult = GetResult.Object;
            }
        }

        /// <summary>"3" is object 3; "3.1", with SubObjectSelect, its segment or edge 1; else null.</summary>
        ObjRef Pick(string text, List<RhinoObject> live)
        {
            var parts = text.Split('.');
            if (parts.Length > (SubObjectSelect ? 2 : 1) || !int.TryParse(parts[0], out var i) || i < 0 || i >= live.Count) return null;
            if (parts.Length == 1) return new ObjRef(live[i]);
            if (!int.TryParse(parts[1], out var j) || j < 0) return null;
            var pieces = live[i].Geometry is Brep b ? b.Edges.Cast<Curve>().ToArray() : (live[i].Geometry as Curve)?.DuplicateSegments();
            if (pieces == null || j >= pieces.Length) return null;
            var type = live[i].Geometry is Brep ? ComponentIndexType.BrepEdge : ComponentIndexType.PolycurveSegment;
            return new ObjRef(live[i], pieces[j], new ComponentIndex(type));
        }

        static ObjectType PickedType(ObjRef objRef) =>
            objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.InvalidType ? objRef.Object().ObjectType : ObjectType.Curve;

        string Describe(Opt o) =>
            o.Number != null ? $"{o.Name}={o.Number.CurrentValue.ToString(CultureInfo.InvariantCulture)}"
            : $"{o.Name}={(o.Current >= 0 && o.Current < o.Values.Length ? o.Values[o.Current] : "")}";

        bool TrySetOption(string line)
        {
            var parts = line.Split(new[] { '=' }, 2);
            var index = options.FindIndex(o => string.Equals(o.Name, parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                RhinoApp.WriteLine($"Unknown option: {parts[0].Trim()}");
                return false;
            }
            var opt = options[index];
            var value = parts[1].Trim();
            if (opt.Number != null)
            {
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || d < opt.Number.Min || d > opt.Number.Max)
                {
                    RhinoApp.WriteLine($"{opt.Name} must be a number between {opt.Number.Min.ToString(CultureInfo.InvariantCulture)} and {opt.Number.Max.ToString(CultureInfo.InvariantCulture)}.");
                    return false;
                }
                opt.Number.CurrentValue = d;
                lastOption = new CommandLineOption(index + 1, -1);
                return true;
            }
            var vi = Array.FindIndex(opt.Values, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
            if (vi < 0)
            {
                RhinoApp.WriteLine($"{opt.Name} must be one of {string.Join(", ", opt.Values)}.");
                return false;
            }
            opt.Current = vi;
            lastOption = new CommandLineOption(index + 1, vi);
            return true;
        }

        public ObjRef Object(int index) => picked[index];
        public ObjRef[] Objects() => picked.ToArray();
        public void Dispose() { }
    }
}
