/*
 * Lets the user click a map point to seed a downhill flow-path calculation over a raster surface,
 * then draws the resulting paths as one vector layer. A Create-mode mouse-down checks that an
 * active non-plane surface gives an elevation at the click. It then stores the click as BasePoint,
 * loads the surface raster under it, derives a default seed spacing and executes the
 * CreateFlowPaths command. CalculateAsync smooths a copy of the raster once, keeps it in
 * SmoothedRasterStore until the smoothing step count or raster changes, traces paths on a worker
 * thread with the static CreateFlowPaths, and redraws through Update. OnClosing sets a flag that
 * blocks later calculations and cancels a running one.
 */
using ControlGradeDesign.HelperCode;
using ControlOverlays;
using CommonLib;
using CommonLib.HelperCode;
using static ControlOverlays.Commands;
using MapLib;
using MapLib.SurfaceCreation;
using Mapper;
using SurfaceLib.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ControlLayerManagement.Models;
using System.ComponentModel;
using System.Windows.Input;
using Shapes2DHelper;

namespace ControlFlowPath
{
    public class FlowPathEditor : OverlayEditor
    {
        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;


        public FlowPathOverlay data => Layer as FlowPathOverlay;
        /// <summary>
        /// Set by OnClosing and cleared by Update; while it is true, CalculateAsync returns at
        /// once.
        /// </summary>
        internal bool _isClosing;

        public FlowPathEditor(Mapper.MapControl mapper, FlowPathOverlay layer) : base(mapper, layer)
        {
        }


        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Clicks in any other edit mode are ignored here.
            if (EditMode != OverlayEditMode.Create)
                return;

            var geoLocation = e.location_Real;
            processMouseDown(geoLocation);

        }
        private void processMouseDown(Point geoLocation)
        {
            // A right click abandons creation by resetting CreateState, leaving the overlay data
            // untouched.
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                CreateState = 0;
                return;
            }

            var layers = data.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
            var layerVariablesTopSurface = ElevationLayerVariables.FindTopSurface(geoLocation, layers, true);
            double? elevation = null;
            // Plane surfaces are skipped, so the elevation stays null and the click is rejected
            // with a beep, like a click off every active surface.
            if (layerVariablesTopSurface != null && layerVariablesTopSurface.SurfaceType != ControlLayerManagement.Models.SurfaceType.Plane)
                elevation = layerVariablesTopSurface.GetElevation(geoLocation, true);

            if (elevation == null)
            {
                Beeper.Beep(400, 100);
                return;
            }


            // Leaving Create mode first means later clicks are ignored until creation is started
            // again.
            EditMode = OverlayEditMode.None;
            data.BasePoint = geoLocation;
            selectRasterBasedOnClickPoint();

            var count = data.SurfaceRasterStore.ZStatistics.Count;
            // The spacing grows with the square root of the cell count. For example, 1,000,000
            // cells give sqrt(400) = 20, and a cell width of 2 gives 40, which rounds to 50. Small
            // rasters are floored at 25.
            data.SeedPointGridSize = Math.Max(25, (Math.Sqrt(count / 2500.0) * data.SurfaceRasterStore.CellWidth).RoundToNearest(25));


