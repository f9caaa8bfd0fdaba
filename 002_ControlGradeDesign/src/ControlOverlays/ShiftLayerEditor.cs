/*
 * Builds a temporary, shifted preview of the chosen surface on the map. UpdateAsync runs Shift off
 * the calling thread. Shift converts the surface's grid to a raster store, caching it per surface,
 * and snaps the requested offset to whole cells. It then clones the raster with a moved envelope,
 * stores it as ResultRasterStore and renders it with continuous colours. The bitmap is then added
 * as a named raster layer at the data's opacity. Opacity changes are applied to the existing
 * layer, while a new SurfaceLayer discards the result and the layer.
 */
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using CommonLib;
using CommonLib.HelperCode;
using Mapper;
using MapLib;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ControlOverlays
{
    public class ShiftLayerEditor : OverlayEditor
    {
        public const string SHIFTED_LAYER_NAME = "Shifted Surface Layer (Temporary)";
        /// <summary>
        /// Filled by Shift the first time each surface is shifted, so later shifts of the same
        /// surface skip the grid conversion.
        /// </summary>
        private readonly Dictionary<ElevationLayerVariables, MapLib.RasterStoreFast> _rasterStores
            = new Dictionary<ElevationLayerVariables, MapLib.RasterStoreFast>();

        public ShiftLayerEditor(MapControl mapper, ShiftLayerData layer) : base(mapper, layer)
        {
        }

        private ShiftLayerData _data => Layer as ShiftLayerData;

        public override void Update()
        {
            // The task is not awaited, so Update returns while the shift is still running.
            UpdateAsync();
        }

        public async Task UpdateAsync()
        {
            // CanApply is cleared for the whole run and set back at the end, also when no surface
            // is chosen.
            _data.CanApply = false;
            if (_data.SurfaceLayer != null)
            {
                using (_data.BusyStatus.Start("Shifting", false, TimeSpan.FromSeconds(0.5), 0, true))
                {
                    var shifted =
                        await Task.Run(() => Shift(_data, _rasterStores, MapControl));
                    if (shifted != null && MapControl != null)
                    {
                        MapControl.AddRasterData(SHIFTED_LAYER_NAME, _data.ResultRasterStore.Envelope, shifted);
                        // TemporaryOpacity is a percentage and the map takes a fraction: 100 gives
                        // 1.0, 40 gives 0.4.
                        MapControl.SetLayerOpacity(SHIFTED_LAYER_NAME, _data.TemporaryOpacity / 100);
                    }
                }
            }

            _data.CanApply = true;
        }

        public static BitmapSource Shift(ShiftLayerData data,
            Dictionary<ElevationLayerVariables, RasterStoreFast> rasterStores, MapControl mapControl = null)
        {
            // With a null dictionary the grid is converted on every call and nothing is cached.
            if (rasterStores == null || !rasterStores.TryGetValue(data.SurfaceLayer, out var rasterStore))
            {
                rasterStore = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
                rasterStores?.Add(data.SurfaceLayer, rasterStore);
            }

            BitmapSource resultBitmap = null;
            try
            {
                // Offsets are rounded to whole cells so the shifted grid stays aligned: ShiftByX
                // 2.6 with CellWidth 1 gives 3 columns and moves X by 3.0, and ShiftByY 0.4 with
                // CellHeight 1 gives 0 rows; Math.Round rounds halves to even, so 2.5 gives 2.
                var stepCols = (int) Math.Round(data.ShiftByX / rasterStore.CellWidth);
                var stepRows = (int)Math.Round(data.ShiftByY / rasterStore.CellHeight);
                var extent = rasterStore.Envelope;
                extent.X += stepCols * rasterStore.CellWidth;
                extent.Y += stepRows * rasterStore.CellHeight;
                // Cell values are copied unchanged; only the clone's envelope moves, which is what
                // shifts the surface.
                var shiftedStore = rasterStore.Clone();
                shiftedStore.Envelope = extent;
                // Stored before rendering so UpdateAsync and the close handler read this store's
                // envelope and grid.
                data.ResultRasterStore = shiftedStore;
                // Each bound falls back on its own, so a fixed minimum can be combined with the
                // raster's own maximum.
                var min = data.AltitudeMin;
                if (min == double.MaxValue)
                {
                    min = data.ResultRasterStore.ZStatistics.Minimum;
                }

                var max = data.AltitudeMax;
                if (max == double.MinValue)
                {
                    max = data.ResultRasterStore.ZStatistics.Maximum;
                }

                var stats = new DataStatistics() {Minimum = min, Maximum = max};
                resultBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(data.ResultRasterStore, stats);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                Console.WriteLine(e.Message);
            }

            return resultBitmap;
        }

        private void worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            var layer = Layer as ShiftLayerData;
            if (layer != null)
            {
                layer.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
            }
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            // Opacity is applied to the existing preview without shifting again.
            if (args.PropertyName == nameof(_data.TemporaryOpacity))
            {
                MapControl.SetLayerOpacity(SHIFTED_LAYER_NAME, _data.TemporaryOpacity / 100);
            }
            else if (args.PropertyName == nameof(_data.SurfaceLayer))
            {
                // A different surface invalidates the result; the null store makes the close
                // handler compute a fresh shift before creating a surface.
                _data.ResultRasterStore = null;
                MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowShiftLayerControls()
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }

        public void OnClosing()
        {
        }

        public void Calculate()
        {
            // Apply discards the previous result and preview layer first, so every click
            // recomputes from scratch.
            _data.ResultRasterStore = null;
            MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
            Update();
        }
    }
}
