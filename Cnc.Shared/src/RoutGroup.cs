/*
 * Holds rout Breps and, in a parallel list, each rout's area curve or engraving outline, kept in
 * the same order.
 */
using Rhino.FileIO;
using Rhino.Geometry;

namespace Cnc.Shared
{
    public class RoutGroup : BrepGroup
    {
        public CncCurveGroup CncCurveGroup = new CncCurveGroup();
        public RoutGroup(double tolerance) : base(tolerance){}

        public void Add(IRout rout)
        {
            Breps.Add(rout.Brep);
            CncCurveGroup.CncCurves.Add((rout is IRoutArea) ? ((IRoutArea)rout).CncCurveArea : ((IRoutEngraving)rout).Outline);
        }
    }
}
