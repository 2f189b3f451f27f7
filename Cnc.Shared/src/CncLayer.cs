/*
 * Describes one drawing layer and how its curves are cut: purpose, bit or blade geometry, depth
 * and which side of the curve is milled.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Cnc.Shared
{
    public class CncLayer
    {
        public CncPurpose Purpose;
        public int Index;
        public Color Colour;
        public string Name;
        public BitType BitType;
        public Representation Representation;

        public double DepthFromTop;
        public double CuttingAngleDegrees;

        // Knives etc
        public double BladeAngle;
        public double BladeRadius;

        public List<double> BitRadii;

        // First item is the from top value, eg 2 mm, last item is the from bottom value, eg 0
        public List<double> BitRadiusDepths;

        /// <summary>
        /// BitRadii runs bottom first and top last; both ends fall back to 0 when the list is null
        /// or empty.
        /// </summary>
        public double BitRadiusBottom =>
            BitRadii != null && BitRadii.Count() > 0
                ? BitRadii.First()
                : 0;

        public double BitRadiusTop =>
            BitRadii != null && BitRadii.Count() > 0
                ? BitRadii.Last()
                : 0;

        public MillingSide MillingSide;

        /// <summary>
        /// Index of the parent layer, set only when the layer was read with a parent, and null
        /// otherwise.
        /// </summary>
        public int? ParentIndex;
    }
}
