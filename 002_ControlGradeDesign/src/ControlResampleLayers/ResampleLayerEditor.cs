/*
 * Resamples the project's elevation layers to the pixel size in ResampleBy on a background worker,
 * skipping layers already at that size and layers whose SourceColorIsARGBByte is set. Update or
 * Calculate starts a run, and Calculate will not start one while _worker is set. Each new grid
 * goes back through ReportProgress to the UI thread, which swaps it into the matching layer and
 * refreshes its thumbnail. OnClosing sets _isClosing and asks the worker to cancel, so the
 * completion handler then skips the summary message and does not close the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlResampleLayers;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using ScriptableActions;
using SurfaceLib;
using SurfaceLib.HelperCode;
using static SurfaceLib.HelperCode.PlanarSmoothing;

#nullable enable

namespace ControlResampleLayers
{
    public class ResampleLayerEditor:OverlayEditor
    {
        private WindowResampleLayerControls? _controlWindow;

        /// <summary>
        /// Set by OnClosing and cleared by Update. While true, the completion handler returns
        /// before re-enabling Apply, showing the message or closing the window.
        /// </summary>
        private volatile bool _isClosing;

        /// <summary>
        /// Holds a value only from just before RunWorkerAsync until the completion handler clears
        /// it. Calculate uses it to block a second run, and OnClosing uses it to cancel.
        /// </summary>
        private BackgroundWorker? _worker;

        public ResampleLayerEditor(MapControl mapper, ResampleLayerData layer)
            : base(mapper, layer)
        {
        }

        public override void Update()
        {
            // Cleared here so a run started after an earlier close still reports its result and
            // closes the window.
            _isClosing = false;
            var data = (ResampleLayerData?) Layer;
            if (data?.ProjVars.ElevationLayers == null) return;
            resampleAllLayers(data);
        }


        private void resampleAllLayers(ResampleLayerData data)
        {
            // Apply stays disabled until the completion handler runs, and it stays disabled if the
            // window was closing.
            data.CanApply = false;
            var worker = new BackgroundWorker{WorkerSupportsCancellation=true,WorkerReportsProgress=true};
            data.BusyStatus.Start("Resizing surfaces");
            
            var count = 0;
            var sourceSurfaces = new List<ElevationLayerVariables>();
            try
            {
                // Chosen on the calling thread before the worker starts. If this query throws, the
                // list stays empty and the worker only sets PixelSizeMeters; because 0 equals 0,
                // the "all surfaces" message is then shown.
                sourceSurfaces = data.ProjVars.ElevationLayers
                    .OfType<ElevationLayerVariables>()
                    .Where(layer => layer.GridLayer.PixelSize != data.ResampleBy)
                    .Where(layer => !layer.SourceColorIsARGBByte)
                    .ToList();
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }

            worker.DoWork += (s, args) =>
            {
                foreach (var layer in sourceSurfaces)
                {
                    try
                    {
                        var oldPixelSize = layer.GridLayer.PixelSize;
                        var newGrid = layer.GridLayer.Resample(data.ResampleBy);
                        // If we are upscaling (resolution going up), smooth out the surface
                        // to make it look nicer
                        if (data.ResampleBy < oldPixelSize)
                        {
                            // The kernel is scaled from both sizes. For example, going from 2 m to
                            // 1 m gives a 1 m kernel with 3 m polyline and along-line distances.
                            newGrid.Grid = newGrid.Grid.SmoothField(newGrid.NullValue,
                                smoothingBy:
                                new SmoothingKernel(
                                    sizeMeters:data.ResampleBy,
                                    polylineSmoothingSizeMeters:oldPixelSize*1.5,
                                    alongLineDistanceMeters:oldPixelSize*1.5
                                    ));
                        }
                        // Counted only once its new grid is made, so a surface whose resample
                        // throws does not count toward the "re-sampled" total.
                        count++;
                        // The percentage comes from the successes so far: with 3 surfaces, the
                        // second success reports 66. The layer Id and its new grid travel to
                        // ProgressChanged, so the layer itself is only modified on the UI thread.
                        worker.ReportProgress((int)(100.0 * count / sourceSurfaces.Count), Tuple.Create(layer.Id, newGrid));

                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex);
                    }

                    // Check for a cancel
                    if (worker.CancellationPending)
                    {
                        // Cancellation is checked after each surface, so the current one finishes
                        // first. Returning here leaves the project's PixelSizeMeters unchanged.
                        return;
                    }
                }

                // Reached only when the loop ran to the end without cancelling, and it is set even
                // if some surfaces threw.
                data.ProjVars.PixelSizeMeters = data.ResampleBy;
            };
            worker.RunWorkerCompleted += (s, args) =>
            {
                data.BusyStatus.FinishAndResetCancelled();
                // Cleared before the closing check so that Calculate can start again and a later
                // OnClosing finds nothing to cancel.
                _worker = null;

                if (_isClosing) return;
                data.CanApply = true;
                var info = $"Successfully re-sampled {count} of {sourceSurfaces.Count} surfaces.";
                if (count == sourceSurfaces.Count)
                {
                    info = $"Successfully re-sampled all surfaces.";
                }

                MessageBoxHelper.ShowNonblocking(info);
                _controlWindow!.Close();
            };
            worker.ProgressChanged += (s, args) =>
            {
                data.BusyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                if (args.UserState != null)
                {
                    // UserState is the Tuple built in DoWork, holding the layer Id and its
                    // resampled grid. The layer is found by that Id.
                    var layer = (args.UserState as Tuple<int, SerializableGridLayer>)!;
                    var elevationLayerVariables = data.ProjVars.ElevationLayers
                        .Where(el => el.Id == layer.Item1)
                        .Cast<ElevationLayerVariables>()
                        .ToList()
                        .FirstOrDefault();
                    elevationLayerVariables!.GridLayer = layer.Item2;
                    elevationLayerVariables!.UpdateThumbview();
                }
            };

            // Stored before the run starts so that Calculate and OnClosing can see it.
            _worker = worker;
            worker.RunWorkerAsync();
        }


        public override void Clear()
        {
        }

        protected override void OnLayerPropertyChanged(object sender,PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender,args);
        }

        public override Window? CreateControlWindow()
        {
            // Kept so the completion handler can close this window once the run succeeds.
            return _controlWindow = new WindowResampleLayerControls{DataContext = Layer,Owner = ParentWindow};
        }

        public void OnClosing()
        {
            _isClosing = true;
            _worker?.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        public void Calculate()
        {
            // Ignores Apply while a run is still in progress.
            if (_worker != null) return;
            Update();
        }
    }
}
