/*
 * Drives the CncSim and CncSimEx Rhino commands on headless documents built from curves on named
 * layers. It then reads back the result, the printed output and the breps left on the layer named
 * 3D. Each test builds a document, runs a command with its prompt answers in order, and checks the
 * result and output text. Models gathers the breps by layer name, and HasFacesBetween looks for a
 * face spanning given X and Z ranges. The debug test changes a static settings flag shared by
 * every test, so it runs the toggle command again in a finally block even when an assertion fails.
 */
using System;
using System.Linq;
using Cnc.Shared;
using NorraNix.Shared;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static NorraNix.Tests.Geo;
using Result = Rhino.Commands.Result;

namespace NorraNix.Tests
{
    /// <summary>CncSim and CncSimEx through the Rhino commands, with the stand-in's plain breps.</summary>
    public class CncSimTests
    {
        /// <summary>
        /// Builds the basic part: a 100 by 60 outside profile with a radius 10 pocket circle at its
        /// centre (50, 30), followed by any extra (layer, curve) pairs. The 3D layer is added here,
        /// so the test that needs the command to create that layer calls RhinoHost.Document
        /// directly.
        /// </summary>
        static RhinoDoc Part(params (string, Curve)[] more)
        {
            var doc = RhinoHost.Document(new[] { ("Profile Outside", Rectangle(100, 60)), ("Pocket 6mm", Circle(50, 30, 10)) }.Concat(more).ToArray());
            doc.Layers.Add("3D", System.Drawing.Color.Black);
            return doc;
        }

