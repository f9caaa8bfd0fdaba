using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MapLib;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// The observable list of one kind of layers (a project's elevation, boundary, region or overlay
    /// layers). The first layer is the top one.
    /// </summary>
    [Serializable]
    public class LayerVariablesCollection : ObservableCollection<LayerVariables>
    {
        /// <summary>
        /// The shown (active) layers, in list order.
        /// </summary>
        public List<LayerVariables> GetActive()
        {
            return this.Where(l => l.IsActive).ToList();
        }

        /// <summary>
        /// The shown original and design surfaces, in list order.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return this.OfType<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        /// <summary>
        /// The selected layers, in list order.
        /// </summary>
        public List<LayerVariables> GetSelected()
        {
            return this.Where(l => l.IsSelected).ToList();
        }

        /// <summary>
        /// The shown elevation layers combined into one raster, upper layers winning where they
        /// overlap; without includeOverlays only the original and design surfaces. Null when none is
        /// shown.
        /// </summary>
        public RasterStoreFast GetVisibleElevations(bool includeOverlays = true)
        {
            var layers = this.OfType<ElevationLayerVariables>()
                .Where(l => l.IsActive && l.GridLayer != null && (includeOverlays || l.IsRealSurface))
                .ToList();
            return ElevationLayerVariables.CombineToRaster(layers);
        }

        /// <summary>
        /// Selects every layer. True if any layer's selection changed.
        /// </summary>
        public bool SelectAll()
        {
            return setSelection(l => true);
        }

        /// <summary>
        /// Selects the unselected layers and unselects the selected ones. True if there were layers.
        /// </summary>
        public bool InvertSelection()
        {
            return setSelection(l => !l.IsSelected);
        }

        /// <summary>
        /// Unselects every layer. True if any layer's selection changed.
        /// </summary>
        public bool ClearSelection()
        {
            return setSelection(l => false);
        }

        /// <summary>
        /// The first shown region layer, in list order, with a part containing the point (in UTM);
        /// part gets that part. Null (and part null) when the point is in no shown region.
        /// </summary>
        public RegionLayerVariables FindRegion(Point point, out RegionPolygon part)
        {
            return RegionLayerVariables.FindEnclosingRegion(point, this.OfType<RegionLayerVariables>(), true, out part);
        }

        private bool setSelection(Func<LayerVariables, bool> selected)
        {
            bool changed = false;
            foreach (var layer in this.ToList())
            {
                bool value = selected(layer);
                if (layer.IsSelected != value)
                {
                    layer.IsSelected = value;
                    changed = true;
                }
            }
            return changed;
        }
    }
}
