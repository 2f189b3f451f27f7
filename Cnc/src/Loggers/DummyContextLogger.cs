/*
 * Records logged geometry in memory instead of in a document. Each Log overload stores its items
 * as objects in LayerNames under the caller's name, so the results can be read back without a
 * Rhino document.
 */
using Cnc.Shared;
using Cnc.Shared.Loggers;

using Rhino.Geometry;

using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Loggers {
    public class DummyContextLogger : IDebugLogger {


        /// <summary>
        /// Keys are case-sensitive, unlike the lower-cased keys in DebugDisplayBase. TryAdd keeps
        /// the first list stored for a name, so a later log under the same name is dropped.
        /// </summary>
        public readonly ConcurrentDictionary<string, List<object>> LayerNames = new ConcurrentDictionary<string, List<object>>();
        public RhinoContext RhinoContext { get; }



        public DummyContextLogger(RhinoContext rhinoContext) { 
            RhinoContext = rhinoContext;
        }




        #region ILogger Members

        public void Log(IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix) {
            if(breps.ContainsValidItems()) {
                // A fresh list is built from the input, so later changes to the caller's
                // collection do not alter the stored entry.
                LayerNames.TryAdd(layerNameWithoutDebugPrefix, breps?.ToList().Cast<object>().ToList());
            }
        }

        public void Log(Brep brep, string layerNameWithoutDebugPrefix) {
            if(brep != null) {
                LayerNames.TryAdd(layerNameWithoutDebugPrefix, new List<object>() { brep});
            }
        }

        public void Log(IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix) {
            if(curves.ContainsValidItems()) {
                LayerNames.TryAdd(layerNameWithoutDebugPrefix, curves?.ToList().Cast<object>().ToList());
            }
        }

        public void Log(Curve curve, string layerNameWithoutDebugPrefix) {
            if(curve != null) {
                LayerNames.TryAdd(layerNameWithoutDebugPrefix, new List<object>() { curve });
            }
        }

        public void Log(Point3d point, string layerNameWithoutDebugPrefix) {
            LayerNames.TryAdd(layerNameWithoutDebugPrefix, new List<object>() { point });
        }

        public void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix) {
            if(points.ContainsValidItems()) {
                LayerNames.TryAdd(layerNameWithoutDebugPrefix, points?.ToList().Cast<object>().ToList());
            }
        }


        /// <summary>
        /// No layers exist here, so there is nothing to preserve; the call is accepted and ignored.
        /// </summary>
        public void PreservePreviousLayers() {
            return;
        }
        #endregion
    }
}
