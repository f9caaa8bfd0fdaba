/*
 * Edits a contour bank layer on the map and keeps its derived results current. It draws start
 * lines, stop lines, their draggable nodes, contour paths, stop markers, profile indicators and
 * water labels, and turns mouse clicks and drags into vertex insert, move and delete commands.
 * Layer changes reach layerPropertyChangedRecursive as dotted property paths. That handler routes
 * them to DispatcherTimer debouncers, which re-apply the sweep design on the thread pool,
 * recompute rainfall accumulations and section hydraulics, and refresh the statistics text. The
 * recursive subscription and the cancellation sources exist only between OnControlWindowLoaded and
 * OnControlWindowClosing, so those two must bracket any editing session. Applying a design
 * produces temporary elevation and cut/fill layers, which PersistChangesAsync makes permanent and
 * DeleteDesignedSurfacesAndTemporaryOverlays removes.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.ContoursTool.ContourModels;
using ControlOverlays.HelperCode;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using MapLib;
using MapLib.Design_Tools;
using Mapper;
using Mapper.HelperCode;
using MapperToolbar;
using OxyPlot;
using ScriptableActions;
using Shapes;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static CommonLib.HelperCode.PolyLineUtils;
using static CommonLib.HelperCode.VectorExtensions;
using static ControlLayerManagement.Commands;
using static ControlLayerManagement.HelperCode.HelperClassAndFuncs;
using static ControlOverlays.ContoursTool.ContourModels.ContourBankData;
using static MapLib.GridHelpers;
using static MapLib.RasterMorphs;
using Commands = ControlLayerManagement.Commands;
using System.Windows.Threading;
using CommonLib;

namespace ControlOverlays
{
    /// <summary>
    /// Map-side editor bound to one ContourBankData layer; the base OverlayEditor supplies
    /// MapControl, Layer, the layer-name constants and the drag, undo and vertex-move plumbing used
    /// here.
    /// </summary>
    public class ContourBankEditor : OverlayEditor
    {
        /// <summary>
        /// Passed to the Throttle built in the constructor, which batches requests to redraw the
        /// contour lines and guidelines.
        /// </summary>
        internal static readonly int REDRAW_MAP_DELAY_MILLIS = 40;

        /// <summary>
        /// All three draggable-point mouse handlers ignore points whose names start with this
        /// prefix.
        /// </summary>
        public static string GEOMETRY_NODE_PREXIF = "GNode";
        /// <summary>
        /// Name of the single red insertion marker; a left mouse-down on a point with this name
        /// inserts a vertex instead of starting a drag.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = "ContourBankPNode";
        private const string POTENTIAL_NODE_LAYER_NAME = "ContourBankPotentialNode";
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
        public const string TEMP_CUTFILL_BALANCE_SURFACE_NAME = "Temporary Balance Cut/Fill Surface";
        /// <summary>
        /// Cached node lists reused between redraws while the node count stays the same; Clear sets
        /// both to null so the next draw builds fresh lists.
        /// </summary>
        private List<DraggablePoint> _listOfStartDragpoints;
        private List<DraggablePoint> _listOfStopDragpoints;
        /// <summary>
        /// Location and combined vertex index of the nearest insertion candidate, written by
        /// showPotentialNode and read when the marker is clicked; the index counts start-line
        /// vertices first, then stop-line vertices in order.
        /// </summary>
        private Point _potentialPoint;
        private int _potentialPointIndex;
        /// <summary>
        /// Button of the last node mouse-down: 0 left, 1 right, 2 other. Mouse-up returns early on
        /// 1 because a right-click has already deleted the vertex.
        /// </summary>
        private int _lastDraggablePointMouseDownButton = -1;
        /// <summary>
        /// Replaced by every UpdateMapProfileIndicators call, so only the most recent timer can
        /// draw the indicators.
        /// </summary>
        private DispatcherTimer _profileDebouncer;
        /// <summary>
        /// Static, so the missing-distance telemetry is sent at most once per process, not once per
        /// editor.
        /// </summary>
        private static bool _hasReportedNullUserDistance = false;

        /// <summary>
        /// Backing field for _data.
        /// </summary>
        private ContourBankData _data_;
        /// <summary>
        /// Compares the cached value with the current Layer and re-casts when they differ, so every
        /// use of _data follows the layer the base class currently holds.
        /// </summary>
        private ContourBankData _data => (ControlLayerManagement.Models.LayerVariables)_data_ == Layer
                                                   ? _data_
                                                   : _data_ = Layer as ContourBankData;

        // debouncers
        private const string GEOMETRY_POTENTIAL_NODE_NAME = "PNode";
        /// <summary>
        /// All four timers are created disabled and only tick after Start; each Tick handler stops
        /// its own timer first, so a burst of Stop/Start calls yields one run after the last change
        /// (0.5 s for design and rainfall, 0.25 s for sections and stats).
        /// </summary>
        private readonly DispatcherTimer _debouncedApplyDesign = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5), IsEnabled = false };
        private readonly DispatcherTimer _debouncedRainfallAccumulator = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5), IsEnabled = false };
        private readonly DispatcherTimer _debouncedSectionHydraulicDesign = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25), IsEnabled = false };
        private readonly DispatcherTimer _throttledSectionStats = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25), IsEnabled = false };
        /// <summary>
        /// Cancellation sources for the background work. They are created when the control window
        /// loads and are cancelled, disposed and set to null when it closes. A null source makes
        /// the matching timer handler either return or run without a cancellable token.
        /// </summary>
        private CancellationTokenSource _rainfallAccumulatorCanceller;
        private CancellationTokenSource _sectionHydraulicsCanceller;
        private CancellationTokenSource _sectionStatsCanceller;
        /// <summary>
        /// Redraw requests go through Kick; the callback receives a token so a draw in progress can
        /// abort.
        /// </summary>
        private readonly Throttle _redrawDebouncer;
        private CancellationTokenSource _autoApplyCanceller;

        // property change binders
        private readonly string _setContourPathLeft = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContoursTool.ContourModels.Contour)}.{nameof(ContoursTool.ContourModels.Contour.PathLeft)}";
        private readonly string _setContourPathRight = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContoursTool.ContourModels.Contour)}.{nameof(ContoursTool.ContourModels.Contour.PathRight)}";
        private readonly string _contourDataSurface = $"{nameof(ContourBankData)}.{nameof(ContourBankData.SelectedSurfaceRasterStore)}";
        private readonly string _contourSetContours = $".{nameof(ContourSet)}.{nameof(ContourSet.Contours)}";
        private readonly string _selectedContourSetProperty = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContourSet.SelectedContour)}";
        private readonly string _selectedContourProperty = $"{nameof(ContourBankData)}.{nameof(ContourBankData.SelectedContourSet)}";
        private readonly string _contourSweepFillVolume = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContoursTool.ContourModels.Contour)}.{nameof(SweepLineForContour)}.{nameof(SweepLine.FillVolumeM3)}";
        private readonly string _contourSectionCount = $".{nameof(ContoursTool.ContourModels.Contour)}.{nameof(SweepLineForContour)}.{nameof(SweepLine.Profiles)}";
        private readonly string _guidelinesProperty = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContoursTool.ContourModels.Contour)}.{nameof(SweepLineForContour)}.{nameof(SweepProfile)}.{nameof(SweepProfile.Guidelines)}";
        private readonly string _setHorizontalProperty = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContourSet.HorizontalStartingSteps)}";
        private readonly string _setContoursProperty = $"{nameof(ContourBankData)}.{nameof(ContourSet)}.{nameof(ContourSet.Contours)}";
        private readonly string _statsUseTabsProperty = $"{nameof(ContourBankData)}.{nameof(ContoursStats)}.{nameof(ContoursStats.UseTabDelimiter)}";
        private readonly string _statsCompactionRatioProperty = $"{nameof(ContourBankData)}.{nameof(ContoursStats)}.{nameof(ContoursStats.CompactionRatio)}";
        private readonly string _statsShowUnitsProperty = $"{nameof(ContourBankData)}.{nameof(ContoursStats)}.{nameof(ContoursStats.ShowUnits)}";
        private readonly string _statsIncludeWaterProperty = $"{nameof(ContourBankData)}.{nameof(ContoursStats)}.{nameof(ContoursStats.IncludeHydraulics)}";
        private readonly string _statsSampleDistanceProperty = $"{nameof(ContourBankData)}.{nameof(ContoursStats)}.{nameof(ContoursStats.SampleDistance)}";

        // recursive property change binder
        private bool[] _previouslyHorizontalOffsetValues = Array.Empty<bool>();
        /// <summary>
        /// Raises PropertyChangedRecursive for nested changes anywhere under the layer; this editor
        /// subscribes only while the control window is open.
        /// </summary>
        private readonly NotifyPropertyChangedRecursive<ContourBankData> _recursiveListener;

        // there may be multiple calculations that take places
        // during project loading. This value protects against that.
        private bool _dirtyHydraulics = true;

        /// <summary>
        /// Builds the redraw throttle and attaches the timer handlers. It does not subscribe to the
        /// recursive listener or create cancellation sources; OnControlWindowLoaded does that.
        /// </summary>
        public ContourBankEditor(Mapper.MapControl mapper, ContourBankData layer)
            : base(mapper, layer)
        {
            // The throttle callback runs both draws on the UI thread at Send priority and passes
            // along the token, which the draw methods check between steps.
            _redrawDebouncer = new Throttle(REDRAW_MAP_DELAY_MILLIS, token =>
            {
                DispatcherHelper.RunOnUI(() =>
                {
                    drawContourLines(token);
                    drawGuideLines(token);
                }, DispatcherPriority.Send);
            });
            _debouncedApplyDesign.Tick += debouncedApplyDesign_Elapsed;
            _debouncedRainfallAccumulator.Tick += debouncedHydraulicDesign_Elapsed;
            _debouncedSectionHydraulicDesign.Tick += debouncedSectionHydraulicDesign_Elapsed;
            _throttledSectionStats.Tick += throttledSectionStats_Elapsed;
            _recursiveListener = new NotifyPropertyChangedRecursive<ContourBankData>(layer);
            // The initial snapshot is taken so the first toggle of HorizontalStartingSteps is
            // compared against the loaded state.
            _previouslyHorizontalOffsetValues = layer.ContourSets.Select(set => set.HorizontalStartingSteps).ToArray();
        }

        /// <summary>
        /// Set false at the start of each rainfall pass and back to true by any change that
        /// invalidates water results; addAreaText and the stale-marking logic read it.
        /// </summary>
        public bool DirtyHydraulics
        {
            get => _dirtyHydraulics;
            private set => setValue(ref _dirtyHydraulics, value);
        }

        /// <summary>
        /// Restarts the 0.25 s stats timer and swaps in a fresh stats cancellation source, so
        /// repeated calls within the interval push the refresh back and end in one rebuild.
        /// </summary>
        public void ThrottledUpdateSectionStats()
        {
            _throttledSectionStats?.Stop();
            _sectionStatsCanceller?.Cancel();
            _sectionStatsCanceller?.Dispose();
            _sectionStatsCanceller = new CancellationTokenSource();
            _throttledSectionStats.Start();
        }

        /// <summary>
        /// Rebuilds the section statistics text only when the stats window is open; cancellation is
        /// swallowed.
        /// </summary>
        private void throttledSectionStats_Elapsed(object sender, EventArgs e)
        {
            _throttledSectionStats.Stop();
            try
            {
                if (_data.StatsWindowOpen)
                    UpdateSectionStatsInfo();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// async void timer handler. It copies the auto-apply token first. That token is null once
        /// the window has closed and the source has been set to null, and in that case nothing is
        /// applied. Otherwise it refreshes the stats, clears the busy cancel flag so the new run is
        /// not seen as cancelled, and runs applyContourDesign on the thread pool.
        /// </summary>
        private async void debouncedApplyDesign_Elapsed(object sender, EventArgs e)
        {
            _debouncedApplyDesign.Stop();
            var autoApplyToken = _autoApplyCanceller?.Token;
            if (autoApplyToken == null)
                return;
            try
            {
                if (_data.StatsWindowOpen)
                    ThrottledUpdateSectionStats();
                _data.BusyStatus.IsCancelled = false;
                await Task.Run(() => applyContourDesign(autoApplyToken.Value)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            { } // swallow
        }

        /// <summary>
        /// The timer Tag carries a request to also recompute accumulations; it is read and reset to
        /// false so the request is used exactly once. Recalculation runs with a non-cancellable
        /// default token when the section canceller is null.
        /// </summary>
        private void debouncedSectionHydraulicDesign_Elapsed(object sender, EventArgs e)
        {
            _debouncedSectionHydraulicDesign.Stop();
            var recalculateAccumulations = _debouncedSectionHydraulicDesign.Tag is bool b && b;
            _debouncedSectionHydraulicDesign.Tag = false;
            try
            {
                _data.RecalculateHydraulicsInProfilesAndPlots(
                    recalculateAccumulations,
                    _sectionHydraulicsCanceller?.Token ?? default);
                // Profiles are marked stale when a rainfall pass is running or water data is still
                // dirty, because the section results just computed rest on outdated accumulations.
                if (_data.IsUpdatingHydraulics || DirtyHydraulics)
                    markAllWaterSolutionsStale();
                // The section hydraulics result is followed by the breach/erosion map layer, the
                // per-contour summaries, the water and section stats, and the profile indicators,
                // so all of them show it.
                mapHydraulicsIssues(_data.HydraulicsEnabled);
                updateContourSpecificStats();
                UpdateWaterStatsInfo();
                ThrottledUpdateSectionStats();
                UpdateMapProfileIndicators();
            }
            catch (OperationCanceledException) { } // swallow, nothin' doin'
        }

        /// <summary>
        /// Rainfall accumulation runner. IsUpdatingHydraulics keeps a second run from overlapping
        /// one already in progress.
        /// </summary>
        private async void debouncedHydraulicDesign_Elapsed(object sender, EventArgs e)
        {
            _debouncedRainfallAccumulator.Stop();
            // The null-conditional test is true both when the canceller is null (null != false)
            // and when it has been cancelled, so the handler returns in either case.
            if (_data.IsUpdatingHydraulics || _rainfallAccumulatorCanceller?.IsCancellationRequested != false)
                return;
            _data.IsUpdatingHydraulics = true;
            var cancelToken = _rainfallAccumulatorCanceller?.Token ?? default;
            try
            {
                // DirtyHydraulics is cleared before each pass. A change that arrives during the
                // awaited accumulation sets it again, and the loop then runs another pass instead
                // of keeping stale results.
                while (DirtyHydraulics && _data.HydraulicsEnabled && !cancelToken.IsCancellationRequested)
                {
                    DirtyHydraulics = false;
                    // The surface is converted to a fast raster on the UI thread before Task.Run,
                    // and the accumulation runs on the thread pool. Each finished pass then
                    // restarts the section timer with Tag true, so the profiles pick up the new
                    // accumulations.
                    var rasterStore = _data.SelectedSurfaceRasterStore?.ToFastRaster();
                    cancelToken.ThrowIfCancellationRequested();
                    if (rasterStore != null)
                    {
                        markAllWaterSolutionsStale();
                        await Task.Run(() => _data.UpdateRainfallAccumulations(rasterStore, cancelToken), cancelToken);
                        _debouncedSectionHydraulicDesign.Stop();
                        _debouncedSectionHydraulicDesign.Tag = true;
                        _debouncedSectionHydraulicDesign.Start();
                    }
                }
            }
            catch (OperationCanceledException)
            { //swallow && do nothing
                // Cancellation leaves DirtyHydraulics as it was; the finally block still clears
                // IsUpdatingHydraulics.
                return;
            }
            catch (DrainageValidationException ex)
            {
                DirtyHydraulics = true; // yes, it's dirty still. All we are doing here is disabling it temporarily.
                _data.HydraulicsEnabled = false; // this dirty variable remembers the state, when we turn it back on.
                // The rainfall canceller is recreated rather than set to null (mightRestart true),
                // so re-enabling water flow can start a new run.
                cancelRainfallCalculations(mightRestart: true);
                _data.IsUpdatingHydraulics = false;
                Telemetry.TrackException(ex);
                MessageBoxHelper.ShowNonblocking(
                    "Water Flow has been disabled because we encountered an error" +
                    " during calculations." +
                    " To try again, re-enable water flow." +
                    $"\n\n{ex.Message}",
                    "Error in water Flow");
                return;
            }
            finally
            {
                _data.IsUpdatingHydraulics = false;
            }
        }

        /// <summary>
        /// Receives a dotted path such as "ContourBankData.ContourSet.Contour.PathLeft". All the
        /// work happens inside didSomething, and its return value only decides the early return.
        /// </summary>
        private void layerPropertyChangedRecursive(object s, string propertyNames)
        {
            if (didSomething() == false) return;

            #region Did Something

            bool didSomething()
            {
                // These paths are ignored outright. Several of them, such as BusyStatus,
                // IsApplyingUpdates, ElevationLayers and OverlayLayers, are written by this editor
                // while applying a design, and ignoring them keeps one run from scheduling the
                // next.
                if (propertyNames.Contains(nameof(ContourBankData.LayerVariablesCollection)))
                    return false;
                if (propertyNames.EndsWith(nameof(ContourBankData.EditSweepProfileNodesDirectly)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.WaterAnnotation)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.WaterShapes)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.BreachShapes)))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.BusyStatus) + "."))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.CutFillRatioDisplay)))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.IsApplyingUpdates)))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.ElevationLayers)))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.ElevationLayerVariables)))
                    return false;
                else if (propertyNames.Contains(nameof(ContourBankData.OverlayLayers)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.HydraulicsIsEasilyErodible)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.ExampleMaximumFlowVelocity)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.LeftAccumulations)))
                    return false;
                else if (propertyNames.EndsWith(nameof(ContourBankData.RightAccumulations)))
                    return false;
                // Changing water enablement, roughness, maximum velocity or rainfall means the
                // flow tracks must be recomputed, not just the cross sections.
                bool waterEnablement = propertyNames.EndsWith(nameof(ContourBankData.HydraulicsEnabled));
                bool recalculateTracks
                    = waterEnablement
                    || propertyNames.EndsWith(nameof(ContourBankData.ManningsRoughness))
                    || propertyNames.EndsWith(nameof(ContourBankData.MaxFlowVelocityMetersPerSecond))
                    || propertyNames.EndsWith(nameof(ContourBankData.RainfallMetersPerHour))
                    ;

                // Any change to sweep profile geometry, including nodes, batters, curves, handles,
                // prevailing slope and distance, or a change in the number of profiles, requires
                // the section hydraulics to be recomputed.
                bool recalculateSection = propertyNames.EndsWith(".SweepProfile")
                    || propertyNames.EndsWith(_contourSectionCount)
                    || propertyNames.Contains(nameof(SweepNode))
                    || propertyNames.Contains(nameof(SweepBatter))
                    || propertyNames.Contains(nameof(ISweepCurve))
                    || propertyNames.Contains(nameof(BezierCurveConstrained))
                    || propertyNames.Contains(nameof(StraightCurve))
                    || (propertyNames.Contains(nameof(SweepProfile))
                        && (propertyNames.EndsWith(nameof(SweepProfile.PrevailingSlope))
                            || propertyNames.EndsWith(nameof(SweepProfile.Distance))
                            || propertyNames.EndsWith(nameof(SweepProfile.Nodes))
                            || propertyNames.EndsWith(nameof(SweepProfile.BatterLeft))
                            || propertyNames.EndsWith(nameof(SweepProfile.BatterRight))
                            || propertyNames.EndsWith(nameof(SweepProfile.CurveLeft))
                            || propertyNames.EndsWith(nameof(SweepProfile.CurveRight))
                            || propertyNames.EndsWith(nameof(SweepProfile.HandleDeltaLeft))
                            || propertyNames.EndsWith(nameof(SweepProfile.HandleDeltaRight))
                            )
                        );

                // Exact match: a set's HorizontalStartingSteps flag was toggled, so existing start
                // distances are converted to the other measure.
                if (propertyNames == _setHorizontalProperty)
                    tryToggleContourStartDistances();

                // A different selected surface raster is handled as a full re-apply trigger in
                // every branch below.
                bool didApplyContourDesign = propertyNames.EndsWith(_contourDataSurface);

                // Inputs that define where contours run. Paths are recomputed immediately on this
                // thread, and only the map redraw goes through the throttle.
                if (propertyNames.EndsWith("." + nameof(ContourSet.StartLine))
                    || propertyNames.EndsWith("." + nameof(ContourBankData.StopLines))
                    || propertyNames.EndsWith(nameof(ContourBankData.SlopePercent))
                    || propertyNames.EndsWith(nameof(ContourBankData.InitialContourDirection))
                    || propertyNames.EndsWith(nameof(ContourBankData.KernelWidth))
                    || propertyNames.EndsWith(nameof(ContourBankData.ReverseRightGrade))
                    || propertyNames.EndsWith("." + nameof(ContoursTool.ContourModels.Contour) + "." + nameof(ContoursTool.ContourModels.Contour.StartDistance))
                    || propertyNames.EndsWith(_contourSetContours)
                    || didApplyContourDesign)
                {
                    recalculatePaths();
                    _redrawDebouncer.Kick();
                    UpdateMapProfileIndicators();
                }

                if (propertyNames.EndsWith("." + nameof(SweepProfile.UserEnteredContourDistance)))
                    UpdateMapProfileIndicators();

                // A selection change only changes which set or contour is highlighted, so a redraw
                // is enough.
                if (propertyNames.EndsWith(_selectedContourSetProperty)
                    || propertyNames.EndsWith(_selectedContourProperty))
                    _redrawDebouncer.Kick();

                // Toggling AutoUpdateChanges enters the apply branch without setting
                // RequiresUpdate, so switching auto-update on applies pending work at once.
                bool ignoreUpdateChange = propertyNames.EndsWith(nameof(ContourBankData.AutoUpdateChanges));
                if (recalculateSection
                      || propertyNames == _setContourPathRight
                      || propertyNames == _setContourPathLeft
                      || didApplyContourDesign
                      || ignoreUpdateChange)
                {
                    if (!ignoreUpdateChange)
                        _data.RequiresUpdate = true;
                    // Restarts the 0.5 s apply debounce. Any running busy operation and the
                    // previous auto-apply token are cancelled first, so an apply already on the
                    // thread pool stops and the next one starts with a new token.
                    if (_data.AutoUpdateChanges)
                    {
                        _debouncedApplyDesign.Tag = propertyNames;
                        _debouncedApplyDesign.Stop();
                        _data.BusyStatus.Cancel();
                        _autoApplyCanceller?.Cancel();
                        _autoApplyCanceller?.Dispose();
                        _autoApplyCanceller = new CancellationTokenSource();
                        _debouncedApplyDesign.Start();
                    }
                    else if (_data.StatsWindowOpen)
                        ThrottledUpdateSectionStats();
                }

                // Path, surface or contour-list changes invalidate the water results. Turning
                // water flow on also starts a run, but it does not mark the data dirty, so a run
                // happens only if DirtyHydraulics was already true, for example after a validation
                // error disabled flow.
                if (propertyNames == _setContourPathRight || propertyNames == _setContourPathLeft
                      || didApplyContourDesign || propertyNames == _setContoursProperty
                      || (waterEnablement && _data.HydraulicsEnabled))
                {
                    if (!waterEnablement)
                    {
                        DirtyHydraulics = true;
                        markAllWaterSolutionsStale();
                    }

                    _debouncedRainfallAccumulator.Tag = propertyNames;
                    // The canceller is replaced (mightRestart true) before the timer starts, so
                    // the Tick handler sees a live token; nothing is started while a run is
                    // already in progress.
                    if (_data.HydraulicsEnabled && !_data.IsUpdatingHydraulics)
                    {
                        cancelRainfallCalculations(true);
                        _debouncedRainfallAccumulator.Start();
                    }
                }

                // A new fill volume from the sweep only affects the per-contour summaries.
                if (propertyNames == _contourSweepFillVolume)
                    updateContourSpecificStats();

                // Summaries are skipped while hydraulics are updating; the section debouncer
                // refreshes them when that finishes.
                if ((propertyNames == _setContourPathRight || propertyNames == _setContourPathLeft
                      || propertyNames == _setContoursProperty || didApplyContourDesign) && !_data.IsUpdatingHydraulics)
                {
                    updateContourSpecificStats();
                    if (_data.StatsWindowOpen)
                        UpdateContoursGeometryStatsInfo();
                }

                // The accumulation request merges with any pending one. For example, a roughness
                // change sets Tag true, and a node drag 0.1 s later restarts the timer but keeps
                // Tag true. The timer is started only when water flow is on.
                if (recalculateTracks || recalculateSection)
                {
                    _debouncedSectionHydraulicDesign.Stop();
                    var recalculateNeighborAccumulationsRequest = _debouncedSectionHydraulicDesign.Tag is bool b && b;
                    _debouncedSectionHydraulicDesign.Tag = recalculateNeighborAccumulationsRequest || recalculateTracks;
                    if (_data.HydraulicsEnabled)
                        _debouncedSectionHydraulicDesign.Start();
                }

                // Formatting options change every stats text; a sample-distance change only
                // affects the geometry text, and a new active design surface only the cut/fill
                // text.
                if (_data.StatsWindowOpen)
                {
                    if (propertyNames == _statsUseTabsProperty
                        || propertyNames == _statsShowUnitsProperty
                        || propertyNames == _statsCompactionRatioProperty
                        || propertyNames == _statsIncludeWaterProperty)
                    {
                        UpdateContoursGeometryStatsInfo();
                        UpdateCutFillStatsInfo();
                        UpdateWaterStatsInfo();
                        ThrottledUpdateSectionStats();
                    }
                    if (propertyNames == _statsSampleDistanceProperty)
                        UpdateContoursGeometryStatsInfo();
                    if (propertyNames.EndsWith("." + nameof(ContourBankData.ActiveDesignSurface)))
                        UpdateCutFillStatsInfo();
                }
                // Guideline edits only need the map redrawn.
                if(propertyNames==_guidelinesProperty)
                {
                    _redrawDebouncer.Kick();
                }

                return true;
            }

            #endregion
        }

        /// <summary>
        /// With mightRestart false the canceller ends up null, and debouncedHydraulicDesign_Elapsed
        /// then returns immediately until OnControlWindowLoaded creates a new one.
        /// </summary>
        private void cancelRainfallCalculations(bool mightRestart = false)
        {
            _debouncedRainfallAccumulator.Stop();
            _rainfallAccumulatorCanceller?.Cancel();
            _rainfallAccumulatorCanceller?.Dispose();
            if (mightRestart)
                _rainfallAccumulatorCanceller = new CancellationTokenSource();
            else
                _rainfallAccumulatorCanceller = null;
        }

        /// <summary>
        /// Note: This should only be called through debounced functions since
        /// the underlying calculation is not well optimized.
        /// </summary>
        private void updateContourSpecificStats()
        {
            // Recomputes every contour's summary from the selected surface, with water figures
            // included only when hydraulics are on.
            foreach (var set in _data.ContourSets)
                foreach (var contour in set.Contours)
                    contour.UpdateSummary(_data.SelectedSurfaceRasterStore, _data.HydraulicsEnabled);
        }

        private void recalculatePaths()
        {
            // Without a selected surface the paths are left as they are; each set is traced
            // against the same shared stop lines.
            var raster = _data.SelectedSurfaceRasterStore;
            if (raster != null)
                foreach (var set in _data.ContourSets)
                    set.UpdateContourPaths(raster, _data.StopLines);
        }

        private void tryToggleContourStartDistances()
        {
            // For each set whose HorizontalStartingSteps flag differs from the snapshot, every
            // non-zero StartDistance is converted between horizontal and vertical measure along
            // that set's start line. Zero distances are left alone, and start lines with fewer
            // than two points are skipped.
            var raster = _data.SelectedSurfaceRasterStore;
            if (raster != null)
            {
                for (int i = 0; i < _data.ContourSets.Count; i++)
                {
                    var set = _data.ContourSets[i];
                    var line = set.StartLine.ToList();
                    // Sets at indexes beyond the snapshot (added since it was taken) have no
                    // previous value and are not converted.
                    if (i < _previouslyHorizontalOffsetValues.Length
                        && _previouslyHorizontalOffsetValues[i] != set.HorizontalStartingSteps
                        && line != null && line.Count >= 2)
                        foreach (var c in set.Contours.Where(c => c.StartDistance != 0))
                        {
                            if (set.HorizontalStartingSteps)
                                c.StartDistance = ControlOverlays.HelperCode.ContourCalculations.CalculateHorizontalDistance(
                                        c.StartDistance, set.IsUphill, raster, line);
                            else
                                c.StartDistance = ControlOverlays.HelperCode.ContourCalculations.CalculateVerticalDistance(
                                        c.StartDistance, raster, line);
                        }
                }
            }
            // The snapshot is refreshed even when there is no surface, so a toggle made without a
            // surface is recorded without any conversion.
            _previouslyHorizontalOffsetValues = _data.ContourSets.Select(set => set.HorizontalStartingSteps).ToArray();
        }

        /// <summary>
        /// Marks the water solution of every profile of every contour as stale.
        /// </summary>
        private void markAllWaterSolutionsStale()
        {
            // Marks every profile of every contour, so later stats and indicators do not present
            // old water results as current.
            foreach (var set in _data.ContourSets)
                foreach (var contour in set.Contours)
                    foreach (var profile in contour.SweepLine.Profiles)
                        profile.staleWaterSolution = true;
        }

        private DraggablePoint _potentialNode_;
        /// <summary>
        /// Created on first use and reused; showPotentialNode moves it and toggles its layer's
        /// opacity instead of rebuilding it.
        /// </summary>
        private DraggablePoint _potentialNode => _potentialNode_ ?? (_potentialNode_ = new DraggablePoint
        {
            CenterUtm = new Point(0, 0),
            DisplayName = false,
            PointName = POTENTIAL_NODE_NAME,
            PointToolTip = "Click to insert vertex at this location",
            DraggablePointType = DraggablePointTypes.Circle,
            FillColor = Colors.Red,
            PixelWidth = 10.5,
            PixelHeight = 10.5
        });

        /// <summary>
        /// Mouse-down on a draggable point. Geometry points are ignored. A click on the insertion
        /// marker inserts a vertex. On a real node, a right-click deletes it and a left press
        /// begins a drag with an undo point.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            var layerVariables = Layer as ContourBankData;
            var pnodeName = dragData.Key;
            if (pnodeName.StartsWith(GEOMETRY_NODE_PREXIF))
                return;                         // No interaction with geometry points.
            if (pnodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;
            bool leftButtonDown = Mouse.LeftButton == MouseButtonState.Pressed;
            bool rightButtonIsDown = Mouse.RightButton == MouseButtonState.Pressed;
            // The button is recorded before any early return below, so mouse-up can tell a
            // right-click delete from a drag.
            _lastDraggablePointMouseDownButton = leftButtonDown ? 0 : rightButtonIsDown ? 1 : 2;

            if (pnodeName == POTENTIAL_NODE_NAME)
            {
                if (leftButtonDown)
                {
                    var insertPointIndex = _potentialPointIndex;
                    // Inserts at _potentialPointIndex with the following index as its neighbour,
                    // at the location stored when the marker was last shown.
                    Commands.InsertVertex.Execute(new Tuple<LayerVariables, int, int, Point>(layerVariables, insertPointIndex, insertPointIndex+1, _potentialPoint), MapControl);
                }
            }
            else
            {
                int pointIndex = getVertexIndex(pnodeName);
                if (pointIndex < 0) return;
                // Stop-line node names start with "_"; all other names are start-line nodes.
                bool isStartPoint = !pnodeName.StartsWith("_");
                if (rightButtonIsDown)
                {
                    if (isStartPoint)
                    {
                        // A start line must keep at least two vertices, so right-clicking one of
                        // only two start nodes beeps and does nothing. Stop-line nodes have no
                        // such limit here.
                        if (_data.CurrentStartLine.Count <= 2)
                        {
                            Beeper.Beep(470, 100);
                            return;
                        }
                    }
                    Commands.DeleteVertex.Execute(new Tuple<ControlLayerManagement.Models.LayerVariables, int>(layerVariables, pointIndex), MapControl);
                    return;
                }
                else
                {
                    base.MapControl_DraggablePointMouseDown(sender, dragData);
                    // The vertex position is taken after the base handler runs, so the undo point
                    // records where the drag started.
                    DragUndoPoint = layerVariables.GetVertex(pointIndex);
                }
            }
        }

        /// <summary>
        /// Moves the vertex on every drag step with doLiteMove, leaving the full move to mouse-up.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var pnodeName = dragData.Key;
            int pnodeIndex = getVertexIndex(pnodeName);
            if (pnodeName.StartsWith(GEOMETRY_NODE_PREXIF))
                return;                         // No interaction with geometry points.
            if (pnodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;
            Point point = dragData.Value;
            MoveVertex(pnodeIndex, point.X, point.Y, doLiteMove: true);
        }

        /// <summary>
        /// Mouse-up finishes a drag with a full MoveVertex to the vertex position stored in the
        /// layer. Right-button releases stop early because the delete already happened on
        /// mouse-down.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var pnodeName = dragData.Key;
            var pnodeIndex = getVertexIndex(pnodeName);
            if (pnodeName.StartsWith(GEOMETRY_NODE_PREXIF))
                return;                         // No interaction with geometry points.
            if (pnodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;
            if (pnodeName == POTENTIAL_NODE_NAME)
                return;
            switch (_lastDraggablePointMouseDownButton)
            {
                case 1:
                    return;
            }

            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            // Dropping a start-line node while no surface is selected picks the surface found
            // under the start lines.
            if (!pnodeName.StartsWith("_"))
                if (_data.SelectedSurface == null)
                    _data.SelectedSurface = _data.FindSurfaceUnderStartLines();
            Point point = _data.GetVertex(pnodeIndex);
            MoveVertex(pnodeIndex, point.X, point.Y);
        }

        /// <summary>
        /// Returns the index in the pnodes list the nodename is for.
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private int getVertexIndex(string nodeName)
        {
            // Maps a node name to the combined vertex index. Letter names go through
            // ABCPointNames.NameToIndex. "_n" names are offset by the selected set's start-line
            // length; for example, a 4-point start line makes "_2" index 6. A stop name with no
            // number after the "_" gives -1.
            if (string.IsNullOrWhiteSpace(nodeName))
                throw new ArgumentException("point name can't be null or empty(Contour bank)", nameof(nodeName));
            int index;
            if (nodeName.StartsWith("_"))
            {
                int stopLineOffset = 0;
                if (_data.SelectedContourSet != null && _data.SelectedContourSet.StartLine != null)
                    stopLineOffset = _data.SelectedContourSet.StartLine.Count;
                if (!int.TryParse(nodeName.TrimStart('_'), out int stopLineIndex))
                    return -1;
                index = stopLineOffset + stopLineIndex;
            }
            else
                index = ABCPointNames.NameToIndex(nodeName);
            return index;
        }

        /// <summary>
        /// Every mouse move re-evaluates which insertion candidate, if any, to show.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
            var p = e.location_Real;
            showPotentialNode(p);
        }

        /// <summary>
        /// Handles direct property changes on the layer object; nested changes go through
        /// layerPropertyChangedRecursive instead.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case nameof(_data.ShowCutFillSurface):
                    showCutFillSurfaceIfRequired(_data.SelectedSurface, _data.ActiveDesignSurface);
                    break;
                case nameof(_data.CurrentStartLine):
                    {
                        drawStartLineNodes();
                        drawStartLines();
                        _redrawDebouncer.Kick();
                        UpdateMapProfileIndicators();
                        break;
                    }
                case nameof(_data.StopLines):
                    {
                        // A replaced stop-line collection resets undo/redo history before its
                        // lines and nodes are redrawn.
                        if (MapControl != null)
                            Commands.ResetUndoRedo.Execute(null, MapControl);
                        drawStopLines();
                        drawStopLinesNodes();
                        break;
                    }
                case nameof(_data.SelectedContourSet):
                    drawStartLineNodes();
                    UpdateMapProfileIndicators();
                    break;
                case nameof(_data.ContourSets):
                    drawStartLineNodes();
                    drawStartLines();
                    _redrawDebouncer.Kick();
                    UpdateMapProfileIndicators();
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            // The window binds directly to the layer and is owned by the parent window.
            return new WindowContourBanks { DataContext = Layer, Owner = ParentWindow };
        }

        public bool WindowOpen => wx != null;

        /// <summary>
        /// Order matters here. The cancellation sources must exist before the recursive
        /// subscription, because the hydraulics toggle below raises changes that the handler turns
        /// into timer work using those sources.
        /// </summary>
        public void OnControlWindowLoaded()
        {
            _rainfallAccumulatorCanceller = new CancellationTokenSource();
            _recursiveListener.PropertyChangedRecursive += layerPropertyChangedRecursive;
            _sectionHydraulicsCanceller = new CancellationTokenSource();
            _autoApplyCanceller = new CancellationTokenSource();
            mapHydraulicsIssues(_data.HydraulicsEnabled);
            if (_data.HasBeenApplied)
            {
                // For an applied layer with water flow on but dirty or incomplete data, switching
                // HydraulicsEnabled off and on goes through the waterEnablement branch and
                // schedules a fresh rainfall run.
                if (_data.HydraulicsEnabled && (DirtyHydraulics || !_data.HasCompleteWaterData))
                {
                    // toggling water flow restarts the water calculations
                    _data.HydraulicsEnabled = false;
                    _data.HydraulicsEnabled = true;
                }
            }
            else
            {
                // A layer not yet applied starts its three water settings through
                // InitializeProperties; OnControlWindowClosing caches the same three names with
                // CacheLastEditedPropertyValue.
                InitializeProperties(_data, new[]
                {
                    nameof(ContourBankData.ManningsRoughness),
                    nameof(ContourBankData.RainfallMetersPerHour),
                    nameof(ContourBankData.MaxFlowVelocityMetersPerSecond)
                });
            }
        }

        /// <summary>
        /// Unsubscribes first, so clearing ActiveDesignSurface and the cancellations below do not
        /// schedule new work. Then every background source is cancelled, disposed and set to null,
        /// which makes the pending timer handlers return.
        /// </summary>
        public void OnControlWindowClosing()
        {
            _recursiveListener.PropertyChangedRecursive -= layerPropertyChangedRecursive;
            cancelRainfallCalculations();
            _sectionHydraulicsCanceller?.Cancel();
            _sectionHydraulicsCanceller?.Dispose();
            _sectionHydraulicsCanceller = null;
            _autoApplyCanceller?.Cancel();
            _autoApplyCanceller?.Dispose();
            _autoApplyCanceller = null;
            _sectionStatsCanceller?.Cancel();
            _sectionStatsCanceller?.Dispose();
            _sectionStatsCanceller = null;
            _data.ActiveDesignSurface = null;
            var layerType = typeof(ContourBankData);
            // The water settings are cached for the next layer only when water flow was on.
            if (_data.HydraulicsEnabled)
            {
                CacheLastEditedPropertyValue(layerType, nameof(ContourBankData.ManningsRoughness), _data.ManningsRoughness);
                CacheLastEditedPropertyValue(layerType, nameof(ContourBankData.RainfallMetersPerHour), _data.RainfallMetersPerHour);
                CacheLastEditedPropertyValue(layerType, nameof(ContourBankData.MaxFlowVelocityMetersPerSecond), _data.MaxFlowVelocityMetersPerSecond);
            }
        }

        /// <summary>
        /// Full redraw: hides the insertion marker, redraws both kinds of line and node, and
        /// requests a throttled contour and guideline redraw and fresh profile indicators.
        /// </summary>
        public override void Update()
        {
            ShowPotentialNode(false);
            drawStartLines();
            drawStopLines();
            _redrawDebouncer.Kick();
            drawStartLineNodes();
            drawStopLinesNodes();
            UpdateMapProfileIndicators();
        }

        /// <summary>
        /// Each call replaces the timer with a new 50 ms one at ApplicationIdle priority on the
        /// calling thread's dispatcher, so a burst of calls draws the indicators once.
        /// </summary>
        public void UpdateMapProfileIndicators()
        {
            _profileDebouncer?.Stop();
            _profileDebouncer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.ApplicationIdle,
                mapUpdaterBody, Dispatcher.CurrentDispatcher);
            _profileDebouncer.Start();
        }

        /// <summary>
        /// Rebuilds the breach/erosion layer when water is on. A shared shapeId, passed by ref,
        /// keeps shape ids unique across all contours. When water is off, the layer stays deleted
        /// and every contour's breach and erosion flags are cleared.
        /// </summary>
        private void mapHydraulicsIssues(bool waterEnabled)
        {
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes5);
            if (waterEnabled)
            {
                var shapes = new List<IShape>();
                int shapeId = 0;
                foreach (var set in _data.ContourSets)
                    foreach (var contour in set.Contours)
                        shapes.AddAll(contour.GetBreachAndErodePaths(set.IsUphill, ref shapeId));
                MapControl?.UpdateInteractiveShapes(MapperLayerNameShapes5, shapes);
                return;
            }
            foreach (var set in _data.ContourSets)
                foreach (var contour in set.Contours)
                {
                    contour.HasWaterBreach = false;
                    contour.HasWaterErosion = false;
                }
        }

        private void mapUpdaterBody(object sender, EventArgs e)
        {
            // A tick from a timer that has already been set to null does nothing; the timer is set
            // to null here so a later call starts over.
            if (_profileDebouncer == null)
                return;
            _profileDebouncer?.Stop();
            _profileDebouncer = null;
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            var contourLines = _data.GetContourLines3D(out _);
            if (contourLines == null || contourLines.Count == 0)
                return;

            // Marker length is 30 screen pixels in map units, truncated to an int with a floor of
            // 2. At 0.5 map units per pixel it is 15, and the integer division markerWidth / 2
            // then gives 7.
            int markerWidth = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0)).Width;
            markerWidth = markerWidth < 2 ? 2 : markerWidth;
            int count = 0;
            var shapes4 = new List<IShape>();
            // Profile indicators are drawn only for the selected contour set.
            var set = _data.SelectedContourSet;
            foreach (var contour in set.Contours)
            {
                var sweepLine = contour.SweepLine;
                // The path is reversed into 3D points and written back to the sweep line, so every
                // indicator redraw also refreshes SweepLine.Points from the current contour path.
                var path = contour.GetPath(set.IsUphill).Select(p => p.ToPoint3D()).Reverse().ToList();
                sweepLine.Points = path;
                var line2D = sweepLine.Points2D;
                if (path.CountIsGreaterOrEqualTo(2))
                {
                    foreach (var profile in sweepLine.Profiles)
                    {
                        // A missing user distance converts as 0 and is reported to telemetry once
                        // per process.
                        double distance = ContourSweepDistance.Convert(contour, set.IsUphill, profile.UserEnteredContourDistance.GetValueOrDefault());
                        if (!_hasReportedNullUserDistance && !profile.UserEnteredContourDistance.HasValue)
                        {
                            Telemetry.TrackException(new NullReferenceException("UserEnteredContourDistance must not be null in Contours tool!"));
                            _hasReportedNullUserDistance = true;
                        }
                        profile.Distance = distance;
                        double length = PolyLineUtils.Length(line2D);
                        // A profile is skipped when it has no nodes, its distance is negative, or
                        // it lies past the line end. Comparing truncated values lets a distance
                        // within the same whole unit pass: length 100.4 and distance 100.9 both
                        // truncate to 100, so the marker is drawn.
                        if (profile.Nodes.Any() && !(distance < 0) && !(Math.Truncate(distance) > Math.Truncate(length)))
                        {
                            // The cross-line spans the profile's node extent. With nodes from X =
                            // -6 to X = 4, leftOffset is -6 and rightOffset is 4. Offsets on the
                            // wrong side of centre collapse to 0.
                            double leftOffset = profile.Nodes.First().X < 0 ? profile.Nodes.First().X : 0;
                            double rightOffset = profile.Nodes.Last().X > 0 ? profile.Nodes.Last().X : 0;
                            // Two points markerWidth apart around the distance give the local line
                            // direction. Rotating both 90° about their midpoint gives the
                            // perpendicular, whose bearing then places the cross-line endpoints
                            // relative to the centre.
                            var lineStart = PolyLineUtils.PointAtDistanceAlongLine(line2D, distance + markerWidth / 2);
                            var lineEnd = PointAtDistanceAlongInfiniteLine(line2D, distance - markerWidth / 2);
                            var midPoint = ((lineEnd.ToVector() + lineStart.ToVector()) / 2).ToPoint();
                            var center = PointAtDistanceAlongInfiniteLine(line2D, distance);
                            lineStart = GeoCalcs.RotatePointAroundPoint(lineStart, midPoint, 90);
                            lineEnd = GeoCalcs.RotatePointAroundPoint(lineEnd, midPoint, 90);
                            var bearing = GeoCalcs.Points2Bearing(lineStart, lineEnd);
                            lineStart = GeoCalcs.MovePoint(center, bearing, leftOffset);
                            lineEnd = GeoCalcs.MovePoint(center, bearing, rightOffset);
                            var brush = new SolidColorBrush(Color.FromArgb(155, 155, 155, 155));
                            shapes4.Add(new ShapeCircle(center, 5f, brush, "") { Id = count++ });
                            shapes4.Add(new ShapeLine(lineStart, lineEnd, Colors.Yellow, 2, DashStyles.Solid, PenLineCap.Flat,
                                "profile" + profile.Name, count++));
                            // Only the selected contour's profiles carry a name@distance label.
                            if (contour == set.SelectedContour)
                            {
                                var label = new ShapeText(lineStart,
                                    SweepProfile.DEFAULT_PROFILE_NAME + "@" + Units.FormatAsChosenLengthUnits(profile.UserEnteredContourDistance.GetValueOrDefault(), "0.##", null),
                                    Colors.Black, "profileLabel" + count.ToString());
                                label.Id = count++;
                                shapes4.Add(label);
                            }
                        }
                    }
                    // Catchment area labels are shown only with hydraulics on and accumulated data
                    // present.
                    if (_data.HydraulicsEnabled && contour.AccumulatedAreaDataUserUnits?.Count > 0)
                    {
                        // A side's label is hidden when ReverseRightGrade is set, both sides have
                        // results, and the slope sign points away from that side. At exactly zero
                        // slope under those conditions neither label is shown.
                        bool showLeftArea = contour.HasLeftResults
                            && (!set.ReverseRightGrade || !contour.HasRightResults || !(set.SlopePercent <= 0));
                        bool showRightArea = contour.HasRightResults
                            && (!set.ReverseRightGrade || !contour.HasLeftResults || !(set.SlopePercent >= 0));
                        if (showLeftArea)
                            addAreaText(contour.PathLeft2D.Last(),
                                contour.AccumulatedAreaDataUserUnits.Max(pt => pt.X <= 0 ? pt.Y : (double?)null),
                                contour.LeftStopReason);
                        if (showRightArea)
                            addAreaText(contour.PathRight2D.Last(),
                                contour.AccumulatedAreaDataUserUnits.Max(pt => pt.X >= 0 ? pt.Y : (double?)null),
                                contour.RightStopReason);
                    }
                }
            }

            // Nothing is added while water results are being computed or are dirty, or when there
            // is no area. Stopped contours get the larger label offset; drawContourLines places a
            // stop-reason marker at the end of such paths.
            void addAreaText(Point location, double? totalArea, ContourStopReason stopReason)
            {
                if (_data.IsUpdatingHydraulics || DirtyHydraulics || !totalArea.HasValue)
                    return;
                var text = $"{totalArea:N2} {Units.CurrentAreaUnitAbbreviation()}";
                var areaText = new ShapeText(location, text, Colors.Navy, "catchmentArea" + count.ToString());
                areaText.Id = count++;
                areaText.Offset = stopReason == ContourStopReason.NotStopped ? 8 : 12;
                shapes4.Add(areaText);
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes4, shapes4);
            // Prevailing slope and uphill state for the selected set are refreshed after every
            // indicator redraw.
            _data.RefreshPrevailingSlopeAndIsUphill(_data.SelectedContourSet);
        }

        /// <summary>
        /// Draws a single hover marker on layer 6, which is cleared first; NaN just clears it. The
        /// contour defaults to the selected one, the cross-line extends markerWidth on each side,
        /// and the label reads name@distance.
        /// </summary>
        public void drawPositionMarker(string name, double dirtMarkerDistance, ContoursTool.ContourModels.Contour contour, Color? color = null)
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes6);
            if (double.IsNaN(dirtMarkerDistance))
                return;
            int markerWidth = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0)).Width;
            markerWidth = markerWidth < 2 ? 2 : markerWidth;
            int shapeId = 0;
            var shapes = new List<IShape>();
            var set = _data.SelectedContourSet;
            contour = contour ?? set.SelectedContour;
            if (contour != null)
            {
                var sweepLine = contour.SweepLine;
                var path = contour.GetPath(set.IsUphill).Select(p => p.ToPoint3D()).Reverse().ToList();
                sweepLine.Points = path;
                var line2D = sweepLine.Points2D;
                if (path.CountIsGreaterOrEqualTo(2))
                {
                    double distance = ContourSweepDistance.Convert(contour, set.IsUphill, dirtMarkerDistance);
                    double length = PolyLineUtils.Length(line2D);
                    // Out-of-range distances return with layer 6 already cleared and the
                    // prevailing-slope refresh skipped.
                    if (distance < 0 || Math.Truncate(distance) > Math.Truncate(length))
                        return;
                    double leftOffset = -markerWidth;
                    double rightOffset = markerWidth;
                    var lineStart = PolyLineUtils.PointAtDistanceAlongLine(line2D, distance + markerWidth / 2);
                    var lineEnd = PointAtDistanceAlongInfiniteLine(line2D, distance - markerWidth / 2);
                    var midPoint = ((lineEnd.ToVector() + lineStart.ToVector()) / 2).ToPoint();
                    var center = PointAtDistanceAlongInfiniteLine(line2D, distance);
                    lineStart = GeoCalcs.RotatePointAroundPoint(lineStart, midPoint, 90);
                    lineEnd = GeoCalcs.RotatePointAroundPoint(lineEnd, midPoint, 90);
                    var bearing = GeoCalcs.Points2Bearing(lineStart, lineEnd);
                    lineStart = GeoCalcs.MovePoint(center, bearing, leftOffset);
                    lineEnd = GeoCalcs.MovePoint(center, bearing, rightOffset);
                    var brush = new SolidColorBrush(Color.FromArgb(155, 155, 155, 155));
                    shapes.Add(new ShapeCircle(center, 5f, brush, "") { Id = shapeId++ });
                    shapes.Add(new ShapeLine(lineStart, lineEnd, color ?? Colors.Yellow, 2, DashStyles.Solid, PenLineCap.Flat,
                        "MouseOverMarker", shapeId++));
                    var label = new ShapeText(lineStart,
                        name + "@" + Units.FormatAsChosenLengthUnits(dirtMarkerDistance, "0.##", null),
                        Colors.Black, "profileLabel" + shapeId.ToString());
                    label.Id = shapeId++;
                    shapes.Add(label);
                }
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes6, shapes);
            }
            _data.RefreshPrevailingSlopeAndIsUphill(_data.SelectedContourSet);
        }

        /// <summary>
        /// Removes every map layer this editor draws into and drops the cached node lists, so the
        /// next draw builds new ones.
        /// </summary>
        public override void Clear()
        {
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes5);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes6);
            MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
            MapControl?.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            _listOfStartDragpoints = null;
            _listOfStopDragpoints = null;
        }

        /// <summary>
        /// Layers 5 and Nodes share offset +3 and layers 4 and Nodes2 share +4; layer 6, the hover
        /// marker, is on top at +5.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl?.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 4);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes5, zIndex + 3);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes6, zIndex + 5);
            MapControl?.SetLayerZIndex(MapperLayerNameNodes, zIndex + 3);
            MapControl?.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 4);
        }

        /// <summary>
        /// Picks the nearest insertion candidate across the start line and every stop line.
        /// Stop-line indexes are shifted by the start-line length plus the lengths of earlier stop
        /// lines. With a 3-point start line and a 4-point first stop line, candidate 1 on the
        /// second stop line gets index 1 + 3 + 4 = 8.
        /// </summary>
        private void showPotentialNode(Point geoPosition, bool show = true)
        {
            if (!show)
            {
                ShowPotentialNode(false);
                return;
            }
            var closestPoint = default(Point);
            var index = GetClosestPoint(geoPosition, _data.StartLinePotentialPoints, out var dist);
            if (index >= 0)
                closestPoint = _data.StartLinePotentialPoints[index];

            int indexOffset = _data.CurrentStartLine != null
                                        ? _data.CurrentStartLine.Count
                                        : 0;

            foreach (var stopLine in _data.StopLines)
            {
                var sLines = ContourBankData.GetPotentialPoints(stopLine);
                int idx = GetClosestPoint(geoPosition, sLines, out var sLineDist);

                if (sLineDist < dist)
                {
                    closestPoint = sLines[idx];
                    index = idx + indexOffset;
                    dist = sLineDist;
                }
                indexOffset += stopLine.Count;
            }
            // The index is reset to -1 and set again only when the candidate is within
            // POTENTIAL_NODE_VISIBILITY_DISTANCE, so a marker that is out of range cannot be
            // inserted.
            _potentialPointIndex = -1;
            if (dist <= POTENTIAL_NODE_VISIBILITY_DISTANCE)
            {
                _potentialNode.CenterUtm = closestPoint;
                MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode }, true, false);
                _potentialPoint = closestPoint;
                _potentialPointIndex = index;
                ShowPotentialNode(true);
            }
            else
            {
                ShowPotentialNode(false);
            }
        }

        public void ShowPotentialNode(bool show)
        {
            // Hides the marker by setting its layer's opacity to 0 rather than deleting it, so
            // showing it again is cheap.
            MapControl?.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, show ? 1 : 0);
        }

        /// <summary>
        /// Draws one polyline per set's start line; the selected set uses solid blue and the others
        /// half-transparent blue.
        /// </summary>
        private void drawStartLines()
        {
            ShowPotentialNode(false);
            if (_data.ContourSets.Count == 0)
                return;
            var list = new List<IShape>();
            var segmentId = 0;

            foreach (var set in _data.ContourSets)
            {
                var layer = set.StartLine;
                if (layer != null)
                {
                    var color = set == _data.SelectedContourSet
                                ? START_LINE_COLOR
                                : START_INACTIVE_LINE_COLOR;
                    var line = new ShapePolyLine(layer.ToArray(), color,
                        2.5, DashStyles.Solid, PenLineCap.Flat, "Start Line", segmentId++);
                    list.Add(line);
                }
            }
            MapControl?.SetInteractiveShapes(MapperLayerNameShapes, list);
        }

        private static readonly Color START_LINE_COLOR = Colors.Blue;
        private static readonly Color START_INACTIVE_LINE_COLOR = Color.FromArgb(128, 0, 0, 255);

        /// <summary>
        /// Updates everytime a new point is added or the line is cleared
        /// </summary>
        private void drawStopLines()
        {
            // Clears and redraws all stop lines in red; with no stop lines the layer is left
            // empty.
            ShowPotentialNode(false);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            if (_data.StopLines.Count == 0)
                return;
            var list = new List<IShape>();
            var segmentId = 0;
            foreach (var stopLine in _data.StopLines)
            {
                var line = new ShapePolyLine(stopLine.ToArray(), Colors.Red, 2.5, DashStyles.Solid, PenLineCap.Flat, "Stop Line", segmentId++);
                list.Add(line);
            }
            MapControl?.SetInteractiveShapes(MapperLayerNameShapes2, list);
        }

        private void drawStartLineNodes()
        {
            // Without a selected set there are no start nodes to drag, so the layer is removed.
            if (_data.SelectedContourSet == null)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                return;
            }
            var startNodes = _data.SelectedContourSet.StartLine;
            if (startNodes == null)
            {
                return;
            }
            int nodeCount = startNodes.Count;
            // The cached list is rebuilt when the node count changes. At the same count it is
            // filled and the points are moved in place (UpdateDraggablePointsLayer with a copy); a
            // new list goes through SetDraggablePointsLayer.
            if (_listOfStartDragpoints == null)
            {
                _listOfStartDragpoints = new List<DraggablePoint>(nodeCount);
            }
            else if (_listOfStartDragpoints.Count != nodeCount)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                _listOfStartDragpoints = new List<DraggablePoint>(nodeCount);
            }
            bool haveListOfStartDragpoints = _listOfStartDragpoints.Count > 0;
            for (int i = 0; i < startNodes.Count; i++)
            {
                if (haveListOfStartDragpoints)
                {
                    _listOfStartDragpoints[i].CenterUtm = startNodes[i];
                }
                else
                {
                    // Start nodes are named with ABCPointNames.IndexToName, which getVertexIndex
                    // reverses with NameToIndex.
                    _listOfStartDragpoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = ABCPointNames.IndexToName(i),
                        CenterUtm = startNodes[i],
                        PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = Colors.White
                    });
                }
            }
            if (haveListOfStartDragpoints)
                MapControl?.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_listOfStartDragpoints), true, true);
            else
                MapControl?.SetDraggablePointsLayer(MapperLayerNameNodes, _listOfStartDragpoints, true, true);
        }

        /// <summary>
        /// Updates everytime a new point is added or the line is cleared
        /// </summary>
        private void drawStopLinesNodes()
        {
            // Stop nodes are numbered continuously across stop lines: lines of 3 and 2 points give
            // "_0" to "_4". getVertexIndex turns these into combined indexes by adding the
            // start-line length.
            if (_data.StopLines.Count == 0)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
                return;
            }

            int nodeCount = 0;
            foreach (var stopLine in _data.StopLines)
                nodeCount += stopLine.Count;

            if (_listOfStopDragpoints == null)
            {
                _listOfStopDragpoints = new List<DraggablePoint>(nodeCount);
            }
            else if (_listOfStopDragpoints.Count != nodeCount)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
                _listOfStopDragpoints = new List<DraggablePoint>(nodeCount);
            }
            bool haveListOfStopDragpoints = _listOfStopDragpoints.Count > 0;

            int dragPointIndex = 0;
            foreach (var stopLine in _data.StopLines)
            {
                for (int i = 0; i < stopLine.Count; i++)
                {
                    var pointIndex = dragPointIndex + i;
                    if (haveListOfStopDragpoints)
                    {
                        _listOfStopDragpoints[pointIndex].CenterUtm = stopLine[i];
                    }
                    else
                    {
                        _listOfStopDragpoints.Add(new DraggablePoint
                        {
                            DisplayName = false,
                            PointName = "_" + pointIndex.ToString(),
                            CenterUtm = stopLine[i],
                            PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
                            DraggablePointType = DraggablePointTypes.Circle,
                            FillColor = Colors.White,
                            BorderColor = Colors.Red
                        });
                    }
                }
                dragPointIndex += stopLine.Count;
            }
            if (haveListOfStopDragpoints)
                MapControl?.UpdateDraggablePointsLayer(MapperLayerNameNodes2, new List<DraggablePoint>(_listOfStopDragpoints), true, true);
            else
                MapControl?.SetDraggablePointsLayer(MapperLayerNameNodes2, _listOfStopDragpoints, true, true);
        }

        /// <summary>
        /// Guidelines are drawn by the layer itself; the token lets a newer throttled redraw cut
        /// this one short.
        /// </summary>
        private void drawGuideLines(CancellationToken token)
            => _data.DrawGuideLines(token);

        /// <summary>
        /// A contour line is a polyline so therefore use 2 nodes
        /// </summary>
        private void drawContourLines(CancellationToken token)
        {
            // Token checks between steps let a newer redraw request abandon this one before it
            // writes stale shapes.
            token.ThrowIfCancellationRequested();
            SetZIndex(ZIndex);
            token.ThrowIfCancellationRequested();
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            token.ThrowIfCancellationRequested();
            var list = new List<IShape>();
            int segmentId = 0;
            foreach (var set in _data.ContourSets)
            {
                token.ThrowIfCancellationRequested();
                var segments = set.GetContourShapes(set == _data.SelectedContourSet);
                if (segments != null)
                    foreach (var segment in segments)
                    {
                        // Forces ids to increase strictly across all sets. Segments with ids 0, 1
                        // become 1, 2, and a second set's 0, 1 become 3, 4.
                        if (segment.Id <= segmentId)
                            segment.Id = segmentId + 1;
                        list.Add(segment);
                        segmentId = segment.Id;
                    }
            }

            if (list.Count > 0)
            {
                // Stop markers take ids above every segment id, so they cannot collide with one.
                int stopReasonId = list.Max(shape => shape.Id) + 1;
                foreach (var set in _data.ContourSets)
                {
                    foreach (var c in set.Contours)
                    {
                        token.ThrowIfCancellationRequested();
                        // A marker is placed at the last point of each traced side that stopped
                        // for a reason that has a marker.
                        if (c.Direction == Handedness.Right
                                || c.Direction == Handedness.Both)             // Right Path
                        {
                            if (c.RightStopReason != ContourStopReason.NotStopped)
                            {
                                var marker = stopReasonToMarker(c.RightStopReason, stopReasonId++);
                                if (marker != null && c.PathRight?.LastOrDefault() is XYZPoint rightEnd)
                                {
                                    marker.X = rightEnd.X;
                                    marker.Y = rightEnd.Y;
                                    list.Add(marker);
                                }
                            }
                        }
                        if (c.Direction == Handedness.Left
                              || c.Direction == Handedness.Both)             // Left Path
                        {
                            if (c.LeftStopReason != ContourStopReason.NotStopped)
                            {
                                var marker = stopReasonToMarker(c.LeftStopReason, stopReasonId++);
                                if (marker != null && c.PathLeft?.LastOrDefault() is XYZPoint leftEnd)
                                {
                                    marker.X = leftEnd.X;
                                    marker.Y = leftEnd.Y;
                                    list.Add(marker);
                                }
                            }
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                MapControl?.SetInteractiveShapes(MapperLayerNameShapes3, list);
            }
        }

        // keep in sync with the contour design settings text window
        private ShapePoint stopReasonToMarker(ContourStopReason outcome, int id)
        {
            // Circular, NoContourFound and NotStopped get no marker; any reason not listed falls
            // to the yellow star.
            switch (outcome)
            {
                case ContourStopReason.NotStopped:
                case ContourStopReason.Circular:
                case ContourStopReason.NoContourFound:
                    return null;
                case ContourStopReason.StopLineSwitch:
                    return new ShapePoint(PointTypes.Rectangle, 15, Colors.Orange, id);
                case ContourStopReason.CommittedPileup:
                    return new ShapePoint(PointTypes.DownTriangle, 15, Colors.Gray, id);
                case ContourStopReason.HorizontalBoundary:
                    return new ShapePoint(PointTypes.UpTriangle, 15, Colors.Purple, id);
                case ContourStopReason.Minimized:
                    return new ShapePoint(PointTypes.UpTriangle, 15, Colors.Red, id);
                default:
                    return new ShapePoint(PointTypes.Star, 15, Colors.Yellow, id);
            }
        }

        /// <summary>
        /// Returns null without a selected surface or without any contour path; otherwise it adds
        /// the contour-cell raster to a clone of the surface, leaving the surface itself unchanged.
        /// </summary>
        public RasterStore GetCombinedDesignSurfaceRasterStore()
        {
            if (_data.SelectedSurface == null)
                return null; // refuse to do anything without selected surface

            RasterStore contourBankLayer = createContourBanksLayer(_data.SelectedSurfaceRasterStore);
            if (contourBankLayer == null)
                return null; // refuse to do anything without contours

            return OverlayRasterStoresByAddition((RasterStore)_data.SelectedSurfaceRasterStore.Clone(), contourBankLayer);
        }

        private RasterStore createContourBanksLayer(RasterStore raster)
        {
            // Collects the non-empty path of every contour in every set, traced in the set's
            // uphill or downhill direction.
            var paths = new List<IReadOnlyList<XYZPoint>>();
            foreach (var set in _data.ContourSets)
            {
                if (set.Contours != null && set.Contours.Count > 0)
                {
                    foreach (var c in set.Contours)
                    {
                        var path = c.GetPath(set.IsUphill);
                        if (path != null && path.Any())
                            paths.Add(path);
                    }
                }
            }

            if (paths.Count == 0)
                return null;

            var pts = createPointsUsingBresenhamLines(paths, raster);
            return createRasterStoreUsingBresenhamLines(pts, raster);
        }

        /// <summary>
        /// Each pair of consecutive path points is mapped to grid cells and joined with a Bresenham
        /// line; the HashSet keeps each cell once, even where paths cross or share cells.
        /// </summary>
        private List<Point<int>> createPointsUsingBresenhamLines(List<IReadOnlyList<XYZPoint>> paths, RasterStore raster)
        {
            var gridPoints = new HashSet<Point<int>>();

            Rect gridEnvelope = raster.Envelope;
            double[,] grid = raster.GetGrid();

            foreach (var path in paths)
            {                // Create bresenham cells for each LineGeometry
                for (var i = 0; i < path.Count - 1; i++)
                {
                    var curPoint = path[i];
                    var prevPoint = path[i + 1];

                    PoInt ptBelow = GetGridLocation(gridEnvelope, grid, (Point)curPoint);
                    PoInt ptPrevious = GetGridLocation(gridEnvelope, grid, (Point)prevPoint);

                    var points = GetPointsOnLine(ptBelow.X, ptBelow.Y, ptPrevious.X,
                        ptPrevious.Y).ToList();

                    foreach (var p in points)
                    {
                        if (!gridPoints.Contains(p))
                            gridPoints.Add(p);
                        else
                            continue;
                    }
                }
            }
            return gridPoints.ToList();
        }

        private RasterStore createRasterStoreUsingBresenhamLines(List<Point<int>> points, RasterStore raster)
        {
            // Builds a raster with the source's size and null value in which every cell is null
            // except the marked cells.
            var newRaster = raster.Clone(null);
            int colCount = newRaster.ColumnCount;
            int rowCount = newRaster.RowCount;
            double nullValue = newRaster.NullValue;
            double[,] grid = InitializeGridWithValue(colCount, rowCount, nullValue);
            foreach (var point in points)
            {
                // Offsets -1 and 0 on each axis mark a 2×2 block for each point, with the cell
                // itself at the lower-right; cells outside the grid are skipped.
                for (var i = -1; i < 1; i++)
                    for (var j = -1; j < 1; j++)
                    {
                        var x = point.X + i;
                        var y = point.Y + j;

                        if (x >= 0 && x < colCount && y >= 0 && y < rowCount)
                            grid[x, y] = 1;
                    }
            }
            newRaster.SetGrid(grid);
            newRaster.ContinuousColorTable = null;
            newRaster.ColorTableList = new List<DiscreteColorTableEntry>() { new DiscreteColorTableEntry(0, 2, 0, 0, 0, 255) };
            newRaster.RasterName = "Contour points";
            return newRaster;
        }

        /// <summary>
        /// Applies the sweep design for every contour with results and stores per-contour cut and
        /// fill volumes and the overall cut/fill ratio on the data.
        /// </summary>
        public static RasterStoreFast GetOutputRasterStore(ContourBankData data,
            System.ComponentModel.ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            RasterStoreFast rasterStore = null;
            var sweepLines = new List<ControlOverlays.ContoursTool.ContourModels.SweepLineForContour>();
            // get raster and sweeplines on the UI thread since overlays are still using raster stores.
            // We aren't technically editing the raster, but we could still try to read at the same time we are writing,
            // so it's safer to get this on the same thread overall.
            DispatcherHelper.RunOnUI(() =>
            {
                // The fast raster and the sweep line list are taken on the UI thread at Send
                // priority before the background design starts.
                rasterStore = data.SelectedSurfaceRasterStore.ToFastRaster();
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var set in data.ContourSets)
                {
                    foreach (var contour in set.Contours)
                    {
                        if (contour.HasLeftResults || contour.HasRightResults)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            sweepLines.Add(contour.SweepLine);
                        }
                    }
                }
            }, DispatcherPriority.Send);

            try
            {
                var results = SweepDesign.ApplyWithDetailedStats(
                    rasterStore,
                    sweepLines,
                    progress: progressUpdater,
                    cancellationToken: cancellationToken);
                // Results come back in the same order as sweepLines, so index i writes volumes to
                // the matching contour.
                for (int i = 0; i < sweepLines.Count; i++)
                {
                    sweepLines[i].CutVolumeM3 = results[i].cutVolumeM3;
                    sweepLines[i].FillVolumeM3 = results[i].fillVolumeM3;
                }
                var (totalCutVolumeM3, _, totalFillVolumeM3, _) = SweepDesignResult.Merge(results);
                cancellationToken.ThrowIfCancellationRequested();

                var cutFillRatio = totalCutVolumeM3 / totalFillVolumeM3;
                data.LatestCutFillRatio = cutFillRatio;
            }
            catch (AggregateException ex)
            {
                var sb = new StringBuilder();
                sb.Append("The contour design encountered these issues:");
                foreach (var e in ex.InnerExceptions)
                {
                    sb.Append("\n • ");
                    sb.Append(e.Message);
                }
                MessageBoxHelper.ShowNonblocking(sb.ToString(), "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return rasterStore;
        }

        /// <summary>
        /// Returns the positive angle between the 2 lines without lifting the pen between the end of the first line and the beginning of the second line
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <param name="pt3"></param>
        /// <param name="pt4"></param>
        /// <returns></returns>
        public static double GetAngleDeg(Point pt1, Point pt2, Point pt3, Point pt4)
        {
            var angle1 = Math.Atan2(pt2.Y - pt1.Y,
                        pt2.X - pt1.X);
            var angle2 = Math.Atan2(pt4.Y - pt3.Y,
                        pt4.X - pt3.X);
            var angle = UnitConversions.Rad2Deg(angle2 - angle1);
            //Lets make sure the angle works on the compass heading like system
            if (angle < -180)
                angle += 360;
            else if (angle > 180)
                angle -= 360;

            return angle;
        }

        /// <summary>
        /// Writes one cell's height change into gridNew. Within half the bank width the change is
        /// the full bankHeight. Beyond it the surface falls linearly from the crest to the ditch
        /// bottom sampled further out along the line from the drain centre. Always returns true.
        /// </summary>
        public static bool CalcBankHeight(double bankHeight, double bankWidth, double symmetricBatterDistance,
            double centerElevation, ref Rect gridEnvelope, double[,] grid, double nullValue, double[,] gridNew, int x, int y,
            ref Point location, ref Point drainCenterPoint, double perpDistance)
        {
            double bankCenterElevation = centerElevation + bankHeight;

            double diff;
            if (perpDistance <= (bankWidth / 2))
            {
                //If we are on the actual structure
                diff = bankHeight;
            }
            else
            {
                //Lets draw a line from the center of the drain
                double dis = perpDistance - (bankWidth / 2);
                // dis2 is the remaining distance to the batter's outer edge. With width 4, batter
                // 6 and perpDistance 5: dis = 3, dis2 = 2 + 6 - 5 = 3, and proMult = (5 + 3) / 5 =
                // 1.6.
                double dis2 = ((bankWidth / 2) + symmetricBatterDistance) - perpDistance;
                double proMult = (perpDistance + dis2) / perpDistance;
                var newPoint = Interpolate(drainCenterPoint, location, proMult);

                // try and get the value of the bottom of the ditch, but account for any void spaces along the way.
                double bottomOfDitchValue = GetRasterValue(grid, gridEnvelope, nullValue, newPoint.X, newPoint.Y);
                // While the sample hits null, the sample point moves one unit back toward the
                // cell, with dis2 floored at 0.
                while (bottomOfDitchValue == nullValue)
                {
                    // if this drain direction only uses results from one side and there is a void space on this side,
                    // just use the last valid value, even though we won't use this value, we are using this for a predictable
                    // distance measurement.
                    dis2--;
                    if (dis2 < 0) //just in case we are off the edge
                        dis2 = 0;

                    proMult = (perpDistance + dis2) / perpDistance;
                    newPoint = Interpolate(drainCenterPoint, location, proMult);
                    bottomOfDitchValue = GetRasterValue(grid, gridEnvelope, nullValue, newPoint.X, newPoint.Y);
                }
                // The crest plus dis/(dis + dis2) of the way to the ditch bottom, minus the
                // existing ground. With 3 and 3 this is halfway down.
                diff = (bankCenterElevation) + (dis / (dis + dis2)) * (bottomOfDitchValue - (bankCenterElevation)) - grid[x, y];
            }

            CalcHeightAtLocation(gridNew, x, y, diff, nullValue);
            return true;
        }

        /// <summary>
        /// Merges a new change into a cell. A null cell takes it; a non-negative change replaces a
        /// smaller value; a negative change replaces a larger one. Existing 0.5 with 0.8 gives 0.8;
        /// existing 0.5 with -0.2 gives -0.2; existing -1 with 0.3 gives 0.3.
        /// </summary>
        public static void CalcHeightAtLocation(double[,] gridNew, int x, int y, double diff, double nullValue)
        {
            double value = gridNew[x, y];

            if (value == nullValue)
                value = diff;
            else
            {
                if (diff >= 0)
                {
                    if (diff > value)
                        value = diff;
                }
                else if (diff < value)
                    value = diff;
            }
            gridNew[x, y] = value;
        }

        public async Task ApplyDirtExport(bool isTemporaryLayer, bool showCutFill = false)
        {
            // A balance export needs a current design raster, so a pending change is applied
            // first, with the busy indicator shown.
            if (_data.RequiresUpdate)
            {
                MessageBoxHelper.ShowNonblocking(
                        "We first need to generate a preview layer to work off. This is the same as if we were applying the design by clicking \"Now\"");
                await ApplyContourDesignAsync(showBusyIndicator: true);
            }
            if (_data.SelectedSurfaceRasterStore == null)
            {
                MessageBoxHelper.ShowNonblocking(NGettext.Wpf.Translation._("Select a surface layer to apply to first."));
                return;
            }

            var design = _data.ActiveDesignRaster;
            // Without a stored cut/fill ratio the balance aims for 1.0.
            var cutFillRatio = _data.LatestCutFillRatio ?? 1.0;

            using (var busyStatus = _data.BusyStatus.Start("Balancing Dirt"))
            {
                // Earlier balance surfaces are removed before a new one is made, so only one
                // balance layer exists at a time.
                DeleteDesignBalancePreviewSurfaces();
                var data = _data.ContourSets
                    .SelectMany(s => s.Contours)
                    .Select(c => c.SweepLine)
                    .Select(s => (linePoints: s.Points2D, maxAllowableDistance: s.MaxDistance));
                // Runs the longitudinal balance on the thread pool. Each contour's 2D sweep points
                // and maximum distance are paired with the source surface, the design raster and
                // the ratio, and the busy status provides progress and cancellation.
                var designFast = await Task.Run(() => ControlOverlays.ContoursTool.ContourModels.LongitudinalBalance.Design(
                            data,
                            _data.SelectedSurfaceRasterStore,
                            design,
                            cutFillRatio,
                            _data.BusyStatus.ProgressChangedEventHandler,
                            _data.BusyStatus.CancellationToken));
                // The balance surface is a clone of the selected surface with the balanced grid.
                // It is recorded in both created-surface lists, which is how the delete and
                // persist methods find it later.
                var layer = _data.SelectedSurface.Clone();
                layer.SurfaceType = SurfaceType.Fill;
                layer.IsTemporaryLayer = isTemporaryLayer;
                layer.DisplayName = "Contour Balanced Dirt Design";
                layer.GridLayer.Grid = designFast.Grid;
                layer.IsActive = true;
                _data.CreatedDesignSurfaces.Add(layer);
                _data.CreatedDesignBalanceSurfaces.Add(layer);
                ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(
                    new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(
                        layer, layer, 0, true, null), MapControl);
                _data.HasDesignBalanceLayer = true;

                DeleteCutFillSurfaces();
                if (showCutFill)
                {
                    // Without a design raster the cut/fill display is skipped, after the balance
                    // layer has already been added.
                    if (design == null)
                        return;

                    var cutFillSurface = ElevationLayerVariables.CreateDifferenceLayer(new[] { layer }, new[] { _data.SelectedSurface }, out var _);
                    // Zero differences become null so that unchanged cells are not coloured in the
                    // cut/fill bitmap.
                    cutFillSurface.GridLayer.Grid = cutFillSurface.GridLayer.Grid
                         .ReplaceValueInPlace(0, cutFillSurface.GridLayer.NullValue);
                    var bitmap = ElevationLayerVariables.CreateDifferenceBitmap(cutFillSurface);
                    MapControl.AddRasterData(
                        TEMP_CUTFILL_BALANCE_SURFACE_NAME,
                        cutFillSurface.GridLayer.Envelope,
                        bitmap);
                    _data.HasCutFillBalanceLayer = true;
                }
            }
        }

        public async Task ApplyContourDesignAsync(bool showBusyIndicator, CancellationToken token = default)
        {
            // Cancels any busy operation in progress and clears the flag so this run starts
            // uncancelled.
            _data.BusyStatus.Cancel();
            _data.BusyStatus.IsCancelled = false;

            var finalizeMarkerWasCancelled = false;
            if (showBusyIndicator)
            {
                using (_data.BusyStatus.Start("Applying contours"))
                {
                    try
                    {
                        await Task.Run(() => applyContourDesign(token)).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    { } // ignore
                    // RequiresUpdate stays true when the run was cancelled, so a later persist or
                    // export applies again. IsCancelled is set again after the busy scope ends, so
                    // callers that await this method still see the outcome.
                    finalizeMarkerWasCancelled = _data.BusyStatus.IsCancelled;
                    _data.RequiresUpdate = finalizeMarkerWasCancelled;
                }
                _data.BusyStatus.IsCancelled = finalizeMarkerWasCancelled;
            }
            else
            {
                try
                {
                    await Task.Run(() => applyContourDesign(token)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                { } // ignore
            }
        }

        /// <summary>
        /// Runs on the thread pool. The design is cancelled either by the busy status or by the
        /// caller's token, through a linked source. RequiresUpdate is cleared up front, and
        /// IsApplyingUpdates spans the whole run.
        /// </summary>
        private void applyContourDesign(CancellationToken token)
        {
            if (_data.SelectedSurface == null)
                return;
            _data.RequiresUpdate = false;
            _data.IsApplyingUpdates = true;
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(_data.BusyStatus.CancellationToken, token))
            {
                try
                {
                    // Passing null refreshes the prevailing slope and uphill state, presumably for
                    // all sets, before the sweep reads them.
                    _data.RefreshPrevailingSlopeAndIsUphill(null);

                    var designRaster = GetOutputRasterStore(
                            _data, _data.BusyStatus.ProgressChangedEventHandler, linkedSource.Token);
                    // Layer changes must happen on the UI thread: the preview surface is swapped,
                    // temporary polyline overlays are dropped, and a redraw is requested.
                    DispatcherHelper.RunOnUI(() =>
                    {
                        showPreviewLayer(_data.ElevationLayers, _data.SelectedSurface, designRaster);

                        _data.OverlayLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(
                            s => s.IsTemporaryLayer && s is PolylineOverlay));
                        _data.CreatedDesignSurfaces.RemoveAll(
                            s => s.IsTemporaryLayer && s is PolylineOverlay);

                        // It is odd that we have to redraw after the calculation in
                        // order to draw the pnodes in the right color.
                        _redrawDebouncer.Kick();
                    }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    MessageBoxHelper.ShowNonblocking($"An error has occurred during the design. Details: {e.Message}");
                    Telemetry.TrackException(e);
                }
                finally
                {
                    // This is here to give the busy indicator enough time to update, even if the
                    // operation doesn't take very long.
                    Thread.Sleep(100);
                    _data.IsApplyingUpdates = false;
                }
            }
        }

        /// <summary>
        /// Replaces the previous preview surface with a new one built from designRaster. An
        /// existing preview's display name is kept, so repeated applies do not rename the layer.
        /// </summary>
        private void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, RasterStoreFast designRaster)
        {
            if (sourceLayer == null)
                return;
            // if running a cancel, the temporary designSurface should
            // stay, while we calculate the new one.
            string displayName = null;
            if (_data.ActiveDesignSurface != null)
            {
                displayName = _data.ActiveDesignSurface.DisplayName;
                // The old preview is found by NameOrId. In unit tests it is removed directly;
                // otherwise it goes through the LayerDelete command with its index.
                var index = elevationLayers.IndexOf(
                        elevationLayers.Where(l => l.NameOrId == _data.ActiveDesignSurface.NameOrId).FirstOrDefault());
                if (index != -1)
                {
                    if (IsInUnitTest)
                        _data.ElevationLayers.Remove(_data.ActiveDesignSurface);
                    else
                        ControlLayerManagement.Commands.LayerDelete.Execute(
                                new Tuple<LayerVariablesCollection, int>(elevationLayers, index),
                                MapControl);
                }
                _data.ActiveDesignSurface = null;
            }

            if (designRaster != null)
            {
                // The preview is a temporary Fill clone of the source surface carrying the design
                // grid. It becomes ActiveDesignSurface and is recorded in CreatedDesignSurfaces
                // for later cleanup or persisting.
                var outputLayer = sourceLayer.Clone();
                _data.ActiveDesignRaster = designRaster;
                outputLayer.SurfaceType = SurfaceType.Fill;
                outputLayer.IsTemporaryLayer = true;
                outputLayer.DisplayName = displayName ?? formatOutputName(sourceLayer.DisplayName);
                outputLayer.GridLayer.Grid = designRaster.Grid;
                outputLayer.IsActive = true;
                _data.ActiveDesignSurface = outputLayer;
                _data.CreatedDesignSurfaces.Add(_data.ActiveDesignSurface);
                if (IsInUnitTest)
                    _data.ElevationLayers.Add(_data.ActiveDesignSurface);
                else
                    ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(
                            new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
                                (_data.ActiveDesignSurface, _data.ActiveDesignSurface, 0, true, null), MapControl);
            }
            if (_data.StatsWindowOpen)
                UpdateCutFillStatsInfo();
            // Runs even when designRaster is null, in which case the old cut/fill display is
            // simply removed.
            showCutFillSurfaceIfRequired(sourceLayer, _data.ActiveDesignSurface);
        }

        private void showCutFillSurfaceIfRequired(ElevationLayerVariables source, ElevationLayerVariables design)
        {
            // The cut/fill raster layers are always removed first, so switching the option off or
            // having no design leaves nothing stale on the map.
            DeleteCutFillSurfaces();
            if (!_data.ShowCutFillSurface || design == null)
                return;
            var cutFillSurface = ElevationLayerVariables.CreateDifferenceLayer(new[] { design }, new[] { source }, out var _);
            // A null difference layer is reported with each grid's size and non-null count, using
            // -1 for anything missing, and nothing is drawn.
            if (cutFillSurface == null)
            {
                var layer1 = design?.GridLayer;
                var layer2 = source?.GridLayer;
                var grid1 = layer1?.Grid;
                var grid2 = layer2?.Grid;
                int columns1 = -1;
                int columns2 = -1;
                int rows1 = -1;
                int rows2 = -1;
                int nonNulls1 = -1;
                int nonNulls2 = -1;
                if (grid1 != null)
                {
                    columns1 = grid1.GetLength(0);
                    rows1 = grid1.GetLength(1);
                    nonNulls1 = layer1?.Stats?.Count ?? -1;
                }
                if (grid2 != null)
                {
                    columns2 = grid2.GetLength(0);
                    rows2 = grid2.GetLength(1);
                    nonNulls2 = layer2?.Stats?.Count ?? -1;
                }
                Telemetry.Info("Layer difference null in Contours",
                                ("design columns", columns1),
                                ("design rows", rows1),
                                ("design non-nulls", nonNulls1),
                                ("source columns", columns2),
                                ("source rows", rows2),
                                ("source non-nulls", nonNulls2));
                return;
            }
            cutFillSurface.GridLayer.Grid = cutFillSurface.GridLayer.Grid
                 .ReplaceValueInPlace(0, cutFillSurface.GridLayer.NullValue);
            var bitmap = ElevationLayerVariables.CreateDifferenceBitmap(cutFillSurface);
            MapControl.AddRasterData(
                TEMP_CUTFILL_SURFACE_NAME,
                cutFillSurface.GridLayer.Envelope,
                bitmap);
        }

        /// <summary>
        /// Removes both the normal and the balance cut/fill rasters and clears the balance flag.
        /// </summary>
        public void DeleteCutFillSurfaces()
        {
            MapControl?.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            MapControl?.DeleteRasterLayer(TEMP_CUTFILL_BALANCE_SURFACE_NAME);
            _data.HasCutFillBalanceLayer = false;
        }

        /// <summary>
        /// Deletes the balance surfaces from the elevation layers and from the general created
        /// list, then empties the balance list.
        /// </summary>
        public void DeleteDesignBalancePreviewSurfaces()
        {
            if (_data.CreatedDesignBalanceSurfaces != null)
            {
                ControlLayerManagement.Commands.LayersDelete.Execute(
                        new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                _data.ElevationLayers, _data.CreatedDesignBalanceSurfaces), MapControl);
                _data.CreatedDesignSurfaces.RemoveAll(_data.CreatedDesignBalanceSurfaces);
                _data.CreatedDesignBalanceSurfaces.Clear();
            }
            _data.HasDesignBalanceLayer = false;
        }

        /// <summary>
        /// Removes temporary results when the tool closes, but only when created surfaces exist and
        /// at least one is still among the elevation layers.
        /// </summary>
        public void DeleteDesignedSurfacesAndTemporaryOverlays()
        {
            _data.DeleteTemporaryGuidesLayer();
            _data.HasDesignBalanceLayer = false;
            if (_data.CreatedDesignSurfaces.Any() && AnyCreatedLayer())
            {
                // A surface may be temporary, and then be changed to not temporary.
                // Temporary layers should not be carried over to the new contour tool window.
                if (_data.HasBeenApplied)
                {
                    // For an applied layer the newest non-temporary elevation surface is re-added
                    // after the temporary ones are deleted, and auto-update is switched off.
                    var originalSurface = _data.CreatedDesignSurfaces
                        .Where(l => l.IsTemporaryLayer == false && l is ElevationLayerVariables)
                        .LastOrDefault() as ElevationLayerVariables;
                    LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                _data.ElevationLayers,
                                _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                    LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                _data.OverlayLayers,
                                _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer && s is PolylineOverlay).ToList()), MapControl);
                    if (originalSurface != null)
                        LayerAddDesignElevation.Execute(
                              new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
                                  (originalSurface, originalSurface, 0, true, null), MapControl);
                    _data.AutoUpdateChanges = false;
                }
                else
                {
                    // For a layer never applied, every temporary created layer is removed, the
                    // created list is emptied, and the selected surface is reset.
                    if (IsInUnitTest)
                    {
                        _data.ElevationLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
                        _data.OverlayLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
                    }
                    else
                    {
                        LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                    _data.ElevationLayers,
                                    _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                        LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                    _data.OverlayLayers,
                                    _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                    }
                    _data.CreatedDesignSurfaces.Clear();
                    _data.ActiveDesignSurface = null;
                    // No surface was selected, so revert to an given a valid state,
                    // so another surface can be selected easily within the tool.
                    _data.SelectedSurface = null;
                }
                Clear();
            }
        }

        /// <summary>
        /// True when any created surface, matched by NameOrId, is still among the elevation layers.
        /// </summary>
        public bool AnyCreatedLayer()
        {
            if (_data.ElevationLayers != null && _data.CreatedDesignSurfaces != null)
            {
                foreach (var layerId in _data.CreatedDesignSurfaces.Select(l => l.NameOrId))
                {
                    if (_data.ElevationLayers.Any(l => l.NameOrId == layerId))
                        return true;
                }
            }
            return false;
        }

        public async Task PersistChangesAsync()
        {
            // Re-applies when changes are pending or no created surface is on the map any more,
            // and stops if that apply was cancelled.
            if (_data.RequiresUpdate || !AnyCreatedLayer())
            {
                // The contour design needs to be applied before persisting
                // if the data has changed and has not been applied.
                await ApplyContourDesignAsync(true);
                if (_data.BusyStatus.IsCancelled)
                    return;
            }
            // Guidelines might have been deleted when contours are deleted.
            _data.PersistGuidesLayer();
            // The current compaction ratio is stored in the cached dirt-balancing options, so
            // other tools start from it.
            var opts = new DirtBalancingOptions();
            CacheUtil.PopulateFromCache(opts);
            opts.CompactionRatio = _data.Stats.CompactionRatio;
            CacheUtil.SaveCachableValues(opts);
            var newPolylineOverlay = _data.CreateHackyContourPolyline(_data.PersistOverlaylayer?.DisplayName);
            if (newPolylineOverlay != null)
            {
                newPolylineOverlay.IsActive = true;
                newPolylineOverlay.IsTemporaryLayer = false;
                _data.CreatedDesignSurfaces.Add(newPolylineOverlay);
                // On the UI dispatcher, the previously persisted overlay (matched by Id) and all
                // created layers are removed from the overlays, and the new contour polyline is
                // inserted first.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                _data.OverlayLayers,
                                _data.OverlayLayers.Where(l => l.Id == _data.PersistOverlaylayer?.Id).ToList()), MapControl);
                    LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(
                                _data.OverlayLayers, _data.CreatedDesignSurfaces), MapControl);
                    _data.OverlayLayers.Insert(0, newPolylineOverlay);
                });
            }
            // Every created layer becomes permanent, the layer is marked applied, and the
            // temporary cut/fill rasters are removed.
            foreach (var layer in _data.CreatedDesignSurfaces)
                layer.IsTemporaryLayer = false;
            _data.HasBeenApplied = true;
            DeleteCutFillSurfaces();
        }

        /// <summary>
        /// Appends " Contoured" unless it is already present: "Ground" becomes "Ground Contoured",
        /// and "Ground Contoured 2" is unchanged. An empty or null name gives the default.
        /// </summary>
        private static string formatOutputName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Contour Design Surface";
            if (!name.Contains("Contoured"))
                name += " Contoured";
            return name;
        }

        public void UpdateContoursGeometryStatsInfo()
        {
            // Control-point text leaves sampleDistance at NaN, which passes the <= 0 check; only
            // the interpolated text depends on SampleDistance. A SampleDistance of 0, for example,
            // empties just the interpolated text.
            var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";
            _data.Stats.ControlPointText =
                createContoursGeometrySummary(_data.SelectedContourSet.Contours, _data.SelectedSurfaceRasterStore, delimiter, _data.Stats.ShowUnits, false,
                        _data.Stats.IncludeHydraulics);
            _data.Stats.InterpolatedPointText =
                createContoursGeometrySummary(_data.SelectedContourSet.Contours, _data.SelectedSurfaceRasterStore, delimiter, _data.Stats.ShowUnits, true,
                        _data.Stats.IncludeHydraulics, _data.Stats.SampleDistance);
        }

        public void UpdateCutFillStatsInfo()
        {
            // Needs both a selected surface and a design surface; otherwise the text is cleared to
            // null.
            var design = _data.ActiveDesignSurface;
            if (_data.SelectedSurface != null && design != null)
            {
                var old = new[] { _data.SelectedSurface };
                var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";
                var cutFills = ElevationLayerVariables.CreateDifferenceLayer(design, old, out var _);
                _data.Stats.CutFillText = ElevationLayerVariables.GetStatisticsText(
                    cutFills,
                    design,
                    _data.SelectedSurface,
                    _data.Stats.CompactionRatio,
                    delimiter: delimiter,
                    showUnits: _data.Stats.ShowUnits);
                // Each contour gets a line with its ratio and its cut/fill volumes converted to
                // the chosen volume units, with unit labels only when ShowUnits is on.
                _data.Stats.CutFillText += "Cut/Fill per contour:\n";
                string lengthUnits = _data.Stats.ShowUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty;
                string volumeUnits = _data.Stats.ShowUnits ? Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty;
                _data.Stats.CutFillText += string.Join("\n", _data.ContourSets.SelectMany(set => set.Contours)
                            .Select(c =>
                                $"{c.GetNameForStats(lengthUnits)} ratio: {delimiter}{c.SweepLine.RatioDisplay} {delimiter}" +
                                $"({Units.CubicMeters2ChosenVolumeUnits(c.SweepLine.CutVolumeM3):N1}{volumeUnits}" +
                                $"/{Units.CubicMeters2ChosenVolumeUnits(c.SweepLine.FillVolumeM3):N1}{volumeUnits})"));
            }
            else
            {
                _data.Stats.CutFillText = null;
            }
        }

        /// <summary>
        /// Updates the water statistics text.
        /// </summary>
        public void UpdateWaterStatsInfo()
        {
            // Lists the water settings in the chosen units, then each contour's water summary,
            // with an extra blank line after each set.
            if (_data.HydraulicsEnabled)
            {
                var showUnits = _data.Stats.ShowUnits;
                var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";
                var sb = new StringBuilder();
                void appendDetail(string text, string value) => sb.Append(text).Append(": ").Append(delimiter).AppendLine(value);
                var velData = showUnits ? Units.CurrentVelocityUnitAbbreviation() : string.Empty;
                var rainData = showUnits ? Units.CurrentWaterDepthUnitAbbreviation() + "/hr" : string.Empty;
                var rain = Units.Meters2ChosenWaterDepthUnits(_data.RainfallMetersPerHour);
                var vel = Units.MetersPerSecond2ChosenVelocityUnits(_data.MaxFlowVelocityMetersPerSecond);

                sb.AppendLine("Water settings").AppendLine("==============");
                appendDetail("Rainfall intensity", $"{rain:N2}{rainData}");
                appendDetail("Erosion velocity", $"{vel:N3}{velData}");
                appendDetail("Manning's roughness", $"{_data.ManningsRoughness:N4}");
                sb.AppendLine();

                foreach (var set in _data.ContourSets)
                {
                    foreach (var contour in set.Contours)
                    {
                        contour.AppendWaterSummary(sb, delimiter, showUnits);
                        sb.AppendLine();
                    }
                    sb.AppendLine();
                }
                _data.Stats.WaterText = sb.ToString();
            }
            else
            {
                _data.Stats.WaterText = "Water flow is disabled.";
            }
        }

        /// <summary>
        /// Layout looks something like this:
        /// Contour 1 geometry
        /// Contour 2 geometry
        /// ... and potentially more contours.
        /// </summary>
        private static string createContoursGeometrySummary(
            IEnumerable<ContoursTool.ContourModels.Contour> contours,
            RasterStoreFast sourceRaster,
            string delimiter,
            bool showUnits,
            bool interpolate,
            bool withHydraulics,
            double sampleDistance = double.NaN)
        {
            // Returns empty for a non-positive sample distance or no contours; NaN is not <= 0 and
            // goes through.
            if (sampleDistance <= 0 || contours == null)
                return string.Empty;
            var results = new StringBuilder();
            foreach (var contour in contours)
            {
                contour.AppendGeometrySummary(results, sourceRaster, delimiter, showUnits, interpolate, sampleDistance);
                results.AppendLine();
            }
            return results.ToString();
        }

        /// <summary>
        /// Builds the section summary for every contour of every set. Hydraulic columns are
        /// included only when water flow is on and the water data are complete.
        /// </summary>
        public void UpdateSectionStatsInfo()
        {
            var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";
            var sb = new StringBuilder();
            foreach (var set in _data.ContourSets)
            {
                foreach (var contour in set.Contours)
                {
                    contour.AppendSectionSummary(sb, _data.HydraulicsEnabled && _data.HasCompleteWaterData, delimiter, _data.Stats.ShowUnits);
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            _data.Stats.SectionShapesText = sb.ToString();
        }
    }
}
