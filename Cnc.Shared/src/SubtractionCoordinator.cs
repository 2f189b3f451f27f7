/*
 * Runs stock-minus-rout subtractions for several pieces. AddGroup wraps a stock Brep and its
 * simple and complex routs into a SubtractionGroup keyed by guid. Every group shares the same
 * subtractors, tolerance and logger. Subtract then runs each group's own Subtract and collects
 * their info messages. Failed and FinalBreps gather results across groups in the order the groups
 * were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.FileIO;
using Rhino.Geometry;

namespace Cnc.Shared
{
    public class SubtractionCoordinator : ISubtractionCoordinator
    {
        # region Dependencies
        protected readonly List<Subtraction.ISubtractor> subtractors;
        protected readonly double tolerance;
        protected readonly Loggers.IDebugLogger logger;

        # endregion // Dependencies
        # region Output Accessors
        /// <summary>
        /// Deferred queries that read the groups at enumeration time, so they reflect the latest
        /// Subtract.
        /// </summary>
        public IEnumerable<Brep> Failed => subtractionGroups.SelectMany(g => g.Failed);
        public IEnumerable<Brep> FinalBreps => subtractionGroups.Select(g => g.FinalBrep);
        # endregion // Output Accessors
        protected readonly List<SubtractionGroup> subtractionGroups = new List<SubtractionGroup>();
        public SubtractionCoordinator(List<Subtraction.ISubtractor> subtractors,
            double tolerance,
            Loggers.IDebugLogger logger)
        {
            this.subtractors = subtractors;
            this.tolerance = tolerance;
            this.logger = logger;
        }

        public Result AddGroup(
            Brep stock,
            List<IRout> SimpleRouts,
            List<IRout> ComplexRouts,
            Guid guid)
        {
            // A guid can be added only once, so a repeat returns a failed Result and the first
            // group is kept.
            if(subtractionGroups.Any(g => g.Guid == guid))
            {
                return new Result(false, "Group has already been added to the subtraction coordinator");
            }

            subtractionGroups.Add(
                new SubtractionGroup(stock, SimpleRouts, ComplexRouts, guid, subtractors, tolerance, logger)
                );

            return new Result(true);
        }
        public Result Subtract(bool useRhinoContext = true)
        {
            // With no groups there is nothing to do, and the call succeeds with no messages.
            if (!subtractionGroups.ContainsValidItems())
            {
                return new Result(true);
            }

            List<string> msgs = new List<string>();

            // Groups run one after another. The first failure returns
            // at once, and the info from earlier groups is dropped.
            for (int i = 0; i < subtractionGroups.Count(); i++)
            {
                var result = subtractionGroups[i].Subtract();
                if (result.Success)
                {
                    msgs.AddRange(result.Info);
                }
                else { return result; }
            }

            return new Result(true, msgs);
        }
    }
}
