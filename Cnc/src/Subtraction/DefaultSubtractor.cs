/*
 * Subtracts groups of rout breps from a stock brep in passes; Add must run first to set the stock
 * and the groups. Each pass takes the first valid solid from every group and subtracts them
 * together from FinalBrep. A non-solid result is repaired by exploding and rejoining, and the
 * tried breps are then removed from their groups. Passes repeat until no group holds a valid
 * solid, and breps from failed passes collect in Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

using Cnc.Shared;
using Cnc.Shared.Loggers;
using Cnc.Shared.Subtraction;

using static Cnc.Shared.CncExtensions;





namespace Cnc.Subtraction {



    public class DefaultSubtractor : ISubtractor {


        #region Fields

        protected Brep stock;
        protected List<RoutGroup> routGroups;
        protected readonly RhinoContext rhinoContext;
        protected readonly double tolerance;
        protected readonly IDebugLogger logger;

        #endregion






        #region ISubtractor Members

        public DefaultSubtractor(RhinoContext rhinoContext, double tolerance, IDebugLogger logger) { 
            this.rhinoContext = rhinoContext;
            this.tolerance = tolerance;
            this.logger = logger;
        }



        public Brep FinalBrep { get; private set; }
        /// <summary>
        /// This list is never cleared, so repeated runs on the same instance add to the count
        /// reported in the result.
        /// </summary>
        public List<Brep> Failed { get; private set; } = new List<Brep>();
            


        public void Add(Brep stock, IEnumerable<RoutGroup> routGroups) {
            this.stock = stock;
            this.routGroups = routGroups.ToList();
            // FinalBrep starts as the stock, so a run with no usable routs leaves the stock
            // unchanged.
            FinalBrep = stock;
        }



        public Result SubtractFromStock() {
            var loops = 0;

            // Using DO while loop so good nothing to do in the case of no routGropups
            do {

                loops++;


                #region Prepare the routGroups


                // Maps each chosen brep to its group index. For example, groups holding three and
                // one valid breps give two entries in pass one and one entry in each of passes two
                // and three.
                var routDict = new Dictionary<Brep, int>();

                for(var i=0; i<routGroups.Count(); i++) {

                    var routBreps = routGroups[i].Breps
                                                .Where(r => r.IsValidSolidBrep());

                    if(routBreps.ContainsValidItems()) {
                        // The dictionary cannot be the cleaner, because at the end
                        // we need the group itself to be able to remove failing ones
                        routDict.Add(routBreps.First(), i);
                    }
                }

                if(routDict.Count() == 0) {
                    // Nothing to do
                    break;
                }
                #endregion


                #region Subtraction

                var atLeastOneIsSuccess = false;
                var toSubtract = routDict.Keys.ToList();


                logger?.Log(FinalBrep, "SubGroup Subtraction loop #" + loops + " base");
                logger?.Log(routDict.Keys, "SubGroup Subtraction loop #" + loops + " routs");


          
                // This is called before the subtraction, so debug layers logged during it get new
                // names instead of reusing those from an earlier pass.
                logger?.PreservePreviousLayers();
                var results = FinalBrep.SubtractBrep(toSubtract, tolerance, logger);

                if(! results.ContainsValidItems())
                    return new Result(false, "No breps returned for the subtraction");

                var result = results.First();

                if(result.IsSolid) {
                    FinalBrep = result;
                    atLeastOneIsSuccess = true;
                }
                else {

                    // The result is split into pieces and rejoined; the pass counts as a success
                    // only if the rejoin gives a valid solid.
                    var exploded = result.NbExplode();
                    var brep = rhinoContext.RhinoJoin(exploded);
                    if(brep.IsValidSolidBrep()) {
                        FinalBrep = brep;
                        atLeastOneIsSuccess = true;
                    }
                }

                // To eliminate surfaces created by the boolean operation
                if(FinalBrep.IsValidSolidBrep())
                    FinalBrep = FinalBrep.NbMergeCoplanarFaces(tolerance, true);

                #endregion


                #region Postprocessing

                // Every tried brep is removed whether the pass worked or not, so the groups shrink
                // each pass. On failure all of them are recorded, because one joint subtraction
                // cannot show which rout caused it.
                foreach(var key in routDict.Keys) {
                    if(!atLeastOneIsSuccess)
                        Failed.Add(key);
                    routGroups[routDict[key]].Breps.Remove(key);
                }

                #endregion


            } while(routGroups.Any(jg=> jg.Breps.Count > 0));


            // Success is reported even when passes failed; failures show only in the count.
            return new Result(true, "Default subtractor succeeded with " + Failed.Count() + " failed routs");
        }



        #endregion
    }

}
