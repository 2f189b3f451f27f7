/*
 * Groups CncCurves, some of them areas with inner curves, and tests whether two groups describe
 * the same shape in another position. CncCurveGroupComparer.Compare first requires both groups to
 * have areas and matching sorted curve lengths. It then centers each group on the bounding-box
 * center of its longest closed outline and tries quarter-turn rotations of A about Z. On a match
 * it stores the angle, and a translation from A's center to B's, in TxAToB.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace Cnc.Shared
{
	public class CncCurveGroup
	{
		public readonly List<CncCurve> CncCurves = new List<CncCurve>();
		/// <summary>
		/// Rebuilt on each access, so each use inside a loop filters CncCurves again.
		/// </summary>
		public ReadOnlyCollection<CncCurveArea> CncCurveAreas => CncCurves.Where(cnc => cnc is CncCurveArea).Cast<CncCurveArea>().ToList().AsReadOnly();

		/// <summary>
		/// Uses the world-XY bounding-box center of the longest closed area outline, not a true
		/// area centroid.
		/// </summary>
		public Point3d GetPocketCentroid()
		{
			var closed = GetLongestClosed();
			var bb = closed.GetBoundingBox(Plane.WorldXY);
			return bb.Center;
		}

		private Curve GetLongestClosed()
		{
			// Only area outlines count, and First throws when none is closed. On equal lengths the
			// earlier outline is kept, since only a strictly longer one replaces it.
			var closedOutlines = CncCurveAreas.Select(p => p.Curve).Where(c => c.IsClosed).ToList();
			var longestOutline = closedOutlines.First();
			double longest = longestOutline.GetLength();
			if (closedOutlines.Count() > 1)
			{
				for (int i = 1; i < closedOutlines.Count(); i++)
				{
					var length = closedOutlines[i].GetLength();
					if (length > longest)
					{
						longestOutline = closedOutlines[i];
						longest = length;
					}
				}
			}
			return longestOutline;
		}

		/// <summary>
		/// Returns plain CncCurves: non-area curves first, then each area's outline with its own
		/// Guid, followed by that area's inners.
		/// </summary>
		public List<CncCurve> GetFlattedCncCurveList()
		{
			var cncCurves = CncCurves.Where(cnc => !(cnc is CncCurveArea)).ToList();
			var closedCurves = CncCurveAreas;
			if (closedCurves.ContainsValidItems())
			{
				for (int i = 0; i < CncCurveAreas.Count(); i++)
				{
					cncCurves.Add(new CncCurve(closedCurves[i].LayerIndex, closedCurves[i].Curve, closedCurves[i].Guid));
					if (closedCurves[i].Inners.ContainsValidItems())
						cncCurves.AddRange(closedCurves[i].Inners.Select(pi => new CncCurve(closedCurves[i].LayerIndex, pi, System.Guid.NewGuid())));
				}
			}

			return cncCurves;
		}
	}

	public class CncCurveGroupComparer
	{
		/// <summary>
		/// Null unless the last Compare call matched.
		/// </summary>
		public CncTransform TxAToB { get; set; }

		public bool Match { get; private set; }

		private CncCurveGroup A { get; set; }

		private CncCurveGroup B { get; set; }

		private Point3d centroidA;
		private Point3d centroidB;
		private double? matchedAngle;

		public CncCurveGroupComparer(CncCurveGroup A, CncCurveGroup B)
		{
			this.A = A;
			this.B = B;

		}
		private class Comparer : IComparer<double>
		{
			public int Compare(double x, double y)
			{
				return x.CompareTo(y);
			}
		}

		/// <summary>
		/// Tests whether A matches B after centering both and rotating A by 0, 90, 180 or 270
		/// degrees.
		/// </summary>
		public bool Compare(double tolerance)
		{

			// Reset first, so a failed call leaves no result from an earlier call.
			Match = false;
			TxAToB = null;
			matchedAngle = null;

			// These checks run before the centroids are computed, which need closed outlines.
			if (!ClosedCurvesCheck() || !LengthsCheck(tolerance))
				return false;


			centroidA = A.GetPocketCentroid();
			centroidB = B.GetPocketCentroid();

			// The angles tried are 0, 90, 180 and 270, and the first that matches wins.
			for (int i = 0; i <= 3; i++)
			{
				var angle = 90 * i;
				var match = RotateTranslateCheck(angle, tolerance);
				if (match)
				{
					matchedAngle = angle;
					Match = true;
					break;
				}
			}

			if (Match)
				TxAToB = new CncTransform(Transform.Translation(CncHelper.VectorBetweenPoints(centroidA, centroidB)), centroidB, matchedAngle.Value);
			return Match;
		}

		/// <summary>
		/// Both groups are copied and centered on the origin, and only A's copies are rotated about
		/// Z, so the groups are left unchanged. Example: 90 degrees becomes about 1.5708 radians.
		/// </summary>
		private bool RotateTranslateCheck(double angleDegrees, double tolerance)
		{
			var curvesA = TranslateToOrigin(A.GetFlattedCncCurveList().Select(cnc => cnc.Curve), centroidA);
			var curvesB = TranslateToOrigin(B.GetFlattedCncCurveList().Select(cnc => cnc.Curve), centroidB);


			var angleRadians = angleDegrees.ToRadians();
			for (int i = 0; i < curvesA.Count(); i++)
			{
				curvesA[i].Rotate(angleRadians, Vector3d.ZAxis, new Point3d(0, 0, 0));
			}
			for (int c = 0; c < curvesA.Count(); c++)
			{
				var apts = curvesA[c].ToNurbsCurve().Points.Select(p => p.Location).ToList();
				var lengthA = curvesA[c].GetLength();
				for (int i = 0; i < curvesB.Count(); i++)
				{
					// Only pairs of A and B curves that meet are compared; pairs that do not meet
					// are ignored. A point intersection instead of an overlap, or a length
					// difference beyond tolerance, fails this angle.
					var inters = Intersection.CurveCurve(curvesA[c], curvesB[i], tolerance, tolerance);
					if (inters.Count() > 0)
					{
						var lengthB = curvesB[i].GetLength();
						if (inters.Any(x => x.IsPoint) || !lengthA.EqualsWithinTolerance(lengthB, tolerance))
						{
							return false;
						}
						// Every control point of the B curve must lie within tolerance of some
						// control point of the A curve.
						if (curvesB[i].ToNurbsCurve().Points.Select(p => p.Location).ToList().Where(bp => !apts.Any(ap => bp.EpsilonEquals(ap, tolerance))).ToList().Count() > 0)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		private List<Curve> TranslateToOrigin(IEnumerable<Curve> curves, Point3d centroid)
		{
			// The reversed centroid vector moves the centroid to the origin, and the duplicates
			// leave the original curves in place.
			var v = new Vector3d(centroid);
			v.Reverse();
			var translated = new List<Curve>();
			foreach (var curve in curves)
			{
				var curveCopy = curve.DuplicateCurve();
				curveCopy.Translate(v);
				translated.Add(curveCopy);
			}
			return translated;
		}


		private bool ClosedCurvesCheck()
		{
			// Both groups need at least one area.
			return A.CncCurveAreas.ContainsValidItems() && B.CncCurveAreas.ContainsValidItems();
		}

		/// <summary>
		/// Lengths of all flattened curves are sorted and compared pairwise, so the counts must
		/// also match. Example: A [10, 40] and B [40.0005, 10.0002] with tolerance 0.001 sort to
		/// matching pairs and pass.
		/// </summary>
		private bool LengthsCheck(double tolerance)
		{
			var comparer = new Comparer();
			var lengthsA = A.GetFlattedCncCurveList().Select(c => c.Curve.GetLength()).ToList();
			lengthsA.Sort(comparer);
			var lengthsB = B.GetFlattedCncCurveList().Select(c => c.Curve.GetLength()).ToList();
			lengthsB.Sort(comparer);
			return lengthsA.SequenceEqual(lengthsB, new EqualsWithinTolerance(tolerance));
		}

		class EqualsWithinTolerance : IEqualityComparer<double>
		{
			private double tolerance;
			public EqualsWithinTolerance(double tolerance)
			{
				this.tolerance = tolerance;
			}
			public bool Equals(double x, double y)
			{
				// The comparison is strict, so a difference exactly equal to the tolerance counts
				// as unequal.
				return System.Math.Abs(x - y) < tolerance;
			}

			public int GetHashCode(double x)
			{
				return x.GetHashCode();
			}
		}

	}
}
