using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ControlLandscapeChange
{
    /// <summary>
    /// Works out the landscape change, the top active surface minus the active surface under it,
    /// and shows it on the map as a temporary raster layer.
    /// </summary>
    public class LandscapeChangeEditor : OverlayEditor
    {
        public const string LANDSCAPE_CHANGE_LAYER_NAME = "Landscape Change Layer (Temporary)";

        /// <summary>
        /// Set by the window while it closes, so a result that comes in late is not drawn.
        /// </summary>
        private volatile bool _isClosing;

        public LandscapeChangeEditor(MapControl mapper, LandscapeChangeData layer)
            : base(mapper, layer)
        {
        }

        private LandscapeChangeData _data => Layer as LandscapeChangeData;

        public override void Update()
        {
            _ = UpdateAsync();
        }

        public async Task UpdateAsync()
        {
            _isClosing = false;
            var data = _data;
            Clear();
            data.ResultRasterStore = null;
            data.ResultBitmap = null;

            var surfaces = data.GetActiveRealSurfaces();
            if (surfaces.Count < 2)
            {
                MessageBoxHelper.ShowNonblocking("Please show the two surfaces to compare: the later one on top of the earlier one.", "Landscape change");
                return;
            }
            var later = surfaces[0];
            var earlier = surfaces[1];

            RasterStore change = null;
            using (data.BusyStatus.Start("Calculating landscape change"))
            {
                try
                {
                    change = await Task.Run(() => CalculateChange(later, earlier));
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e);
                }
            }

            if (_isClosing)
                return;
            if (change == null)
            {
                MessageBoxHelper.ShowNonblocking("The two top surfaces do not overlap.", "Landscape change");
                return;
            }

            data.ResultRasterStore = change;
            var range = Math.Max(Math.Abs(change.ZStatistics.Minimum), Math.Abs(change.ZStatistics.Maximum));
            data.ResultBitmap = change.CreateBitmapUsingContinuousColors(new DataStatistics { Minimum = -range, Maximum = range });
            MapControl.AddRasterData(LANDSCAPE_CHANGE_LAYER_NAME, change.Envelope, data.ResultBitmap);
            MapControl.SetLayerOpacity(LANDSCAPE_CHANGE_LAYER_NAME, data.Opacity / 100.0);
        }

        /// <summary>
        /// The later surface minus the earlier one where both have data, coloured from magenta
        /// (lowered) through white to green (raised); null where they do not overlap.
        /// </summary>
        public static RasterStore CalculateChange(ElevationLayerVariables later, ElevationLayerVariables earlier)
        {
            var difference = ElevationLayerVariables.CreateDifferenceLayer(new[] { later }, new[] { earlier }, out _);
            if (difference == null)
                return null;

            var store = difference.GridLayer.ToRasterStore("Landscape change");
            var stats = store.ZStatistics;
            var range = Math.Max(Math.Abs(stats.Minimum), Math.Abs(stats.Maximum));
            store.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(range);
            store.ContinuousColorTable = new ContinuousColorTables(-range, range, store.ColorTableList, true);
            return store;
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(LANDSCAPE_CHANGE_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            if (args.PropertyName == nameof(LayerVariables.Opacity))
                MapControl.SetLayerOpacity(LANDSCAPE_CHANGE_LAYER_NAME, _data.Opacity / 100.0);
        }

        public override Window CreateControlWindow()
        {
            return new WindowLandscapeChange()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        public void OnClosing()
        {
            _isClosing = true;
        }
    }
}
