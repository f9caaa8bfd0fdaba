/*
 * Provides a WPF tab control with four layer tab items for boundaries, elevations, regions and
 * guides (shown as the overlays tab), and exposes each item and its parameter data. Initialize
 * tags each parameter set with its category and then fills it from the cache, while
 * InitializeForProject swaps in layer lists supplied by a loaded project. RestoreFromCache and
 * SaveToCache build the same per-category key from the data type name plus a suffix, so the two
 * must stay in step. The parameter accessors use null-conditional access, so they yield null until
 * InitializeComponent has created the named items.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using GongSolutions.Wpf.DragDrop;
using System.Windows;
using System.Windows.Controls;

namespace ControlLayerManagement
{
    /// <summary>
    /// Interaction logic for LayersTabControl.xaml
    /// </summary>
    public partial class LayersTabControl : TabControl
    {
        /// <summary>
        /// Each suffix is appended to "LayersTabItemData" to form a cache key, for example
        /// "LayersTabItemData_boundaries"; changing one alters the key that both save and restore
        /// use.
        /// </summary>
        private const string BOUNDARY_SUFFIX = "_boundaries";
        private const string REGION_SUFFIX = "_regions";
        private const string ELEVATION_SUFFIX = "_elevations";
        private const string GUIDES_SUFFIX = "_guides";
        /// <summary>
        /// Defaults to 1 metre per pixel; nothing in this class passes the value on to the child
        /// tab items.
        /// </summary>
        public static readonly DependencyProperty PixelSizeMetersProperty =
            DependencyProperty.Register(nameof(PixelSizeMeters), typeof(double), typeof(LayersTabControl), new PropertyMetadata(1d));

        public LayersTabControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the Layer Tab Control. This method is typically called at the start of the program.
        /// </summary>
        public void Initialize()
        {
            // The guides parameter set is tagged as Overlays, matching the OverlaysTabItem
            // accessor; the types are set before the cache restore runs.
            BoundariesParameters.ItemType = TabItemType.Boundaries;
            ElevationParameters.ItemType = TabItemType.Elevations;
            RegionsParameters.ItemType = TabItemType.Regions;
            GuidesParameters.ItemType = TabItemType.Overlays;
            //  Fills  the lists with values retreived from cache
            RestoreFromCache();
        }

        /// <summary>
        /// Initializes the Layer Tab Control with the given boundaries, elevations, regions, and guides.
        /// This method is typically called when loading a project.
        /// </summary>
        /// <param name="boundaries"></param>
        /// <param name="elevations"></param>
        /// <param name="regions"></param>
        /// <param name="guides"></param>
        public void InitializeForProject(LayerVariablesCollection boundaries, LayerVariablesCollection elevations, LayerVariablesCollection regions, LayerVariablesCollection guides)
        {
            // Assigns the project's collections directly, without reading the cache, and replaces
            // whatever lists Initialize loaded earlier.
            BoundariesParameters.LayerList = boundaries;
            ElevationParameters.LayerList = elevations;
            RegionsParameters.LayerList = regions;
            GuidesParameters.LayerList = guides;
        }

        public void RestoreFromCache()
        {
            // Each call fills the existing parameter object in place under its category key; a
            // null parameter set results if the tab item is not yet created.
            CacheUtil.PopulateFromCache<LayersTabItemData>(BoundariesParameters, nameof(LayersTabItemData) + BOUNDARY_SUFFIX);
            CacheUtil.PopulateFromCache<LayersTabItemData>(RegionsParameters, nameof(LayersTabItemData) + REGION_SUFFIX);
            CacheUtil.PopulateFromCache<LayersTabItemData>(ElevationParameters, nameof(LayersTabItemData) + ELEVATION_SUFFIX);
            CacheUtil.PopulateFromCache<LayersTabItemData>(GuidesParameters, nameof(LayersTabItemData) + GUIDES_SUFFIX);
        }

        public void SaveToCache()
        {
            // Uses the same keys as RestoreFromCache so that a later restore finds these saved
            // values.
            CacheUtil.SaveCachableValues(BoundariesParameters, nameof(LayersTabItemData) + BOUNDARY_SUFFIX);
            CacheUtil.SaveCachableValues(RegionsParameters, nameof(LayersTabItemData) + REGION_SUFFIX);
            CacheUtil.SaveCachableValues(ElevationParameters, nameof(LayersTabItemData) + ELEVATION_SUFFIX);
            CacheUtil.SaveCachableValues(GuidesParameters, nameof(LayersTabItemData) + GUIDES_SUFFIX);
        }

        /********************** properties **********************/

        /// <summary>
        /// The size of a pixel in meters for control/elevation rasters.
        /// </summary>
        public double PixelSizeMeters
        {
            get => (double)GetValue(PixelSizeMetersProperty);
            set => SetValue(PixelSizeMetersProperty, value);
        }

        public LayersTabItem BoundariesTabItem => layerstabitemBoundaryLayers;
        /// <summary>
        /// Returns null rather than throwing when the named element has not been created yet.
        /// </summary>
        public LayersTabItemData BoundariesParameters => layerstabitemBoundaryLayers?.Parameters;

        public LayersTabItem ElevationsTabItem => layerstabitemElevationLayers;
        public LayersTabItemData ElevationParameters => layerstabitemElevationLayers?.Parameters;

        public LayersTabItem RegionsTabItem => layerstabitemRegionLayers;
        public LayersTabItemData RegionsParameters => layerstabitemRegionLayers?.Parameters;

        /// <summary>
        /// The overlays tab item and the guides parameters refer to the same element under two
        /// names.
        /// </summary>
        public LayersTabItem OverlaysTabItem => layerstabitemGuideLayers;
        public LayersTabItemData GuidesParameters => layerstabitemGuideLayers?.Parameters;
    }
}
