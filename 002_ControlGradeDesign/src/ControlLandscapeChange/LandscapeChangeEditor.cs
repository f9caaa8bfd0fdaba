using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TopoLib;

namespace ControlLandscapeChange
{
    /// <summary>
    /// Works out the landscape change, how far the shown surfaces lie off their plane of best fit,
    /// and shows it on the map as a temporary raster layer.
    /// </summary>
    public class LandscapeChangeEditor : OverlayEditor
    {
        public const string LANDSCAPE_CHANGE_LAYER_NAME = "Landscape Change Layer (Temporary)";

        /// <summary>
        /// Set by the window while it closes, so a result that comes in late is not drawn.
        /// </summary>
        private volatile bool _isClosing;

        /// <summary>
        /// The number of the latest run; a run that finishes after a later one started is dropped.
        /// </summary>
        private int _latestRun;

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
            var run = ++_latestRun;
            var data = _data;
            Clear();
            data.ResultRasterStore = null;
            data.ResultBitmap = null;

            var surfaces = data.GetActiveRealSurfaces();
            if (surfaces.Count == 0)
            {
                MessageBoxHelper.ShowNonblocking("Please show the surface to measure.", "Landscape change");
                return;
            }
            var smoothingSteps = data.SmoothingSteps;
            var calculateAbovePlaneAsPositive = data.CalculateAbovePlaneAsPositive;

            RasterStore change = null;
            using (data.BusyStatus.Start("Calculating landscape change"))
            {
                try
                {
                    change = await Task.Run(() => CalculateChange(surfaces, smoothingSteps, calculateAbovePlaneAsPositive));
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e);
                }
            }

            if (_isClosing || run != _latestRun)
                return;
            if (change == null)
            {
                MessageBoxHelper.ShowNonblocking("The shown surfaces hold too few cells for a plane.", "Landscape change");
                return;
            }

            data.ResultRasterStore = change;
            var range = Math.Max(Math.Abs(change.ZStatistics.Minimum), Math.Abs(change.ZStatistics.Maximum));
            data.ResultBitmap = change.CreateBitmapUsingContinuousColors(new DataStatistics { Minimum = -range, Maximum = range });
            MapControl.AddRasterData(LANDSCAPE_CHANGE_LAYER_NAME, change.Envelope, data.ResultBitmap);
            MapControl.SetLayerOpacity(LANDSCAPE_CHANGE_LAYER_NAME, data.Opacity / 100.0);
        }

        /// <summary>
        /// How far the shown surfaces (combined, topmost first) lie off their plane of best fit,
        /// fitted after the smoothing passes, as Directional depressions measures against its
        /// strips; coloured from magenta (one side) through white to green (the other).
        /// </summary>
        public static RasterStore CalculateChange(List<ElevationLayerVariables> surfaces, int smoothingSteps, bool calculateAbovePlaneAsPositive)
        {
            var source = surfaces.Count > 1 ? ElevationLayerVariables.CombineSurfaces(surfaces) : surfaces[0];
            var nullValue = source.GridLayer.NullValue;
            var plane = source.GridLayer.ToRasterStore("Plane of best fit");
            plane.SetGrid(FitPlaneToGrid.GetPlaneOfBestFit(ElevationLayerVariables.Smooth(source.GridLayer.Grid, nullValue, smoothingSteps), out _, nullValue));
            var store = ElevationLayerVariables.CreateErrorFromPlaneMap(plane, source.GridLayer.ToRasterStore(), calculateAbovePlaneAsPositive, "Landscape change");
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
