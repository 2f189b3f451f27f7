/*
 * Writes debug geometry into the live Rhino document. Each Log overload gets a numbered debug
 * layer from the base class's UpsertDebugLayer and adds the breps, curves or points to the
 * document's object table on that layer. Layer naming, caching and cleanup all happen in the base
 * class; this class only writes to the document.
 */
using Cnc.Shared;
using Cnc.Shared.Loggers;

using Rhino.DocObjects;
using Rhino.Geometry;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;




namespace Cnc.Loggers {
    public class DebugDisplay : DebugDisplayBase {

        /// <summary>
        /// Gives access to the document that receives every logged object; it is set once in the
        /// constructor.
        /// </summary>
        private RhinoContext RhinoContext { get; }




        /// <summary>
        /// Construction passes to the base first, so old debug layers are removed and the parent
        /// layer is created before this instance can log anything.
        /// </summary>
        public DebugDisplay(RhinoContext rhinoContext, CncLayerManagerBase lm, Color defaultColour, int layerNumberDigits = 2, bool defaultVisibility = false) : base(lm, defaultColour, layerNumberDigits, defaultVisibility) {
            RhinoContext = rhinoContext;
        }



        #region ILogger Members

        /// <summary>
        /// The layer is looked up only when there is something to add, so an input that fails the
        /// check creates no layer and uses no counter number.
        /// </summary>
        public override void Log(IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix) {
            if(breps.ContainsValidItems()) {
                var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
                breps.ToList().ForEach(b =>
                    RhinoContext.Doc.Objects.AddBrep(b, new ObjectAttributes { LayerIndex = layer.Index })
                );
            }
        }


        public override void Log(Brep brep, string layerNameWithoutDebugPrefix) {
            if(brep != null) {
                var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
                RhinoContext.Doc.Objects.AddBrep(brep, new ObjectAttributes { LayerIndex = layer.Index });
            }
        }


        public override void Log(IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix) {
            if(curves.ContainsValidItems()) {
                var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
                curves.ToList().ForEach(c =>
                    RhinoContext.Doc.Objects.AddCurve(c, new ObjectAttributes { LayerIndex = layer.Index })
                );
            }
        }


        public override void Log(Curve curve, string layerNameWithoutDebugPrefix) {
            if(curve != null) {
                var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
                RhinoContext.Doc.Objects.AddCurve(curve, new ObjectAttributes { LayerIndex = layer.Index });
            }
        }


        /// <summary>
        /// Point3d is a value type, so this overload has no null check and always gets a layer and
        /// adds one point.
        /// </summary>
        public override void Log(Point3d point, string layerNameWithoutDebugPrefix) {
            var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
            RhinoContext.Doc.Objects.AddPoint(point, new ObjectAttributes { LayerIndex = layer.Index });
        }


        public override void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix) {
            if(points.ContainsValidItems()) {
                var layer = UpsertDebugLayer(layerNameWithoutDebugPrefix);
                points.ToList().ForEach(p =>
                    RhinoContext.Doc.Objects.AddPoint(p, new ObjectAttributes { LayerIndex = layer.Index })
                );
            }
        }

        #endregion
    }

}
