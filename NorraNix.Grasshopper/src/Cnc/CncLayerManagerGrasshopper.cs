/*
 * Keeps the CNC layer set as an in-memory list for Grasshopper rather than in a Rhino document.
 * The constructor turns each distinct layer name into a CncLayer, CreateLayer only appends, and
 * DeleteLayers removes every held layer whose name matches one to delete, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cnc.Shared;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using ObjectAttributes = Rhino.DocObjects.ObjectAttributes;

namespace Cnc
{
    public class CncLayerManagerGrasshopper : CncLayerManagerBase
    {
        public CncLayerManagerGrasshopper(List<String> layerNames, Settings settings) : base(settings)
        {
            // Duplicates are dropped before indexing, so the index handed to Layer2CncLayer is the
            // position among distinct names. A name that converts to null is skipped but still
            // uses up its index.
            var lnames = layerNames.Distinct().ToList();
            for (int i = 0; i < lnames.Count(); i++)
            {
                var cncLayer = Layer2CncLayer(lnames[i], i, settings);
                if (cncLayer != null)
                    Layers.Add(cncLayer);
            }
        }

        public override bool CreateLayer(CncLayer layerToCreate, bool isVisible = true, CncLayer parentLayer = null)
        {
            Layers.Add(layerToCreate);
            return true;
        }

        public override bool DeleteLayers(IEnumerable<CncLayer> layersToDelete)
        {
            // The matches are copied with ToList first so the loop does not enumerate Layers while
            // removing from it.
            foreach (var l in Layers.Where(l => layersToDelete.Any(ltd => ltd.Name.Equals(l.Name, StringComparison.InvariantCultureIgnoreCase))).ToList())
            {
                Layers.Remove(l);
            }

            return true;
        }
    }
}
