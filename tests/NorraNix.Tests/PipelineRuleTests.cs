/*
 * Checks the steps that a part's 3D build depends on. These are picking one part's curves out of a
 * drawing, merging overlapping solids, matching curve groups that differ only by a move, retrying
 * routs that a subtraction method hands back as failed, and the heights that routs are cut
 * between. Group builds a Grasshopper layer manager over four fixed names and groups the curves
 * around the midpoint of the first curve passed. Every test tags its curves 0 for profile outside,
 * 1 for profile inside, 2 for pocket and 3 for engraving.
 */
extern alias GH;
using System;
using System.Collections.Generic;
using System.Linq;
using Cnc.Shared;
using Rhino.Geometry;
using Xunit;
using static NorraNix.Tests.Geo;

namespace NorraNix.Tests
{
    /// <summary>The rules that the 3D pipeline rests on: grouping a part's curves, and where its routs cut.</summary>
    public class PipelineRuleTests
    {
        /// <summary>
        /// One tolerance is shared by the grouper, the extrusions, the Boolean operations and the
        /// comparer.
        /// </summary>
        const double Tol = 0.001;
        static readonly List<string> layers = new List<string> { "Profile Outside", "Profile Inside", "Pocket 6mm", "Vbit 90deg 3mm" };

        static (CncCurvePieceGroup group, CncLayerManagerBase lm, CncCurvePieceGrouper grouper) Group(params (int layer, Curve curve)[] curves)
        {
            var lm = new GH::Cnc.CncLayerManagerGrasshopper(layers, new Settings());
            // A profile layer the manager lacks becomes -1, an index that none of these tests'
            // curves carry.
            var grouper = new CncCurvePieceGrouper(lm.GetProfileOutsideIndex() ?? -1, lm.GetProfileInsideIndex() ?? -1, lm.GetEngravingIndices(), lm.GetPocketIndices(), Tol);
            var all = curves.Select(c => new CncCurve(c.layer, c.curve, Guid.NewGuid())).ToList();
            // The point is the first curve's midpoint, so each caller passes the part's stock
            // outline first.
            return (grouper.GetBasedOnPoint(all[0].Curve.MidPoint(), all), lm, grouper);
        }

        [Fact]
        public void GroupingTakesThePartAroundThePointWithItsHolesPocketsAndEngravings()
        {
            // There are two parts side by side: the first spans x 0 to 100 and the second x 200 to
            // 300, and each has its own pocket and engraving. Only the first part's pieces may end
            // up in the group.
            var stock = Rectangle(100, 60);
            var (group, _, grouper) = Group(
                (0, stock), (1, Poly(10, 10, 20, 10, 20, 20, 10, 20, 10, 10)), (2, Circle(50, 30, 10)), (3, Line(60, 50, 90, 50)),
                (0, Poly(200, 0, 300, 0, 300, 60, 200, 60, 200, 0)), (2, Circle(250, 30, 10)), (3, Line(220, 50, 280, 50)));
            Assert.Empty(grouper.errors);
            Assert.Same(stock, group.Stock.Curve);
            // The inside profile counts as one of the part's pockets, so the group holds two: the
            // inside square and the circle centred at x 50.
            Assert.Equal(2, group.Pockets.Count);
            Assert.Contains(group.Pockets, p => p.LayerIndex == 1);
            Assert.Contains(group.Pockets, p => p.LayerIndex == 2 && p.Curve.GetBoundingBox(true).Center.X == 50);
            Assert.Equal(60, Assert.Single(group.Engravings).Curve.PointAtStart.X);

            // A pocket drawn above the stock is taken as if it were drawn on it.
            (group, _, _) = Group((0, stock), (2, new ArcCurve(new Rhino.Geometry.Circle(new Point3d(50, 30, 5), 10))));
            Assert.Single(group.Pockets);
        }

        /// <summary>
        /// A 10 by 10 square with its corner at x, y, extruded 10 high; Box(0, 0) and Box(5, 5)
        /// overlap, while Box(200, 0) touches neither.
        /// </summary>
        static Brep Box(double x, double y) => Poly(x, y, x + 10, y, x + 10, y + 10, x, y + 10, x, y).ExtrudeToBrep(10, Tol);

        [Fact]
        public void UnionTriesEveryPairOfTheGroup()
        {
            var group = new BrepGroup(Tol);
            group.Breps.AddRange(new[] { Box(200, 0), Box(0, 0), Box(5, 5) });
            group.Union();
            // Three breps become two: the overlapping pair merges and the far box stays. The far
            // box is listed first and merges with nothing, so the union must go on past a pair
            // that fails.
            Assert.Equal(2, group.Breps.Count);
        }

