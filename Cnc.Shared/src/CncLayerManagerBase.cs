/*
 * Keeps the list of CNC layers and answers lookups on it, while a subclass does the creating and
 * deleting of layers. On construction it collects one instance of every ICncLayerValidator type
 * found in the loaded assemblies. Layer2CncLayer splits a layer name into lowercase words and lets
 * the first validator that accepts them build the CncLayer. The index getters map layer kinds to
 * the roles CncCurvePieceGrouper uses: area layers milled outside are the stock profile, those
 * milled inside are the inner profile, indeterminate ones are pockets, and engraving layers are
 * engravings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cnc.Shared
{
    public abstract class CncLayerManagerBase
    {
        protected readonly Settings settings;
        protected readonly ProtectedList<ICncLayerValidator> validators = new ProtectedList<ICncLayerValidator>();
        public ProtectedList<CncLayer> Layers = new ProtectedList<CncLayer>();

        protected CncLayerManagerBase(Settings settings)
        {
            // Validators are tried in the order they are found here, so when two of them accept a
            // name the earlier one wins.
            foreach(
                var item in
                    AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(s => GetTypesWithInterface(s))
                        .Where(p => p.GetInterfaces().Contains(typeof(ICncLayerValidator))))
            {
                var theCandidate = (ICncLayerValidator)Activator.CreateInstance(item);
                if(theCandidate != null)
                {
                    validators.Add(theCandidate);
                }
            }

            this.settings = settings;
        }

        public abstract bool CreateLayer(CncLayer layerToCreate, bool isVisible = true, CncLayer parentLayer = null);

        public abstract bool DeleteLayers(IEnumerable<CncLayer> layersToDelete);

        public int? GetProfileOutsideIndex()
        {
            // Only the first matching layer counts, so further outside-profile layers are never
            // used for the stock.
            var indices = Layers
                .Where(l => l.Representation == Representation.Area && l.MillingSide == MillingSide.Outside);
            return indices.ContainsValidItems() ? indices.First().Index : null;
        }

        public int? GetProfileInsideIndex()
        {
            // Only the first inside-milled area layer is returned, and null means there is none.
            var indices = Layers
                .Where(l => l.Representation == Representation.Area && l.MillingSide == MillingSide.Inside);
            return indices.ContainsValidItems() ? indices.First().Index : null;
        }

        public List<int> GetPocketIndices()
        {
            return (
                from l in Layers
                where l.Representation == Representation.Area && l.MillingSide == MillingSide.Indeterminate
                select l.Index).ToList();
        }

        public List<int> GetEngravingIndices()
        {
            return (
                from l in Layers
                where l.Representation == Representation.Engraving
                select l.Index).ToList();
        }

        public List<CncLayer> FindByPurpose(CncPurpose purpose)
        {
            return Layers.Where(l => l.Purpose == purpose).ToList();
        }

        public CncLayer FindByLayerIndex(int index)
        {
            var layers = Layers.Where(l => l.Index == index);
            return layers.ToList().Count == 0 ? null : layers.First();
        }

        public CncLayer FindByName(string layerName)
        {
            // The match ignores case; the first matching layer wins, and null means none matched.
            var formattedLayerName = layerName.ToLower();
            var layers = Layers.Where(l => l.Name.ToLower() == formattedLayerName);
            return layers.ToList().Count == 0 ? null : layers.First();
        }

        /// <summary>
        /// MillingSide.Unknown, the default, matches any side.
        /// </summary>
        public List<CncLayer> Find(Representation representation, BitType bitType, MillingSide millingSide = MillingSide.Unknown)
        {
            return Layers.Where(l =>
                l.Representation == representation && l.BitType == bitType
                    && (millingSide == MillingSide.Unknown || l.MillingSide == millingSide)).ToList();
        }

        public List<CncLayer> Find(Representation representation)
        {
            return Layers.Where(l =>
                l.Representation == representation).ToList();
        }

        protected IEnumerable<Type> GetTypesWithInterface(Assembly asm)
        {
            var it = typeof(ICncLayerValidator);
            return asm.GetLoadableTypes().Where(it.IsAssignableFrom).ToList();
        }

        protected CncLayer Layer2CncLayer(string layerName, int index, Settings settings, CncLayer cncParentLayer = null)
        {
            if(layerName.Length == 0)
            {
                return null;
            }

            // Normalise the name so we have strictly our layers in Rhino and nothing else
            var nameNormalised = layerName
                .Replace("(", " ")
                .Replace(")", " ")
                .ToLower();
            // Splitting on spaces and commas keeps empty entries. For example, "Pocket (10)"
            // becomes "pocket  10 " and then [pocket, "", 10, ""], and validators that count words
            // see those empty entries too.
            var nameParts = nameNormalised.Split(' ', ',').ToList();

            foreach(var v in validators)
            {
                CncLayer newLayer = null;
                // A validator that throws counts as not matching, and the next one is tried.
                try
                {
                    newLayer = v.ToCncLayer(nameParts, settings, cncParentLayer);
                }
                catch
                {
                    //ignored
                }

                if(newLayer == null)
                {
                    continue;
                }

                // The stored name keeps its original case and brackets; only the validators see
                // the normalised words.
                newLayer.Name = layerName;
                newLayer.Index = index;
                if(cncParentLayer != null)
                {
                    newLayer.ParentIndex = cncParentLayer.Index;
                }

                return newLayer;
            }

            return null;
        }
    }
}
