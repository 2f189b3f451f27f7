/*
 * Holds CncLayers as a flat in-memory list built from layer names and numbered by position. New
 * layers are appended with the next unused index, and layers are removed by name.
 */
using Cnc.Shared;
using System.Collections.Generic;
using System.Linq;
namespace Cnc
{
	public class CncLayerManagerSimple : CncLayerManagerBase
	{
		public CncLayerManagerSimple(IEnumerable<string> layerNames, Settings settings) : base(settings)
		{
			// Duplicate names are dropped first, so each name gets one layer and the indices run
			// from 0 to n-1.
			var distinctLayerNames = layerNames.Distinct().ToList();
			for( int i = 0; i < distinctLayerNames.Count(); i++)
			{
				Layers.Add(Layer2CncLayer(distinctLayerNames[i], i, settings));
			}
		}

		/// <summary>
		/// With no layers the max is null, which gives index 0. A parent only sets ParentIndex; the
		/// layer is still appended to the same flat list.
		/// </summary>
		public override bool CreateLayer(CncLayer layerToCreate, bool isVisible = true, CncLayer parentLayer = null)
		{
			// The new layer's index is one past the highest index in use, so it stays unique after
			// layers have been removed.
			layerToCreate.Index = (Layers.Max(l => l?.Index) ?? -1) + 1;
			if (parentLayer != null)
			{
				layerToCreate.ParentIndex = parentLayer.Index;
			}
			Layers.Add(layerToCreate);
			return true;
		}

		public override bool DeleteLayers(IEnumerable<CncLayer> layersToDelete)
		{
			// Names match ignoring case. The matches are copied with ToList before removal,
			// because removing from Layers while enumerating it would throw.
			foreach (var l in Layers.Where(l => layersToDelete.Any(ltd => ltd.Name.Equals(l.Name, System.StringComparison.InvariantCultureIgnoreCase))).ToList())
			{
				Layers.Remove(l);
			}
			return true;
		}
	}
}
