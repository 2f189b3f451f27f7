/*
 * Wraps a RhinoCommon Curve with a layer index and Guid and offers containment, intersection and
 * distance tests between such curves. CncCurveArea adds inner curves and their layer index to an
 * outline. Intersects also checks these inner curves when the other curve is an area.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class CncCurve
    {
        public int LayerIndex { get; set; }
        public Curve Curve { get; set; }
        public Guid Guid { get; set; }
        public CncCurve(int layerIndex, Curve curve, Guid guid)
        {
            Curve = curve;
            LayerIndex = layerIndex;
            Guid = guid;

        }
        /// <summary>
        /// Only a closed curve can contain another; an open one returns false without calling
        /// Encloses.
        /// </summary>
        public bool Contains(CncCurve other, double tol)
        {
            return Curve.IsClosed && Curve.Encloses(other.Curve, tol);
        }

        /// <summary>
        /// Tests this curve against the other's outline first, then against each of the other's
        /// inner curves; this curve's own inners are never tested.
        /// </summary>
        public bool Intersects(CncCurve other, double tol)
        {
            if (Curve.Intersects(other.Curve, tol))
            {
                return true;
            }
            else if (other is CncCurveArea oa && oa.Inners.ContainsValidItems() && oa.Inners.Any(oi => oi.Intersects(Curve, tol)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The gap between the closest points of the two curves, or null when ClosestPoints fails.
        /// </summary>
        public double? DistanceTo(CncCurve other)
        {
            if (Curve.ClosestPoints(other.Curve, out Point3d ptA, out Point3d ptB))
            {
                return ptA.DistanceTo(ptB);
            }
            return null;
        }
    }
    public class CncCurveArea : CncCurve
    {
        public List<Curve> Inners;
        /// <summary>
        /// Builds a new list on every call, with the outline first and then any inners.
        /// </summary>
        public List<Curve> AllCurves
        {
            get
            {
                var allCurves = new List<Curve>() { Curve };
                if (Inners != null && Inners.Count() > 0)
                {
                    allCurves.AddRange(Inners);
                }
                return allCurves;
            }
        }

        public int? InnersLayerIndex { get; set; }
        /// <summary>
        /// Inners and InnersLayerIndex are set only when both are supplied; otherwise Inners stays
        /// null.
        /// </summary>
        public CncCurveArea(int layerIndex, Curve outline, Guid guid, IEnumerable<Curve> inners = null, int? innersLayerIndex = null) : base(layerIndex, outline, guid)
        {
            if (inners != null && innersLayerIndex != null)
            {
                Inners = inners.ToList();
                InnersLayerIndex = innersLayerIndex;
            }
        }
    }
}
