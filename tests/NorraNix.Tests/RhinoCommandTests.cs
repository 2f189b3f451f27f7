/*
 * Runs the plug-in's Rhino commands end to end through RhinoHost. Each test builds a headless
 * document of curves on named layers, then feeds the command's prompts from a list of answers. It
 * checks the returned Result, the printed output and the curves left in the document. The load
 * test checks that a plug-in reported as expired and not valid still registers its commands, and
 * that they still run.
 */
using System.IO;
using System.Linq;
using NorraNix.Shared;
using Rhino.Geometry;
using Xunit;
using static NorraNix.Tests.Geo;
using Result = Rhino.Commands.Result;

namespace NorraNix.Tests
{
    /// <summary>The Rhino plug-in's load and commands, run through RhinoApp.ExecuteCommand.</summary>
    public class RhinoCommandTests
    {
        /// <summary>
        /// A 100 by 60 rectangle drawn as four separate lines, so the command has to join them;
        /// answering 0 1 2 leaves it open.
        /// </summary>
        static readonly (string, Curve)[] rectangle =
        {
            ("Profile Outside", Line(0, 0, 100, 0)), ("Profile Outside", Line(100, 0, 100, 60)),
            ("Profile Outside", Line(100, 60, 0, 60)), ("Profile Outside", Line(0, 60, 0, 0)),
        };

        [Fact]
        public void LoadSaysExpiredAndKeepsTheCommands()
        {
            Assert.Contains("NorraNix.Rhino is expired so will not function", RhinoHost.LoadOutput);
            Assert.True(Directory.Exists(NorraNixPluginInfo.CncSettings.LogDirectory));
            Assert.False(NorraNixPluginInfo.ValidPlugin);
            var doc = RhinoHost.Document(rectangle);
            Assert.Equal(Result.Success, RhinoHost.Run(doc, "FindInternalCorners", "0 1 2 3").result);
        }

        [Fact]
        public void FindInternalCornersPrintsTheCornersOnTheChosenSide()
        {
            var doc = RhinoHost.Document(rectangle);
            var (result, output) = RhinoHost.Run(doc, "FindInternalCorners", "CheckSide=Inside", "0 1 2 3");
            Assert.Equal(Result.Success, result);
            var line = output.Split('\n').Single(l => l.StartsWith("Found internal corners at "));
            Assert.Equal(4, line.Count(c => c == '('));
            // The corner at the origin is reported 0.001·√2 along each axis, which moves it 0.002
            // inward along its diagonal.
            Assert.Contains("(0.001414213562373095,0.001414213562373095,0)", line);

            Assert.Contains("Found no internal corners", RhinoHost.Run(doc, "FindInternalCorners", "CheckSide=Outside", "0 1 2 3").output);
            Assert.Contains("Joining curves doesn't result in a closed curve", RhinoHost.Run(doc, "FindInternalCorners", "0 1 2").output);
        }

        [Fact]
        public void DogboneBothReplacesBothLinesAndAddsTheRelief()
        {
            var doc = RhinoHost.Document(("Profile Outside", Line(0, 0, 50, 0)), ("Profile Outside", Line(0, 0, 0, 50)));
            var (result, _) = RhinoHost.Run(doc, "Dogbone", "Diameter=6.35", "Dogbone_Position=Both", "0 1");
            Assert.Equal(Result.Success, result);
            var all = doc.Objects.Select(o => new Rhino.DocObjects.ObjRef(o).Curve()).ToList();
            Assert.Equal(3, all.Count);
            // Diameter 6.35 gives a radius of 3.175. With Both, each line loses 3.175·√2 ≈ 4.490
            // at the shared corner, leaving about 45.510, and the third object is the relief arc.
            Assert.Equal(50 - 3.175 * System.Math.Sqrt(2), all[0].GetLength(), 3);
            Assert.Equal(50 - 3.175 * System.Math.Sqrt(2), all[1].GetLength(), 3);
            Assert.True(all[2].IsArc());

            // Two segments of one polyline: the polyline stays whole and the new curves go beside it.
            doc = RhinoHost.Document(("Profile Outside", Rectangle(100, 60)));
            // The answer picks two segments of the one polyline instead of two separate objects.
            Assert.Equal(Result.Success, RhinoHost.Run(doc, "Dogbone", "Diameter=6.35", "Dogbone_Position=Both", "0.0 0.1").result);
            all = doc.Objects.Select(o => new Rhino.DocObjects.ObjRef(o).Curve()).ToList();
            Assert.Equal(4, all.Count);
            // The polyline keeps its full perimeter of 2·100 + 2·60 = 320, and the relief arc is
            // added after it.
            Assert.Equal(320, all[0].GetLength(), 6);
            Assert.True(all[1].IsArc());
        }

