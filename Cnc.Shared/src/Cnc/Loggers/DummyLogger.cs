/*
 * Implements IDebugLogger with methods that ignore their arguments, so code that takes a debug
 * logger can run without writing any debug geometry.
 */
using Cnc.Shared.Loggers;
using Rhino.Geometry;
using System.Collections.Generic;

namespace Cnc.Loggers
{
    public class DummyLogger : IDebugLogger
    {
        public void Log(IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        public void Log(Brep brep, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        public void Log(IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        public void Log(Curve curve, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        public void Log(Point3d point, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        public void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix)
        {
            //do nothing
        }

        /// <summary>
        /// Also a no-op; nothing is kept, so no previous layers exist to preserve.
        /// </summary>
        public void PreservePreviousLayers()
        {
            //do nothing
        }
    }
}