            ControlOverlays.Commands.CreateFlowPaths.Execute(data, MapControl);
            data.CanApply = true;
            CreateState = 0;

        }


        public override void Update()
        {
            _isClosing = false;

            if (data.FlowPaths != null)
            {
                // Single-point paths are not drawn.
                var shapes = data.FlowPaths.Where(fp => fp.Count > 1).ToList();
                MapControl.SetVectorLayer(MapperLayerNameShapes, shapes, data.LineColor, data.LineThickness);
            }

            SetZIndex(ZIndex);

            // The thumbnail is not refreshed for the print editor or while a node is being
            // dragged.
            if (!_isPrintEditor && !IsDraggingNode)
                data.UpdateThumbview();
        }


        private void selectRasterBasedOnClickPoint()
        {
            var active = data.FindSurface(data.BasePoint);
            if (active == null)
                return;

            // A new raster makes any earlier smoothed copy stale, so it is dropped and
            // CalculateAsync rebuilds it.
            data.SurfaceRasterStore = active.GridLayer.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.TINtoCR);
            data.SmoothedRasterStore = null;

        }


        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);

        }
        public override void Clear()
        {
            MapControl.DeleteVectorLayer(MapperLayerNameShapes);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                // A new spacing only re-enables Apply and keeps the cached smoothed raster.
                case nameof(FlowPathOverlay.SeedPointGridSize):
                    data.CanApply = true;
                    return;
                // A new step count discards the smoothed raster so that the next calculation
                // smooths again.
                case nameof(FlowPathOverlay.PreprocessingSmoothingSteps):
                    data.SmoothedRasterStore = null;
                    data.CanApply = true;
                    return;
                // Style changes only redraw the existing paths and do not recalculate them.
                case nameof(FlowPathOverlay.LineColor):
                case nameof(FlowPathOverlay.LineThickness):
                    Update();
                    return;
            }
        }

        public override Window CreateControlWindow()
        {
            var window = new WindowFlowPath()
            {
                Overlay = Layer as FlowPathOverlay,
                Owner = ParentWindow,
            };
            return window;
        }

        public void OnClosing()
        {
            _isClosing = true;
            // Cancelling the busy status cancels the token that CalculateAsync passes to smoothing
            // and tracing.
            Layer.BusyStatus.Cancel();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Seeds a regular grid at flowGridSize spacing and lets each seed flow downhill to the
        /// raster edge. It merges the paths in an AutoDrainTree, smooths them, and simplifies each
        /// one with Douglas-Peucker at a tolerance of one cell width.
        /// </summary>
        public static List<List<Point>> CreateFlowPaths(Point clickPoint, RasterStoreFast raster, double flowGridSize, CancellationToken token = default(CancellationToken), ProgressChangedEventHandler progressChangedEventHandler = null)
        {
            var envelope = raster.Envelope;
            var spxc = (int)Math.Ceiling(envelope.Width / flowGridSize);
            var spyc = (int)Math.Ceiling(envelope.Height / flowGridSize);
            var count = spxc * spyc;
            // The offset aligns the seed grid with the click. For example, with envelope X 1000,
            // width 250, spacing 50 and click X 1120, spxc is 5, x0 is 20, and the seeds fall at
            // 1020, 1070, 1120, 1170 and 1220.
            var x0 = (clickPoint.X - envelope.X) % flowGridSize;
            var y0 = (clickPoint.Y - envelope.Y) % flowGridSize;

            var progress = 0;
            var p = 0;

            var tree = new AutoDrainTree();
            var paths = new ConcurrentBag<List<Point<int>>>();
            // Columns run in parallel, so paths reach the bag in no fixed order and p is counted
            // with Interlocked.
            Parallel.For(0, spxc, x =>
            {
                for (var y = 0; y < spyc; y++)
                {
                    var startPoint = new Point(envelope.X + x0 + x * flowGridSize, envelope.Y + y0 + y * flowGridSize);
                    var (interPx, _) = raster.TryFlowDownhillToEdge(raster.UTM2GridPoint_Obsolete(startPoint));
                    if (interPx.Count > 1)
                        paths.Add(interPx);
                    Interlocked.Increment(ref p);
                    // Seeding reports only 0 to 50 percent. For example, p = 40 of count 100
                    // reports 100*40/100/2 = 20.
                    if (100 * p / count / 2 >= progress)
                        progressChangedEventHandler.Report(progress = 100 * p / count / 2);

                    // A cancellation escapes Parallel.For wrapped in an AggregateException, which
                    // CalculateAsync filters on its inner exception.
                    token.ThrowIfCancellationRequested();

                }
                token.ThrowIfCancellationRequested();
            });

            tree.InsertMany(paths, raster, progressChangedEventHandler, token);

            var flowPaths = tree.ToSmoothedTree(0.3, raster.CellWidth).ToPaths().ToList();
            flowPaths = flowPaths.Select(r => LineSimplifier.DouglasPeuckerReduction(r, raster.CellWidth)).ToList();

            return flowPaths;
        }

        public async Task CalculateAsync()
        {
            if (_isClosing)
                return;
            data.FlowPaths = null;
            if (data.SurfaceRasterStore == null)
                selectRasterBasedOnClickPoint();

            var raster = data.SurfaceRasterStore;

            // Asks for confirmation when the cell count divided by the spacing exceeds 10000. For
            // example, 1,000,000 cells at spacing 50 give 20000. If the user declines, nothing is
            // redrawn and FlowPaths stays null.
            if (raster != null && raster.ZStatistics.Count / data.SeedPointGridSize > 10000)
            {
                var result = MessageBoxHelper.Show("Your selection will likely created a lot of lines, which can slow down the program. Are you sure you want to continue? Increase the Flow Source Spacing to reduce the number of lines", "Warning", MessageBoxButton.OKCancel);
                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }


            using (data.BusyStatus.Start("Calculating", true, TimeSpan.Zero))
            {

                // With no raster under the base point, the drawn layer is removed inside the busy
                // scope.
                if (raster == null)
                {
                    Clear();
                    return;
                }
                await Task.Run(() =>
                {
                    try
                    {

                        if (data.SmoothedRasterStore == null)
                        {
                            data.BusyStatus.BusyIndicatorText = "Calculating : Smoothing Surface";
                            using (data.BusyStatus.Start("Creating Smoothed Surface"))
                            {
                                // Smoothing runs on a clone, so SurfaceRasterStore keeps the
                                // unsmoothed grid for later smoothing with other step counts.
                                data.SmoothedRasterStore = raster.Clone().ApplyGridSmooth(data.PreprocessingSmoothingSteps, cancellationToken: data.BusyStatus.CancellationToken);
                            }
                        }
                        // Apply is disabled before tracing. Only an unexpected error re-enables
                        // it. A cancellation leaves it disabled and FlowPaths null.
                        data.CanApply = false;
                        data.BusyStatus.BusyIndicatorText = "Calculating flow paths";
                        data.FlowPaths = CreateFlowPaths(data.BasePoint, data.SmoothedRasterStore, data.SeedPointGridSize, data.BusyStatus.CancellationToken, data.BusyStatus.ProgressChangedEventHandler);

                    }
                    catch (OperationCanceledException)
                    {

                    }
                    catch (AggregateException e) when (e.InnerException is OperationCanceledException)
                    {

                    }
                    catch (Exception e)
                    {

                        data.CanApply = true;
                        Telemetry.TrackException(e);
                        System.Windows.MessageBox.Show(e.Message, "Flow Paths");
                    }
                });
                // This runs after any outcome of the worker, including cancellation or error.
                // Update then skips the vector layer if FlowPaths is still null.
                CacheUtil.CacheValues(data);
                data.BusyStatus.BusyIndicatorText = "Drawing on the surface";
                Update();
            }
        }

      

    }
}
