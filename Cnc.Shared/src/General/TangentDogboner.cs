/*
 * Builds dogbone relief curves, sized by a bit diameter, at a point where curves meet.
 * OneSidedDogbone swings a semicircle off one curve and trims it to, or extends it to, the host
 * curve. SharedDogbone grows a probe circle around the corner until it finds points on both curves
 * near r·√2, then builds an arc through the corner that is joined back to those points. Both
 * methods return false with a single message on failure. On success they fill the curve list and
 * the curve parameters of the contact points.
 */
using System;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared.General
{
	public static class TangentDogboner
	{
		/// <summary>
		/// On success, messages stays null and dogboneCurves holds exactly one curve, and
		/// splitParam is the host parameter where that curve meets the host.
		/// </summary>
		public static bool OneSidedDogbone(Point3d intPt, Curve hostCurve, Vector3d hostCurveInwardsVector, Vector3d otherCurveOutwardsVector, double bitDiameter, double tolerance, string curveDescriptor, out List<Curve> dogboneCurves, out List<string> messages, out double splitParam)
		{
			dogboneCurves = null;
			messages = null;
			splitParam = 0;

			// calculate a vector perpendicular to otherCurveOutwardsVector, rotated 90deg towards hostCurveInwardsVector
			var vectorA = new Vector3d(otherCurveOutwardsVector);
			vectorA.Rotate(Math.PI / 2, Vector3d.ZAxis);
			vectorA.Unitize();

			var vectorB = new Vector3d(otherCurveOutwardsVector);
			vectorB.Rotate(-1 * Math.PI / 2, Vector3d.ZAxis);
			vectorB.Unitize();

			// The dot product picks the perpendicular that leans toward the host's inside, and a
			// zero or negative dot falls back to vectorB.
			var v = (vectorA * hostCurveInwardsVector) > 0
				? vectorA
				: vectorB;

			// create an arc extending from intPt inwards
			Curve dogboneExtender = new ArcCurve(new Arc(intPt, otherCurveOutwardsVector, intPt + (v * bitDiameter)));

			// An arc that starts at intPt with tangent otherCurveOutwardsVector and ends
			// bitDiameter away at right angles to it is a semicircle of diameter bitDiameter, so 6
			// gives radius 3; only its point crossings with the host are kept, and overlaps are
			// dropped.
			var dogboneIntPts = Intersection.CurveCurve(hostCurve, dogboneExtender, tolerance, tolerance)
			                                ?.Where(ci => ci.IsPoint)
			                                ?.Select(ci => ci.PointA)
			                                ?.ToList();

			if (dogboneIntPts == null || !dogboneIntPts.Any())
			{
				messages = new List<string> { $"Unexpected error in finding dogbone curve for the {curveDescriptor} curve" };
				return false;
			}

			dogboneCurves = new List<Curve>();

			// With a single crossing, the semicircle's end is extended by a line until it reaches
			// the host, and splitParam is read from where that extension lands.
			if (dogboneIntPts.Count == 1)
			{
				dogboneExtender = dogboneExtender.ExtendByLine(CurveEnd.End, new[] { hostCurve });

				if (dogboneExtender == null)
				{
					messages = new List<string> { "Error in extending curve to the host curve" };
					return false;
				}

				hostCurve.ClosestPoint(dogboneExtender.PointAtEnd, out splitParam);
			}
			else if (dogboneIntPts.Count > 1)
			{
				// Crossings within tolerance of the corner are discarded, and exactly one other
				// must remain or the method fails.
				var pts = dogboneIntPts
				         .Where(p => p.DistanceTo(intPt) > tolerance)
				         ?.ToList();

				if (pts == null || pts.Count != 1)
				{
					messages = new List<string> { $"Can't find dogbone intersection point on {curveDescriptor} curve" };
					return false;
				}

				// splitParam is set only when the corner projects onto the host and otherwise
				// stays 0; with one remaining point, the ordering simply selects that point's
				// parameter.
				if (hostCurve.ClosestPoint(intPt, out var intParam))
				{
					var dict = new Dictionary<Point3d, double>();
					foreach (var p in pts)
					{
						if (hostCurve.ClosestPoint(p, out var p1))
						{
							dict.Add(p, p1);
						}
					}

					pts = dict.Keys.OrderBy(p => dict[p] - intParam)
					          .ToList();

					splitParam = dict[pts.First()];
				}

				// The semicircle is replaced by an arc with the same start tangent that ends at
				// the remaining crossing.
				dogboneExtender = new ArcCurve(new Arc(intPt, otherCurveOutwardsVector, pts.First()));
			}

			dogboneCurves.Add(dogboneExtender);

			return true;
		}

		/// <summary>
		/// Fits a circle of bit radius through the corner, centred on the bisector, whose crossings
		/// with both curves lie at equal distance from the corner; param0 and param1 are the
		/// parameters of those crossings on crv0 and crv1.
		/// </summary>
		public static bool SharedDogbone(Point3d intPt, Curve crv0, Curve crv1, double bitDiameter, double tolerance, out List<Curve> dogboneCurves, out List<string> messages, out double param0, out double param1)
		{
			dogboneCurves = null;
			messages = null;
			param0 = 0;
			param1 = 0;

			// ipA and ipB start at the corner and then hold the latest points found on crv0 and
			// crv1.
			var ipA = new Point3d(intPt);
			var ipB = new Point3d(intPt);
			var bitRadius = bitDiameter / 2;

			if (!crv0.ClosestPoint(intPt, out var intParam0) ||
			    !crv1.ClosestPoint(intPt, out var intParam1))
			{
				messages = new List<string> { "Error in finding the parameter of the intersection point for one of the input curves" };
				return false;
			}

			// The probe radius starts at 2·tolerance and grows by one tolerance per pass, so the
			// first probe circle has radius 3·tolerance.
			var incrementor = (decimal)(2 * tolerance);

			var done = false;
			while (!done)
			{
				incrementor += (decimal)tolerance;

				var crv0CircleIntPts = Intersection.CurveCurve(crv0, new ArcCurve(new Circle(intPt, (double)incrementor)), tolerance, tolerance);

				// If crv0 does not reach the probe circle, or overlaps it, the method gives up.
				if (
					crv0CircleIntPts == null ||
					crv0CircleIntPts.Count == 0 ||
					crv0CircleIntPts.Any(ci => !ci.IsPoint))
				{
					messages = new List<string> { "First selected curve is not long enough for a dogbone" };
					return false;
				}

				// With several crossings, those at the corner's own parameter are dropped and the
				// nearest in parameter is taken; if none remain, the radius grows and the pass
				// restarts, while a single crossing is used as it is.
				if (crv0CircleIntPts.Count > 1)
				{
					var pts = crv0CircleIntPts
					         ?.Where(ci => Math.Abs(ci.ParameterA - intParam0) > tolerance)
					         ?.OrderBy(ci => Math.Abs(ci.ParameterA - intParam0));

					if (pts == null ||
					    !pts.Any())
					{
						done = false;
						continue;
					}

					ipA = pts.First().PointA;
				}
				else
				{
					ipA = crv0CircleIntPts.First().PointA;
				}

				// crv1 is probed the same way to get ipB.
				var crv1CircleIntPts = Intersection.CurveCurve(crv1, new ArcCurve(new Circle(intPt, (double)incrementor)), tolerance, tolerance);

				if (
					crv1CircleIntPts == null ||
					crv1CircleIntPts.Count == 0 ||
					crv1CircleIntPts.Any(ci => !ci.IsPoint))
				{
					messages = new List<string> { "Second selected curve is not long enough for a dogbone" };
					return false;
				}

				if (crv1CircleIntPts.Count > 1)
				{
					var pts = crv1CircleIntPts
					         ?.Where(ci => Math.Abs(ci.ParameterA - intParam1) > tolerance)
					         ?.OrderBy(ci => Math.Abs(ci.ParameterA - intParam1));

					if (pts == null ||
					    !pts.Any())
					{
						done = false;
						continue;
					}

					ipB = pts.First().PointA;
				}
				else
				{
					ipB = crv1CircleIntPts.First().PointA;
				}

				// For a right-angle corner, a circle of radius r that passes through the corner
				// with its centre on the bisector crosses each leg r·√2 from the corner, so r = 3
				// gives about 4.243.
				var expectedCoordLength = bitRadius * Math.Sqrt(2d);

				// Once the probe reaches about r·√2, the search ends if the two points are more
				// than a bit diameter apart; otherwise the probe keeps growing.
				if (intPt.DistanceTo(ipA) > (expectedCoordLength - tolerance))
				{
					done = ipA.DistanceTo(ipB) > bitDiameter;
					continue;
				}

				// create the circle and see if it's too big
				var resizeDir = ipA - intPt + (ipB - intPt);
				resizeDir.Unitize();

				var candidateCircle = new ArcCurve(new Circle(intPt + (resizeDir * bitRadius), bitRadius));

				// The candidate circle's crossings, away from the corner, replace ipA and ipB for
				// the convergence test.
				if (!GetCandidateIntPt(crv0, candidateCircle, intPt, intParam0, tolerance, ref ipA))
				{
					messages = new List<string> { "First selected curve is not long enough for a dogbone" };
					return false;
				}

				if (!GetCandidateIntPt(crv1, candidateCircle, intPt, intParam1, tolerance, ref ipB))
				{
					messages = new List<string> { "Second selected curve is not long enough for a dogbone" };
					return false;
				}

				// The loop is done when both contact points sit at about equal distance from the
				// corner, and neither is beyond r·√2.
				done = (Math.Abs(ipA.DistanceTo(intPt) - ipB.DistanceTo(intPt)) < tolerance)
				       && (ipA.DistanceTo(intPt) < (expectedCoordLength + tolerance))
				       && (ipB.DistanceTo(intPt) < (expectedCoordLength + tolerance));
			}

			if (!done)
			{
				messages = new List<string> { "Unable to find a position for the shared dogbone curves" };
				return false;
			}

			// dbDir points from the midpoint of chord AB toward the corner.
			var dbDir = intPt - new LineCurve(ipA, ipB).MidPoint();
			dbDir.Unitize();

			crv0.ClosestPoint(ipA, out param0);
			crv1.ClosestPoint(ipB, out param1);

			var ipBearings = new[] { ipA - ipB, ipB - ipA };
			ipBearings[0].Unitize();
			ipBearings[1].Unitize();

			// The centre sits r behind the corner, and the three-point arc runs from the A side
			// through the corner to the B side, giving a semicircle whose diameter is parallel to
			// AB.
			var ipCenter = intPt - (dbDir * bitRadius);
			var crv = new ArcCurve(new Arc(ipCenter + (ipBearings[0] * bitRadius), intPt, ipCenter + (ipBearings[1] * bitRadius)));
			var crv0IntPts = Intersection.CurveCurve(crv0, crv, tolerance, tolerance)
			                             ?.Where(ci => ci.IsPoint)
			                             ?.Select(ci => ci.PointA)
			                             ?.ToList();

			if (crv0IntPts == null ||
			    !crv0IntPts.Any())
			{
				messages = new List<string> { "Unexpected error in finding dogbone curve for the first curve" };
				return false;
			}

			var crv1IntPts = Intersection.CurveCurve(crv1, crv, tolerance, tolerance)
			                             ?.Where(ci => ci.IsPoint)
			                             ?.Select(ci => ci.PointA)
			                             ?.ToList();

			if (crv1IntPts == null ||
			    !crv1IntPts.Any())
			{
				messages = new List<string> { "Unexpected error in finding dogbone curve for the second curve" };
				return false;
			}

			var pts0 = crv0IntPts?
			          .Where(p => p.DistanceTo(intPt) > tolerance)
			          ?.ToList();

			var pts1 = crv1IntPts?
			          .Where(p => p.DistanceTo(intPt) > tolerance)
			          ?.ToList();

			// Crossings away from the corner decide the shape: with none, line, arc and line are
			// joined back to ipA and ipB; one on a side replaces that end with an arc from the
			// crossing; one on each side gives a single arc; anything else fails.
			if (pts0.Count == 0 && pts1.Count == 0)
			{
				// Pieces shorter than tolerance, such as a zero-length line when ipA already lies
				// on the arc, are removed after joining.
				dogboneCurves = Curve.JoinCurves(new Curve[]
				                                 {
					                                 new LineCurve(ipA, crv.PointAtStart),
					                                 crv,
					                                 new LineCurve(crv.PointAtEnd, ipB),
				                                 },
				                                 tolerance,
				                                 true)
				                     ?.Where(c => c.GetLength() > tolerance)
				                     ?.ToList();
			}
			else if (pts0.Count == 1 && pts1.Count == 0)
			{
				dogboneCurves = Curve.JoinCurves(new Curve[]
				                                 {
					                                 new ArcCurve(new Arc(pts0.First(), intPt, crv.PointAtEnd)),
					                                 new LineCurve(crv.PointAtEnd, ipB),
				                                 },
				                                 tolerance,
				                                 true)
				                     ?.Where(c => c.GetLength() > tolerance)
				                     ?.ToList();
			}
			else if (pts0.Count == 0 && pts1.Count == 1)
			{
				dogboneCurves = Curve.JoinCurves(new Curve[]
				                                 {
					                                 new LineCurve(ipA, crv.PointAtStart),
					                                 new ArcCurve(new Arc(crv.PointAtStart, intPt, pts1.First())),
				                                 },
				                                 tolerance,
				                                 true)
				                     ?.Where(c => c.GetLength() > tolerance)
				                     ?.ToList();
			}
			else if (pts0.Count == 1 && pts1.Count == 1)
			{
				dogboneCurves = new List<Curve> { new ArcCurve(new Arc(pts0.First(), intPt, pts1.First())) };
			}
			else
			{
				messages = new List<string> { "Can't find dogbone intersection point(s)" };
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes candidateIntPt only on success, using the crossing nearest the corner in curve
		/// parameter and ignoring those within tolerance of cIntPtParam; it returns false when
		/// there is no crossing, when any crossing is an overlap, or when only the corner remains.
		/// </summary>
		private static bool GetCandidateIntPt(Curve c, Curve candidateCircle, Point3d intPt, double cIntPtParam, double tolerance, ref Point3d candidateIntPt)
		{
			var crvIntPts = Intersection.CurveCurve(c, candidateCircle, tolerance, tolerance);

			if (
				crvIntPts == null ||
				crvIntPts.Count == 0 ||
				crvIntPts.Any(ci => !ci.IsPoint))
			{
				return false;
			}

			var pts = crvIntPts
			         ?.Where(ci => Math.Abs(ci.ParameterA - cIntPtParam) > tolerance)
			         ?.OrderBy(ci => Math.Abs(ci.ParameterA - cIntPtParam));

			if (pts == null ||
			    !pts.Any())
			{
				return false;
			}

			candidateIntPt = pts.First().PointA;
			return true;
		}
	}
}
