/*
 * Manages the numbered debug layers shared by the debug loggers. Construction deletes layers
 * tagged with the debug purpose and creates a fresh parent layer. UpsertDebugLayer maps each
 * caller name to one numbered child layer under that parent, and PreservePreviousLayers forgets
 * that mapping so later logs go to new layers.
 */
using Cnc.Shared;
using Cnc.Shared.Loggers;

using Rhino.Geometry;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;



namespace Cnc.Loggers {
    public abstract class DebugDisplayBase : IDebugLogger {

        #region Fields

        private readonly CncLayerManagerBase lm;
        /// <summary>
        /// Keys are lower-cased caller names and values are the full numbered layer names, so names
        /// that differ only in case share one layer.
        /// </summary>
        protected readonly ConcurrentDictionary<string, string> debugLayerNames = new ConcurrentDictionary<string, string>();

        protected int counter = 0;
        protected readonly int LayerNumberDigits;

        protected Color defaultColour;
        protected bool defaultVisibility;

        protected CncLayer parentLayer;
        #endregion




        public DebugDisplayBase(CncLayerManagerBase lm, Color defaultColour, int layerNumberDigits = 2, bool defaultVisibility = false) {
            this.lm = lm;
            LayerNumberDigits = layerNumberDigits;
            this.defaultColour = defaultColour;
            this.defaultVisibility = defaultVisibility;

            // Any failure while clearing old layers or creating the parent is swallowed; if it
            // happens before the parent is built, parentLayer stays null.
            try {
                var oldDebugLayers = lm.FindByPurpose(CncPurpose.Debug);
                lm.DeleteLayers(oldDebugLayers);

                parentLayer = new CncLayer {
                    Name = Settings.DebugParentLayerName,
                    Purpose = CncPurpose.Debug,
                    Colour = this.defaultColour
                };

                lm.CreateLayer(parentLayer, defaultVisibility, null);
            }
            catch {
            }
        }




        /// <summary>
        /// Clearing the cache leaves existing layers alone. The next log under a known name gets a
        /// new counter number, so the earlier layer keeps its objects.
        /// </summary>
        public void PreservePreviousLayers() {
            debugLayerNames.Clear();
        }




        #region ILogger Members

        public abstract void Log(IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix);


        public abstract void Log(Brep brep, string layerNameWithoutDebugPrefix);


        public abstract void Log(IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix);


        public abstract void Log(Curve curve, string layerNameWithoutDebugPrefix);


        public abstract void Log(Point3d point, string layerNameWithoutDebugPrefix);


        public abstract void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix);

        #endregion


        protected CncLayer UpsertDebugLayer(string layerNameWithoutDebugPrefix) {

            string layerName;
            var key = layerNameWithoutDebugPrefix.ToLower();
            if(debugLayerNames.ContainsKey(key)) {
                layerName = debugLayerNames[key];
            }
            else {
                counter++;
                // For example, thread 7, counter 3 and two digits with the name Holes give "T7 03
                // Holes".
                layerName = String.Join(" ", "T" + Thread.CurrentThread.ManagedThreadId, counter.ToString("D" +LayerNumberDigits), layerNameWithoutDebugPrefix);
                // If another thread added the same key first, its name wins and this counter value
                // goes unused.
                layerName = debugLayerNames.GetOrAdd(key, layerName);
            }

            // Looks among existing debug layers for an exact name match, so a layer made earlier
            // is reused rather than duplicated.
            var layer = lm.FindByPurpose(CncPurpose.Debug).Where(l => l.Name.Equals(layerName)).ToList();
            CncLayer returnLayer;
            if(layer.ContainsValidItems()) {
                returnLayer = layer.First();
            }

            else {
                returnLayer = new CncLayer {
                    Name = layerName,
                    Purpose = CncPurpose.Debug,
                    Colour = defaultColour
                };
                lm.CreateLayer(returnLayer, defaultVisibility, parentLayer);
            }
            return returnLayer;
        }
    }

}