        [Fact]
        public void DogboneFirstOrSecondChangesOnlyThatLine()
        {
            foreach (var (position, changed) in new[] { ("First", 0), ("Second", 1) })
            {
                var doc = RhinoHost.Document(("Profile Outside", Line(0, 0, 50, 0)), ("Profile Outside", Line(0, 0, 0, 50)));
                Assert.Equal(Result.Success, RhinoHost.Run(doc, "Dogbone", "Diameter=6.35", "Dogbone_Position=" + position, "0 1").result);
                var all = doc.Objects.Select(o => new Rhino.DocObjects.ObjRef(o).Curve()).ToList();
                Assert.Equal(3, all.Count);
                // First or Second trims only that line, by the whole diameter, so it becomes 50 −
                // 6.35 = 43.65 while the other line stays at 50.
                Assert.Equal(50 - 6.35, all[changed].GetLength(), 3);
                Assert.Equal(50, all[1 - changed].GetLength(), 6);
            }
        }

        [Fact]
        public void DogboneOnLinesThatDoNotMeetSaysSo()
        {
            // The vertical line starts at y 10, leaving a gap at the origin, so there is no corner
            // to cut and the document keeps its two lines.
            var doc = RhinoHost.Document(("Profile Outside", Line(0, 0, 50, 0)), ("Profile Outside", Line(0, 10, 0, 50)));
            var (result, output) = RhinoHost.Run(doc, "Dogbone", "Diameter=6.35", "0 1");
            Assert.Equal(Result.Cancel, result);
            Assert.Contains("No intersection found.", output);
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void ToggleDebugFlipsTheSetting()
        {
            var doc = RhinoHost.Document();
            var first = RhinoHost.Run(doc, "NorraNixToggleDebug").output;
            var second = RhinoHost.Run(doc, "NorraNixToggleDebug").output;
            // Each run prints the new value, and after two runs IsDebug is back where it began, so
            // the first print shows its negation and the second shows it as it is.
            Assert.Contains($"Debug set to {NorraNixPluginInfo.CncSettings.IsDebug == false}", first);
            Assert.Contains($"Debug set to {NorraNixPluginInfo.CncSettings.IsDebug}", second);
        }

        [Fact]
        public void CancelledPromptsAndAZeroDiameterEndTheCommands()
        {
            var doc = RhinoHost.Document(("Profile Outside", Line(0, 0, 50, 0)), ("Profile Outside", Line(0, 0, 0, 50)));
            // Each run ends in Cancel: an empty answer to the curve prompt, no answers at all to
            // Dogbone, and a diameter of zero.
            Assert.Equal(Result.Cancel, RhinoHost.Run(doc, "FindInternalCorners", "").result);
            Assert.Equal(Result.Cancel, RhinoHost.Run(doc, "Dogbone").result);
            Assert.Equal(Result.Cancel, RhinoHost.Run(doc, "Dogbone", "Diameter=0", "0 1").result);
            Assert.Equal(2, doc.Objects.Count());
            // The two lines still total 100, halved to 50 each, so none of the cancelled runs
            // changed the document.
            Assert.Equal(50, doc.Objects.Sum(o => new Rhino.DocObjects.ObjRef(o).Curve().GetLength()) / 2, 6);
        }
    }
}
