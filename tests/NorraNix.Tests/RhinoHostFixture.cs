using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

// The hosts' input, output, loaded commands and active document are shared, as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraNix.Tests
{
    /// <summary>Runs the Rhino plug-in's commands on the stand-in Rhino, as the RhinoHost example does.</summary>
    internal static class RhinoHost
    {
        static readonly Lazy<string> loadOutput = new Lazy<string>(() => Capture(() => HostUtils.LoadPlugIn(typeof(NorraNix.NorraNixPlugin).Assembly)));

        public static string LoadOutput => loadOutput.Value;

        public static string Capture(Action action)
        {
            var output = new StringWriter();
            var before = HostUtils.Output;
            HostUtils.Output = output;
            try { action(); }
            finally { HostUtils.Output = before; }
            return output.ToString();
        }

        /// <summary>A new active document holding the curves, each on its layer.</summary>
        public static RhinoDoc Document(params (string layer, Curve curve)[] curves)
        {
            _ = LoadOutput;
            var doc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = doc;
            foreach (var (layer, curve) in curves)
            {
                var index = doc.Layers.FirstOrDefault(l => l.Name == layer)?.Index ?? doc.Layers.Add(layer, System.Drawing.Color.Black);
                doc.Objects.AddCurve(curve, new ObjectAttributes { LayerIndex = index });
            }
            return doc;
        }

        /// <summary>Runs a command with the answers given to its prompts; returns its result and what it printed.</summary>
        public static (Rhino.Commands.Result result, string output) Run(RhinoDoc doc, string command, params string[] answers)
        {
            HostUtils.Input = new StringReader(string.Concat(answers.Select(a => a + "\n")));
            Rhino.Commands.Result result = default;
            var output = Capture(() => result = RhinoApp.ExecuteCommand(doc, command));
            return (result, output);
        }
    }
}
