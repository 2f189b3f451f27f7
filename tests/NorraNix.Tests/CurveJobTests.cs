/*
 * Calls Command.FindInternalCorners and Command.CreateDogboneCurves directly on plain curves,
 * using a 0.001 tolerance. Corners and Dogbone wrap the calls that must succeed and show the error
 * list when they fail. AssertPoints compares point sets whatever their order. The refusal tests
 * call Command directly and read back the single error each one expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cnc.Shared;
using Rhino.Geometry;
using Xunit;
using static NorraNix.Tests.Geo;

namespace NorraNix.Tests
{
    /// <summary>FindInternalCorners and Dogbone through Cnc.Shared.Command, as the commands and components call it.</summary>
    public class CurveJobTests
    {
        /// <summary>
        /// Passed as the tolerance to every call. It also sets how far corner points sit from the
        /// true corner, as traced below.
        /// </summary>
        const double Tol = 0.001;

        static List<Point3d> Corners(PointContainment side, params Curve[] curves)
        {
            var r = Command.FindInternalCorners(curves, side, Tol, out var found, out var pts);
            Assert.True(r.Success, string.Join(";", r.Errors));
            // When the found flag is false this returns an empty list, so "no corners" and "empty"
            // are checked the same way.
            return found ? pts : new List<Point3d>();
        }

        static void AssertPoints(IEnumerable<Point3d> expected, IEnumerable<Point3d> actual)
        {
            // Sorting by X, then Y, each rounded to 6 places, lines up points that differ only by
            // float noise before the 1e-6 distance check.
            var a = actual.OrderBy(p => Math.Round(p.X, 6)).ThenBy(p => Math.Round(p.Y, 6)).ToList();
            var e = expected.OrderBy(p => Math.Round(p.X, 6)).ThenBy(p => Math.Round(p.Y, 6)).ToList();
            Assert.Equal(e.Count, a.Count);
            for (int i = 0; i < e.Count; i++) Assert.True(e[i].DistanceTo(a[i]) < 1e-6, $"{e[i]} != {a[i]}");
        }

        [Fact]
        public void RectangleHasFourInsideCornersAndNoOutsideOnes()
        {
            // Corner points are set in from the corner by 2 × Tol along the bisector. That gives d
            // = 2 × 0.001 / √2 ≈ 0.001414 on each axis, so the origin corner reads (0.001414,
            // 0.001414).
            var d = 2 * Tol / Math.Sqrt(2);
            var expected = new[] { P(d, d), P(100 - d, d), P(100 - d, 60 - d), P(d, 60 - d) };
            AssertPoints(expected, Corners(PointContainment.Inside, Rectangle(100, 60)));
            // The same rectangle given as four loose lines, two of them reversed, plus a null
            // entry. They must still join and give the same four corners.
            AssertPoints(expected, Corners(PointContainment.Inside, Line(0, 0, 100, 0), Line(100, 60, 100, 0), Line(100, 60, 0, 60), Line(0, 0, 0, 60), null));
            // A convex outline has no corners on the Outside side.
            Assert.Empty(Corners(PointContainment.Outside, Rectangle(100, 60)));
        }

        [Fact]
        public void LShapeHasOneReflexCornerOutsideAndFiveInside()
        {
            // The L has six corners: (0,0), (100,0), (100,40), (40,40), (40,100) and (0,100). Only
            // (40,40) is reflex.
            var l = Poly(0, 0, 100, 0, 100, 40, 40, 40, 40, 100, 0, 100, 0, 0);
            var d = 2 * Tol / Math.Sqrt(2);
            // The reflex corner's point lies d off it, into the notch outside the shape, at (40 +
            // d, 40 + d).
            AssertPoints(new[] { P(40 + d, 40 + d) }, Corners(PointContainment.Outside, l));
            // The remaining five convex corners count as Inside.
            Assert.Equal(5, Corners(PointContainment.Inside, l).Count);
        }

        [Fact]
        public void CircleHasNoCorners()
        {
            Assert.Empty(Corners(PointContainment.Inside, Circle(0, 0, 10)));
        }

        [Fact]
        public void TangentJoinsAreNoCorners()
        {
            // A slot: two lines joined by half circles that continue them smoothly.
            var slot = Curve.JoinCurves(new Curve[]
            {
                Line(0, 0, 40, 0),
                new ArcCurve(new Arc(P(40, 0), P(50, 10), P(40, 20))),
                Line(40, 20, 0, 20),
                new ArcCurve(new Arc(P(0, 20), P(-10, 10), P(0, 0))),
            }, Tol);
            // Both sides are checked, because a tangent join should count as neither kind of
            // corner.
            Assert.Empty(Corners(PointContainment.Inside, slot));
            Assert.Empty(Corners(PointContainment.Outside, slot));
        }

        [Fact]
        public void MissingOrTinyInputIsRefused()
        {
            // Each refusal comes back as exactly one error. A curve 0.0005 long, half the
            // tolerance, is refused as invalid.
            var r = Command.FindInternalCorners(new Curve[0], PointContainment.Inside, Tol, out _, out _);
            Assert.Equal("No input curve(s) detected.", Assert.Single(r.Errors));
            r = Command.FindInternalCorners(new[] { Line(0, 0, Tol / 2, 0) }, PointContainment.Inside, Tol, out _, out _);
            Assert.Equal("Invalid input curve(s)", Assert.Single(r.Errors));
            // Coincident is refused; only Inside and Outside give results.
            r = Command.FindInternalCorners(new[] { Rectangle(10, 10) }, PointContainment.Coincident, Tol, out _, out _);
            Assert.False(r.Success);
        }

        [Fact]
        public void OpenCurvesAreRefused()
        {
            // Two lines that join but stay open give a different message from one polyline that is
            // open from the start.
            var r = Command.FindInternalCorners(new[] { Line(0, 0, 10, 0), Line(10, 0, 10, 10) }, PointContainment.Inside, Tol, out _, out _);
            Assert.False(r.Success);
            Assert.Equal("Joining curves doesn't result in a closed curve", Assert.Single(r.Errors));
            r = Command.FindInternalCorners(new[] { Poly(0, 0, 10, 0, 10, 10) }, PointContainment.Inside, Tol, out _, out _);
            Assert.Equal("Curve is not closed", Assert.Single(r.Errors));
        }

        static (List<Curve> relief, List<Curve> trimmed) Dogbone(Command.IntCrnr position, Curve a, Curve b, Point3d corner)
        {
            // The 6.35 is the cutter diameter. The arcs and half circles traced below have radius
            // 3.175, or span 6.35. relief holds the cut-out curves, and trimmed holds the
            // shortened input curves.
            var r = Command.CreateDogboneCurves(new[] { a, b }, position, corner, 6.35, Tol, out var relief, out var trimmed);
            Assert.True(r.Success, string.Join(";", r.Errors));
            return (relief, trimmed);
        }

        [Fact]
        public void BothGivesOneReliefArcThroughTheCorner()
        {
            // With Both, a radius 3.175 arc passes through the corner. It meets each line at
            // 3.175·√2 ≈ 4.490 from the corner, so each 50 line is trimmed to about 45.510.
            var (relief, trimmed) = Dogbone(Command.IntCrnr.Both, Line(0, 0, 50, 0), Line(0, 0, 0, 50), P(0, 0));
            var arc = Assert.Single(relief);
            Assert.True(arc.TryGetArc(out var a));
            Assert.Equal(3.175, a.Radius, 6);
            arc.ClosestPoint(P(0, 0), out var t);
            Assert.True(arc.PointAt(t).DistanceTo(P(0, 0)) < Tol);
            var reach = 3.175 * Math.Sqrt(2);
            AssertPoints(new[] { P(reach, 0), P(0, reach) }, new[] { arc.PointAtStart, arc.PointAtEnd });
            Assert.Equal(2, trimmed.Count);
            Assert.Equal(50 - reach, trimmed[0].GetLength(), 3);
            Assert.Equal(50 - reach, trimmed[1].GetLength(), 3);

            // A line meeting an arc: the relief meets both about as far from the corner.
            (relief, _) = Dogbone(Command.IntCrnr.Both, Line(0, 0, 50, 0), new ArcCurve(new Arc(P(0, 0), P(-5, 25), P(0, 50))), P(0, 0));
            // With an arc as the second curve, the two end distances from the corner are compared
            // to each other within 0.01, rather than checked against exact points.
            Assert.True(Math.Abs(relief[0].PointAtStart.DistanceTo(P(0, 0)) - relief[0].PointAtEnd.DistanceTo(P(0, 0))) < 0.01);
        }

        [Fact]
        public void FirstAndSecondCutAHalfCircleIntoOneLine()
        {
            // First cuts a half circle into the first line only, from the corner to (6.35, 0). Its
            // length is π·6.35/2 ≈ 9.975, and the single trimmed curve is 43.65 long.
            var (relief, trimmed) = Dogbone(Command.IntCrnr.First, Line(0, 0, 50, 0), Line(0, 0, 0, 50), P(0, 0));
            var half = Assert.Single(relief);
            Assert.Equal(Math.PI * 6.35 / 2, half.GetLength(), 3);
            AssertPoints(new[] { P(0, 0), P(6.35, 0) }, new[] { half.PointAtStart, half.PointAtEnd });
            Assert.Equal(50 - 6.35, Assert.Single(trimmed).GetLength(), 3);

            (relief, trimmed) = Dogbone(Command.IntCrnr.Second, Line(0, 0, 50, 0), Line(0, 0, 0, 50), P(0, 0));
            // Second does the same on the second line, ending at (0, 6.35).
            AssertPoints(new[] { P(0, 0), P(0, 6.35) }, new[] { relief[0].PointAtStart, relief[0].PointAtEnd });
            Assert.Equal(50 - 6.35, Assert.Single(trimmed).GetLength(), 3);
        }

        [Fact]
        public void ObtuseCornerGetsItsRelief()
        {
            // The second line leaves at 135 degrees, making an obtuse corner. With s = 50·√0.5 ≈
            // 35.355, the line is still 50 long.
            var s = Math.Sqrt(0.5) * 50;
            var (relief, trimmed) = Dogbone(Command.IntCrnr.Both, Line(0, 0, 50, 0), Line(0, 0, -s, s), P(0, 0));
            Assert.True(Assert.Single(relief).TryGetArc(out var a));
            Assert.Equal(3.175, a.Radius, 6);
            // Only checks that both lines got shorter; the exact trim is not checked here.
            Assert.All(trimmed, c => Assert.True(c.GetLength() < 50));
        }

        [Fact]
        public void CornerAwayFromACurveEndIsRefused()
        {
            // The first line runs through the corner, from x −10 to 50, so the corner is not one
            // of its ends. No outward tangent is found, and relief stays null.
            var r = Command.CreateDogboneCurves(new[] { Line(-10, 0, 50, 0), Line(0, 0, 0, 50) }, Command.IntCrnr.Both, P(0, 0), 6.35, Tol, out var relief, out _);
            Assert.False(r.Success);
            Assert.Equal("Unable to determine outwards tangent for first curve at intersection", Assert.Single(r.Errors));
            Assert.Null(relief);
        }
    }
}