        /// <summary>
        /// Matches the layer by name, not by index, so it finds the model whether the layer came
        /// from Part or from the command.
        /// </summary>
        static Brep[] Models(RhinoDoc doc) =>
            doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex].Name == "3D").Select(o => new ObjRef(o).Brep()).ToArray();

        static bool HasFacesBetween(Brep b, double x0, double x1, double z0, double z1) =>
            b.Faces.Any(f =>
            {
                var box = f.GetBoundingBox(true);
                // Each of the four bounds must match within 1e-6, and Y is not checked. For
                // example, the radius 10 pocket at x 50 gives a wall from x 40 to 60.
                return Math.Abs(box.Min.X - x0) < 1e-6 && Math.Abs(box.Max.X - x1) < 1e-6 && Math.Abs(box.Min.Z - z0) < 1e-6 && Math.Abs(box.Max.Z - z1) < 1e-6;
            });

        [Fact]
        public void CncSimAddsTheMilledSolidOnThe3DLayer()
        {
            var doc = Part();
            // The answers go to the command's prompts in order: 0 first, then the thickness 18.
            var (result, output) = RhinoHost.Run(doc, "CncSim", "0", "18");
            Assert.Equal(Result.Success, result);
            Assert.Contains("Subtraction completed after method #1", output);
            var model = Assert.Single(Models(doc));
            Assert.True(model.IsSolid);
            var box = model.GetBoundingBox(true);
            // The stock covers the whole 100 by 60 profile, from Z 0 up to the 18 given at the
            // prompt.
            Assert.Equal(new Point3d(0, 0, 0), box.Min);
            Assert.Equal(new Point3d(100, 60, 18), box.Max);
            // A face from Z 12 to 18 means the pocket is cut 6 deep from the top surface at 18.
            Assert.True(HasFacesBetween(model, 40, 60, 12, 18));
        }

        [Fact]
        public void CncSimMakesThe3DLayerWhenMissing()
        {
            // There is no 3D layer before the run, so finding one model shows that the command
            // made the layer.
            var doc = RhinoHost.Document(("Profile Outside", Rectangle(100, 60)), ("Pocket 6mm", Circle(50, 30, 10)));
            Assert.Equal(Result.Success, RhinoHost.Run(doc, "CncSim", "0", "18").result);
            Assert.Single(Models(doc));
        }

        [Fact]
        public void EqualPocketsAreBothInTheModel()
        {
            // The two pockets have equal radius and sit at x 30 and x 70, so each must leave its
            // own wall: one from 20 to 40 and one from 60 to 80.
            var doc = RhinoHost.Document(("Profile Outside", Rectangle(100, 60)), ("Pocket 6mm", Circle(30, 30, 10)), ("Pocket 6mm", Circle(70, 30, 10)));
            Assert.Equal(Result.Success, RhinoHost.Run(doc, "CncSim", "0", "18").result);
            var model = Assert.Single(Models(doc));
            Assert.True(HasFacesBetween(model, 20, 40, 12, 18));
            Assert.True(HasFacesBetween(model, 60, 80, 12, 18));
        }

        [Fact]
        public void CncSimPrintsWhatStopsIt()
        {
            var doc = Part();
            // An empty thickness answer fails the command.
            var (result, output) = RhinoHost.Run(doc, "CncSim", "0", "");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Invalid thickness", output);

            // This closed square on the pocket layer has sharp corners, and it is reported with
            // the same message used for open pocket curves.
            doc = RhinoHost.Document(("Profile Outside", Rectangle(100, 60)), ("Pocket 6mm", Poly(40, 20, 60, 20, 60, 40, 40, 40, 40, 20)));
            Assert.Contains("Pocket curve is not closed or has internal corners", RhinoHost.Run(doc, "CncSim", "0", "18").output);

            doc = RhinoHost.Document(("Profile Outside", Rectangle(100, 60)), ("Pocket 6mm", Line(30, 30, 40, 40)));
            // The open line is reported by its start point, and no model is added.
            Assert.Contains("Open pocket curve found with starting point at: 30,30,0", RhinoHost.Run(doc, "CncSim", "0", "18").output);
            Assert.Empty(Models(doc));

            // An outline of separate lines gives no stock around the picked line.
            doc = RhinoHost.Document(("Profile Outside", Line(0, 0, 100, 0)), ("Profile Outside", Line(100, 0, 100, 60)),
                ("Profile Outside", Line(100, 60, 0, 60)), ("Profile Outside", Line(0, 60, 0, 0)), ("Vbit 90deg 3mm", Line(20, 10, 80, 10)));
            (result, output) = RhinoHost.Run(doc, "CncSim", "0", "18");
            // Unlike the open pocket case above, this case also returns Failure.
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Outline curve is not closed", output);
        }

        [Fact]
        public void AJoinThatJoinsNothingGivesNoBrepAndLeavesNoInputs()
        {
            // RhinoJoin is called directly, so the shared RhinoContext instance must first be
            // given the document and an initialised layer manager.
            var doc = Part();
            var lm = new Cnc.CncLayerManagerRhino(doc, new Cnc.Shared.Settings());
            lm.Initialise();
            Cnc.RhinoContext.Instance.Initialise(doc, lm);
            // Two boxes 5 high, 10 by 10 at the origin and 10 by 10 at (50, 50), with a gap
            // between them and no edge to share.
            var apart = new[] { Rectangle(10, 10).ExtrudeToBrep(5, 0.001), Poly(50, 50, 60, 50, 60, 60, 50, 60, 50, 50).ExtrudeToBrep(5, 0.001) };
            Assert.Null(Cnc.RhinoContext.Instance.RhinoJoin(apart));
            // A failed join also leaves nothing on the 3D layer.
            Assert.Empty(Models(doc));
        }

        [Fact]
        public void CncSimExBuildsLocallyWithoutEngravingsAndAsksTheServiceWithThem()
        {
            var doc = Part();
            // Without an engraving curve, the extended command succeeds and adds its one model.
            Assert.Equal(Result.Success, RhinoHost.Run(doc, "CncSimEx", "0", "18").result);
            Assert.Single(Models(doc));

            // A line on the V-bit layer is expected to fail the command with the service's refusal
            // text, and no model is left behind.
            doc = Part(("Vbit 90deg 3mm", Line(20, 10, 80, 10)));
            var (result, output) = RhinoHost.Run(doc, "CncSimEx", "0", "18");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("This user is not authorised to use the extended functionality of the NorraNix Rhino Compute service", output);
            Assert.Empty(Models(doc));
        }

        [Fact]
        public void DebugPutsTheStepsOnHiddenNumberedLayersAndReplacesThem()
        {
            var doc = Part();
            // The flag is forced off first so that the toggle below turns debug on.
            NorraNixPluginInfo.CncSettings.IsDebug = false;
            RhinoHost.Run(doc, "NorraNixToggleDebug");
            try
            {
                Assert.Equal(Result.Success, RhinoHost.Run(doc, "CncSim", "0", "18").result);
                // Only one Debug layer may exist, and it must be hidden. Each step sits on a child
                // layer named by T, digits, a space, two digits and a space.
                var debug = Assert.Single(doc.Layers, l => l.Name == "Debug");
                Assert.False(debug.IsVisible);
                var steps = doc.Layers.Where(l => l.ParentLayerId == debug.Id).ToList();
                Assert.NotEmpty(steps);
                Assert.All(steps, l => Assert.Matches(@"^T\d+ \d\d ", l.Name));
                Assert.Contains(doc.Objects, o => steps.Any(l => l.Index == o.Attributes.LayerIndex));

                // A second run must produce the same step layer names and only one more object,
                // its new model. This shows the old step objects are replaced rather than kept.
                var objects = doc.Objects.Count();
                RhinoHost.Run(doc, "CncSim", "0", "18");
                Assert.Equal(steps.Select(l => l.Name), doc.Layers.Where(l => l.ParentLayerId == doc.Layers.Single(x => x.Name == "Debug").Id).Select(l => l.Name));
                Assert.Equal(objects + 1, doc.Objects.Count());
            }
            finally
            {
                RhinoHost.Run(doc, "NorraNixToggleDebug");
            }
        }
    }
}
