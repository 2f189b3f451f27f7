/*
 * Keeps the base manager's Layers list in step with the Rhino document's layer table. Initialise
 * builds CncLayer entries from the document, top-level layers first so that sublayers can find
 * their parent among the entries already built. CreateLayer and DeleteLayers change the document
 * first and then the list. An entry joins Layers only once Rhino has given it an index, and leaves
 * only when its purge succeeded.
 */
using Cnc.Shared;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc
{
    public class CncLayerManagerRhino : CncLayerManagerBase
    {
        protected readonly RhinoDoc doc;


        public CncLayerManagerRhino(RhinoDoc doc, Settings settings) : base(settings)
        {
            this.doc = doc;
        }

        /// <summary>
        /// If building any top-level entry throws, a failed Result naming that layer is returned,
        /// and entries added before it stay in Layers. A null from Layer2CncLayer skips the layer.
        /// </summary>
        public Result Initialise(double? maxDepth = null)
        {
            //Processes only primary layers first
            foreach (var doclayer in doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Guid.Empty))
            {
                try
                {
                    var layer = Layer2CncLayer(doclayer.Name, doclayer.Index, settings);
                    if (layer != null)
                        Layers.Add(layer);
                }
                catch (Exception ex)
                {
                    return new Result(false, $"Error with processing layer {doclayer.Name} exception: {ex.Message}");
                }
            }

            // Caps the depth of top-level entries only, since sublayers are not built yet. With
            // maxDepth 18, a layer at 25 drops to 18 and one at 12 stays at 12.
            if (maxDepth.HasValue)
            {
                foreach (var layer in Layers)
                {
                    var thicknessLayer = layer.DepthFromTop;
                    if (thicknessLayer > maxDepth & maxDepth.HasValue)
                        layer.DepthFromTop = maxDepth.Value;
                }
            }

            //Process secondary layers second
            foreach (var doclayer in doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId != Guid.Empty))
            {
                // Sublayers whose parent has no entry in Layers are skipped. This loop has no
                // catch, so an exception here reaches the caller rather than becoming a failed
                // Result.
                var parentLayer = FindByLayerIndex(doc.Layers.Find(doclayer.ParentLayerId, true, -2147483647));
                if (parentLayer != null)
                {
                    var layer = Layer2CncLayer(doclayer.Name, doclayer.Index, settings, parentLayer);
                    if (layer != null)
                        Layers.Add(layer);
                }

            }

            return new Result(true);
        }
        /// <summary>
        /// Returns false when Rhino gives a negative index or anything throws. The entry takes its
        /// document index and joins Layers before visibility and parent are set.
        /// </summary>
        public override bool CreateLayer(CncLayer layerToCreate, bool isVisible = true, CncLayer parentLayer = null)
        {
            try
            {
                var layerIndex = doc.Layers.Add(layerToCreate.Name, layerToCreate.Colour); //Add new layer with name and colour

                if (layerIndex < 0)
                {
                    //Failed to create layer already exists
                    return false;
                }
                layerToCreate.Index = layerIndex;
                Layers.Add(layerToCreate); //Add layer to good layers

                bool amended = false;
                var layer = doc.Layers[layerToCreate.Index];
                if (!isVisible)
                {
                    layer.IsVisible = isVisible;
                    amended = true;
                }
                if (parentLayer != null)
                {
                    // The parent is looked up by its entry's Index, so it must already exist in
                    // the document table.
                    layer.ParentLayerId = doc.Layers[parentLayer.Index].Id;
                    amended = true;
                }

                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Purges in three passes so children go before their parents. First come layers outside
        /// the delete set whose direct parent is in it, then sublayers in the set, then top-level
        /// layers in the set. Only layers whose purge returned true leave Layers, and any exception
        /// returns false.
        /// </summary>
        public override bool DeleteLayers(IEnumerable<CncLayer> layersToDelete)
        {
            try
            {
                List<CncLayer> layersDeleted = new List<CncLayer>();
                #region Kid layers first
                foreach (var kidLayer in Layers.Where(l => !layersToDelete.Any(ltd => ltd.Index == l.Index)))
                {
                    if (kidLayer.ParentIndex.HasValue)
                    {
                        if (layersToDelete.Any(ltd => ltd.Index == kidLayer.ParentIndex))
                        {
                            if (doc.Layers.Purge(kidLayer.Index, true))
                                layersDeleted.Add(kidLayer);
                        }
                    }
                }
                foreach (var layer in layersToDelete.Where(ltd => ltd.ParentIndex.HasValue))
                {
                    if (doc.Layers.Purge(layer.Index, true))
                        layersDeleted.Add(layer);
                }
                #endregion
                foreach (var layer in layersToDelete.Where(ltd => !ltd.ParentIndex.HasValue))
                {
                    if (doc.Layers.Purge(layer.Index, true))
                        layersDeleted.Add(layer);
                }


                foreach (var layerDeleted in layersDeleted)
                {
                    Layers.Remove(layerDeleted);
                }
                return true;
            }
            catch
            {
                return false;

            }

        }

    }
}
