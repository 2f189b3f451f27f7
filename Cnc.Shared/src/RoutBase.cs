/*
 * Shared base for routs. It stores Depth, tolerance, the logger and an optional maxBladeHeight (0
 * when omitted), and exposes the Brep that each subclass's Make3d sets. Dispose releases that
 * Brep, so callers still holding it must not use it afterwards.
 */
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Cnc.Shared
{
    public abstract class RoutBase : IRout
    {
        public Brep Brep { get; protected set; }
        public double Depth { get; private set; }
        # region Constants

        protected double tolerance;

        // blade height accounting for shaft
        protected double maxBladeHeight;

        protected const double shaftRadius = 3.175; 

        # endregion // Constants
        protected Loggers.IDebugLogger logger;
        public RoutBase(double depth, double tolerance, Loggers.IDebugLogger logger, double maxBladeHeight = 0)
        {
            Depth = depth;
            this.maxBladeHeight = maxBladeHeight;
            this.tolerance = tolerance;
            this.logger = logger;
        }
               public abstract Result Make3d();
        # region Utils
        /// <summary>
        /// Disposes the Brep when Make3d set one.
        /// </summary>
        public void Dispose()
        {
            Brep?.Dispose();
        }
        # endregion
    }
}