        [Fact]
        public void EqualGroupsMatchWhenOnlyMoved()
        {
            // An L-shaped area on layer 2 whose left edge sits at x, so L(0) and L(50) differ only
            // by a move of 50 along x.
            static CncCurveGroup L(double x)
            {
                var g = new CncCurveGroup();
                g.CncCurves.Add(new CncCurveArea(2, Poly(x, 0, x + 20, 0, x + 20, 10, x + 10, 10, x + 10, 30, x, 30, x, 0), Guid.NewGuid()));
                return g;
            }
            Assert.True(new CncCurveGroupComparer(L(0), L(50)).Compare(Tol));
        }

        /// <summary>A subtraction method that cuts the first group's routs and hands back the others' as failed, or leaves them.</summary>
        class FirstGroupOnly : Cnc.Shared.Subtraction.ISubtractor
        {
            /// <summary>
            /// When true, every group after the first has its breps moved into Failed; when false,
            /// those groups keep their breps and stay uncut.
            /// </summary>
            readonly bool reportsTheRest;
            List<RoutGroup> groups;
            public FirstGroupOnly(bool reportsTheRest) { this.reportsTheRest = reportsTheRest; }
            public Brep FinalBrep { get; private set; }
            public List<Brep> Failed { get; } = new List<Brep>();
            public void Add(Brep stock, IEnumerable<RoutGroup> routGroups) { FinalBrep = stock; groups = routGroups.ToList(); }

            public Result SubtractFromStock()
            {
                // Only the first group is cut, keeping the first brep that SubtractBrep returns,
                // and its list is emptied once cut.
                FinalBrep = FinalBrep.SubtractBrep(groups[0].Breps, Tol, null)[0];
                groups[0].Breps.Clear();
                // The filter tests only the flag, so it passes either all of the later groups or
                // none of them.
                foreach (var g in groups.Skip(1).Where(g => reportsTheRest))
                {
                    Failed.AddRange(g.Breps);
                    g.Breps.Clear();
                }
                return new Result(true);
            }
        }

        [Fact]
        public void SubtractionKeepsTheCutsMadeAndRetriesThePiecesAMethodCouldNotCut()
        {
            foreach (var reportsTheRest in new[] { true, false })
            {
                // A 100 by 60 stock with pocket circles at x 25 and x 75. The stub cuts only one
                // group, so the result shows whether SubtractionGroup retries what comes back in
                // Failed, and that it does nothing with groups that were simply left uncut.
                var (group, lm, _) = Group((0, Rectangle(100, 60)), (2, Circle(25, 30, 10)), (2, Circle(75, 30, 5)));
                // The thickness is 18, the same value passed to the rout factory.
                var piece = new Piece(group, lm, 18, new RoutFactory(lm, 18, Tol, null), null, false, Tol);
                Assert.True(piece.Make3d().Success);
                var subtraction = new SubtractionGroup(piece.StockBrep, piece.SimpleRouts, piece.ComplexRouts, Guid.NewGuid(),
                    new List<Cnc.Shared.Subtraction.ISubtractor> { new FirstGroupOnly(reportsTheRest) }, Tol, null);
                Assert.True(subtraction.Subtract().Success);
                // The stock's six faces and three for each pocket cut: the retry cuts the reported pocket.
                Assert.Equal(reportsTheRest ? 12 : 9, subtraction.FinalBrep.Faces.Count);
            }
        }

        [Fact]
        public void RoutsCutFromTheTopByTheirDepthAndProfilesGoThrough()
        {
            var (group, lm, _) = Group((0, Rectangle(100, 60)), (1, Circle(15, 15, 5)), (2, Circle(50, 30, 10)));
            var piece = new Piece(group, lm, 18, new RoutFactory(lm, 18, Tol, null), null, false, Tol);
            var r = piece.Make3d();
            Assert.True(r.Success, string.Join(";", r.Errors));
            var stockBox = piece.StockBrep.GetBoundingBox(true);
            // The stock runs from z 0 up to the thickness of 18.
            Assert.Equal(0, stockBox.Min.Z);
            Assert.Equal(18, stockBox.Max.Z);
            var routs = piece.SimpleRoutBreps.Concat(piece.ComplexRoutBreps).Select(b => b.GetBoundingBox(true)).ToList();
            Assert.Equal(2, routs.Count);
            var pocket = routs.Single(b => b.Center.X == 50);
            // The pocket's depth of 6 is measured down from the top, so its solid spans z 12 to
            // 18.
            Assert.Equal(12, pocket.Min.Z, 6);
            Assert.Equal(18, pocket.Max.Z, 6);
            var hole = routs.Single(b => b.Center.X == 15);
            // The inside profile's solid spans at least the whole thickness, so the hole cuts
            // right through.
            Assert.True(hole.Min.Z <= 0 && hole.Max.Z >= 18);
        }
    }
}
