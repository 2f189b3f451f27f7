/*
 * Holds the curves of one cut piece in a single list and sorts them on demand: areas on the
 * stock's layer are the stock, other areas are pockets, and curves that are not areas are
 * engravings. The stock constructor moves the stock's inner holes out into their own area entries
 * before adding the stock. It also records the stock layer that the three read-only views filter
 * on. GetFlattedCncCurveList then turns everything back into plain curves for output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    /// <summary>
    /// Groups one stock piece with its pockets and engravings; stock is told apart from pockets
    /// only by its layer index, so a pocket on the stock's outside-profile layer would be taken as
    /// stock. A group made without stock has no stock layer index.
    /// </summary>
    public class CncCurvePieceGroup : CncCurveGroup
    {
        private readonly int stockProfileOutsideIndex = -1;

        /// <summary>
        /// Rebuilt from CncCurves on every read, so each access runs the filter again.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<CncCurveArea> Pockets =>
            CncCurves.Where(cnc =>
                    cnc is CncCurveArea && cnc.LayerIndex != stockProfileOutsideIndex)
                .Cast<CncCurveArea>()
                .ToList()
                .AsReadOnly();

        public System.Collections.ObjectModel.ReadOnlyCollection<CncCurve> Engravings =>
            CncCurves.Where(cnc => !(cnc is CncCurveArea))
                .ToList()
                .AsReadOnly();

        /// <summary>
        /// Null when no area sits on the stock layer, as with the parameterless constructor, whose
        /// -1 index matches nothing unless an area was put on layer -1.
        /// </summary>
        public CncCurveArea Stock =>
            (CncCurveArea)CncCurves.FirstOrDefault(cnc => cnc is CncCurveArea && cnc.LayerIndex == stockProfileOutsideIndex);

        public CncCurvePieceGroup()
        {
        }

        public CncCurvePieceGroup(CncCurveArea stock, List<CncCurveArea> pockets = null, List<CncCurve> engravings = null)
        {
            // Each inner hole becomes its own area on InnersLayerIndex, which must then have a
            // value; the new area gets an empty Guid and no inners of its own.
            if (stock.Inners.ContainsValidItems())
            {
                var innersAsCncCurves = new List<CncCurve>();
                foreach(var inner in stock.Inners)
                {
                    innersAsCncCurves.Add(new CncCurveArea(
                        stock.InnersLayerIndex.Value,
                        inner,
                        Guid.Empty,
                        null,
                        null));
                }
                // Without clearing, GetFlattedCncCurveList would emit each hole twice, once from
                // Stock.Inners and once from the moved areas.
                stock.Inners = null;
                CncCurves.AddRange(innersAsCncCurves);
            }

            CncCurves.Add(stock);
            // Stock and Pockets filter on this index from here on, so the moved holes count as
            // pockets whenever their layer differs from the stock's.
            stockProfileOutsideIndex = stock.LayerIndex;

            pockets?.ForEach(p => AddPocket(p));
            engravings?.ForEach(e => AddEngraving(e));
        }

        public void AddPocket(CncCurveArea pocket)
        {
            CncCurves.Add(pocket);
        }

        public void AddEngraving(CncCurve engraving)
        {
            CncCurves.Add(engraving);
        }

        /// <summary>
        /// Output order is stock outline, stock holes, engravings, then each pocket outline
        /// followed by its holes. Outlines keep their Guid, but holes get a new Guid on every call,
        /// so two calls give different Guids for the same hole.
        /// </summary>
        public List<CncCurve> GetFlattedCncCurveList()
        {
            var cncCurves = new List<CncCurve>();

            if(Stock != null)
            {
                cncCurves.Add(new CncCurve(Stock.LayerIndex, Stock.Curve, Stock.Guid));
                // Normally empty for a group built from a stock, since the constructor cleared
                // these; the holes then come out through the pocket branch.
                if(Stock.Inners.ContainsValidItems())
                {
                    if(Stock.InnersLayerIndex != null)
                    {
                        for(var i = 0; i < Stock.Inners.Count(); i++)
                        {
                            cncCurves.Add(new CncCurve((int)Stock.InnersLayerIndex, Stock.Inners[i], Guid.NewGuid()));
                        }
                    }
                }
            }

            if(Engravings.ContainsValidItems())
            {
                cncCurves.AddRange(Engravings);
            }

            if(Pockets.ContainsValidItems())
            {
                for(var i = 0; i < Pockets.Count(); i++)
                {
                    cncCurves.Add(new CncCurve(Pockets[i].LayerIndex, Pockets[i].Curve, Pockets[i].Guid));
                    if(Pockets[i].Inners.ContainsValidItems())
                    {
                        // Pocket holes take the pocket's own layer index.
                        cncCurves.AddRange(Pockets[i].Inners.Select(pi =>
                            new CncCurve(Pockets[i].LayerIndex, pi, Guid.NewGuid())));
                    }
                }
            }

            return cncCurves;
        }
    }
}
