using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using MapLib.Design_Tools;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// The contour banks tool: sets of contours traced from start lines and stopped by stop
    /// lines, banks swept along them onto the selected surface, and the water they carry. As a
    /// geometry layer its vertices are those of the selected set's start line, then those of each
    /// stop line.
    /// </summary>
    public class ContourBankData : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "ContourBankData";

        private string _mapperId;
        private int _utmZone;
        private string _utmNs = "S";
        private ObservableCollection<ContourSet> _contourSets = new ObservableCollection<ContourSet>();
        private ContourSet _selectedContourSet;
        private ObservableCollection<ObservableCollection<Point>> _stopLines = new ObservableCollection<ObservableCollection<Point>>();
        private ContoursStats _stats = new ContoursStats();
        private LayerVariablesCollection _elevationLayers;
        private LayerVariablesCollection _overlayLayers;
        private ElevationLayerVariables _selectedSurface;
        private RasterStoreFast _selectedSurfaceRasterStore;
        private ElevationLayerVariables _activeDesignSurface;
        private RasterStoreFast _activeDesignRaster;
        private bool _hasDesignBalanceLayer;
        private bool _hasCutFillBalanceLayer;
        private double? _latestCutFillRatio;
        private bool _showCutFillSurface;
        private bool _hydraulicsEnabled;
        private bool _isUpdatingHydraulics;
        private double _manningsRoughness = 0.03;
        private double _rainfallMetersPerHour = 0.05;
        private double _maxFlowVelocityMetersPerSecond = 0.9;
        private bool _autoUpdateChanges = true;
        private bool _requiresUpdate = true;
        private bool _isApplyingUpdates;
        private bool _hasBeenApplied;
        private bool _statsWindowOpen;
        private bool _editSweepProfileNodesDirectly;
        private PolylineOverlay _guidesLayer;

        public ContourBankData()
        {
            _displayName = "Contour banks";
            _contourSets.CollectionChanged += contourSets_CollectionChanged;
        }

        #region Contour sets and lines

        public ObservableCollection<ContourSet> ContourSets
        {
            get => _contourSets;
            set
            {
                _contourSets.CollectionChanged -= contourSets_CollectionChanged;
                setValue(ref _contourSets, value ?? new ObservableCollection<ContourSet>());
                _contourSets.CollectionChanged += contourSets_CollectionChanged;
                SelectedContourSet = _contourSets.FirstOrDefault();
            }
        }

        private void contourSets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SelectedContourSet == null || !_contourSets.Contains(SelectedContourSet))
                SelectedContourSet = _contourSets.FirstOrDefault();
            OnPropertyChanged(nameof(ContourSets));
        }

        /// <summary>
        /// The set being edited, one of ContourSets (the first when the sets are read back).
        /// </summary>
        [XmlIgnore]
        public ContourSet SelectedContourSet
        {
            get => _selectedContourSet;
            set
            {
                if (setValue(ref _selectedContourSet, value, nameof(SelectedContourSet), nameof(CurrentStartLine), nameof(StartLinePotentialPoints),
                    nameof(SlopePercent), nameof(InitialContourDirection), nameof(KernelWidth), nameof(ReverseRightGrade)))
                    OnPropertyChanged(nameof(CurrentStartLine));
            }
        }

        /// <summary>
        /// The start line of the selected set.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Point> CurrentStartLine => SelectedContourSet?.StartLine;

        /// <summary>
        /// The lines the contours stop at.
        /// </summary>
        public ObservableCollection<ObservableCollection<Point>> StopLines
        {
            get => _stopLines;
            set => setValue(ref _stopLines, value ?? new ObservableCollection<ObservableCollection<Point>>());
        }

        /// <summary>
        /// Where a vertex can be put into the selected start line: the middle of each of its
        /// segments (the one between vertex i and i + 1 at index i).
        /// </summary>
        [XmlIgnore]
        public List<Point> StartLinePotentialPoints => GetPotentialPoints(CurrentStartLine);

        /// <summary>
        /// The middle of each segment of the line.
        /// </summary>
        public static List<Point> GetPotentialPoints(IList<Point> line)
        {
            var points = new List<Point>();
            for (int i = 0; line != null && i < line.Count - 1; i++)
                points.Add(new Point((line[i].X + line[i + 1].X) / 2, (line[i].Y + line[i + 1].Y) / 2));
            return points;
        }

        /// <summary>
        /// A new set with a start line across the middle of the selected surface, running up its
        /// slope there (or north on a level surface), a third of the surface's size long.
        /// </summary>
        public ContourSet AddContourSet()
        {
            var set = new ContourSet { Name = "Contours " + (ContourSets.Count + 1) };
            set.AddContour(1);
            ContourSets.Add(set);
            SelectedContourSet = set;
            // The start line goes in once the set is there, so its contours are traced.
            var raster = SelectedSurfaceRasterStore;
            if (raster != null)
            {
                var center = new Point(raster.Envelope.X + raster.Envelope.Width / 2, raster.Envelope.Y + raster.Envelope.Height / 2);
                var aspect = TopoLib.GridCalcs.CalculateAspectSlopeAndElevation(raster.Grid, raster.Envelope, raster.NullValue, center, 5).Item1;
                double uphill = double.IsNaN(aspect) ? 0 : aspect + 180;
                double half = Math.Min(raster.Envelope.Width, raster.Envelope.Height) / 6;
                set.IsUphill = true;
                set.StartLine.Add(GeoCalcs.MovePoint(center, uphill + 180, half));
                set.StartLine.Add(GeoCalcs.MovePoint(center, uphill, half));
            }
            RefreshPrevailingSlopeAndIsUphill(set);
            OnPropertyChanged(nameof(CurrentStartLine));
            return set;
        }

        /// <summary>
        /// A new stop line beside the selected start line's end (or across the surface's middle).
        /// </summary>
        public ObservableCollection<Point> AddStopLine()
        {
            var line = new ObservableCollection<Point>();
            var start = CurrentStartLine;
            var raster = SelectedSurfaceRasterStore;
            if (start?.Count >= 2)
            {
                double bearing = GeoCalcs.Points2Bearing(start[start.Count - 2], start[start.Count - 1]);
                double length = (start[start.Count - 1] - start[start.Count - 2]).Length / 2;
                var at = GeoCalcs.MovePoint(start[start.Count - 1], bearing + 90, length);
                line.Add(GeoCalcs.MovePoint(at, bearing, -length / 2));
                line.Add(GeoCalcs.MovePoint(at, bearing, length / 2));
            }
            else if (raster != null)
            {
                var center = new Point(raster.Envelope.X + raster.Envelope.Width / 2, raster.Envelope.Y + raster.Envelope.Height / 2);
                line.Add(new Point(center.X - raster.Envelope.Width / 8, center.Y));
                line.Add(new Point(center.X + raster.Envelope.Width / 8, center.Y));
            }
            StopLines.Add(line);
            OnPropertyChanged(nameof(StopLines));
            return line;
        }

        /// <summary>
        /// The contours of every set as lines of 3-D points (the design heights).
        /// </summary>
        public List<List<XYZPoint>> GetContourLines3D(out List<Contour> contours)
        {
            var lines = new List<List<XYZPoint>>();
            contours = new List<Contour>();
            foreach (var set in ContourSets)
            {
                foreach (var contour in set.Contours)
                {
                    var path = contour.GetPath(set.IsUphill);
                    if (path.Count < 2)
                        continue;
                    lines.Add(path);
                    contours.Add(contour);
                }
            }
            return lines;
        }

        /// <summary>
        /// For the set (every set when null): whether its start line runs uphill, and the slope
        /// of the ground across each section of its contours (in percent, rising to the
        /// sections' right, which is uphill).
        /// </summary>
        public void RefreshPrevailingSlopeAndIsUphill(ContourSet contourSet)
        {
            var raster = SelectedSurfaceRasterStore;
            if (raster == null)
                return;
            foreach (var set in contourSet != null ? new[] { contourSet } : ContourSets.ToArray())
            {
                if (set.StartLine.Count >= 2)
                {
                    var first = raster.GetElevation(set.StartLine[0]);
                    var last = raster.GetElevation(set.StartLine[set.StartLine.Count - 1]);
                    if (first.HasValue && last.HasValue && first.Value != last.Value)
                        set.IsUphill = last.Value > first.Value;
                }
                foreach (var contour in set.Contours)
                {
                    var line = contour.SweepLine.Points2D.ToList();
                    if (line.Count < 2)
                        continue;
                    foreach (var profile in contour.SweepLine.Profiles)
                    {
                        var at = line.PointAtDistanceAlongLine(Math.Max(0, profile.Distance));
                        var slope = TopoLib.GridCalcs.CalculateAspectSlopeAndElevation(raster.Grid, raster.Envelope, raster.NullValue, at, 5).Item2;
                        if (!double.IsNaN(slope) && Math.Abs(profile.PrevailingSlope - slope) > 1e-6)
                            profile.PrevailingSlope = slope;
                    }
                }
            }
        }

        #endregion

        #region Settings of the selected set

        /// <summary>
        /// The grade of the selected set's contours.
        /// </summary>
        [XmlIgnore]
        public double SlopePercent
        {
            get => SelectedContourSet?.SlopePercent ?? 0;
            set
            {
                if (SelectedContourSet != null)
                {
                    SelectedContourSet.SlopePercent = value;
                    OnPropertyChanged(nameof(SlopePercent));
                }
            }
        }

        [XmlIgnore]
        public Handedness InitialContourDirection
        {
            get => SelectedContourSet?.InitialContourDirection ?? Handedness.Both;
            set
            {
                if (SelectedContourSet != null)
                {
                    SelectedContourSet.InitialContourDirection = value;
                    OnPropertyChanged(nameof(InitialContourDirection));
                }
            }
        }

        [XmlIgnore]
        public double KernelWidth
        {
            get => SelectedContourSet?.KernelWidth ?? 0;
            set
            {
                if (SelectedContourSet != null)
                {
                    SelectedContourSet.KernelWidth = value;
                    OnPropertyChanged(nameof(KernelWidth));
                }
            }
        }

        [XmlIgnore]
        public bool ReverseRightGrade
        {
            get => SelectedContourSet?.ReverseRightGrade ?? false;
            set
            {
                if (SelectedContourSet != null)
                {
                    SelectedContourSet.ReverseRightGrade = value;
                    OnPropertyChanged(nameof(ReverseRightGrade));
                }
            }
        }

        /// <summary>
        /// The cross-section's nodes are being edited by hand on its chart.
        /// </summary>
        public bool EditSweepProfileNodesDirectly
        {
            get => _editSweepProfileNodesDirectly;
            set => setValue(ref _editSweepProfileNodesDirectly, value);
        }

        [XmlIgnore]
        public ContoursStats Stats
        {
            get => _stats;
            set => setValue(ref _stats, value ?? new ContoursStats());
        }

        [XmlIgnore]
        public bool StatsWindowOpen
        {
            get => _statsWindowOpen;
            set => setValue(ref _statsWindowOpen, value);
        }

        #endregion

        #region Surfaces and design

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers
        {
            get => _overlayLayers;
            set => setValue(ref _overlayLayers, value);
        }

        /// <summary>
        /// The ground the contours are traced on and the banks built on.
        /// </summary>
        [XmlIgnore]
        public ElevationLayerVariables SelectedSurface
        {
            get => _selectedSurface;
            set
            {
                if (!setValue(ref _selectedSurface, value))
                    return;
                _selectedSurfaceRasterStore = value?.ToRasterStore();
                OnPropertyChanged(nameof(SelectedSurfaceRasterStore));
            }
        }

        /// <summary>
        /// The raster of the selected surface.
        /// </summary>
        [XmlIgnore]
        public RasterStoreFast SelectedSurfaceRasterStore => _selectedSurfaceRasterStore;

        /// <summary>
        /// The first shown surface under the start lines.
        /// </summary>
        public ElevationLayerVariables FindSurfaceUnderStartLines()
        {
            var points = ContourSets.SelectMany(s => s.StartLine).ToList();
            return ElevationLayers?.GetActiveRealSurfaces().FirstOrDefault(s => points.Any(p => s.GetElevation(p) != null));
        }

        /// <summary>
        /// The surfaces and guides the tool made.
        /// </summary>
        [XmlIgnore]
        public List<LayerVariables> CreatedDesignSurfaces { get; } = new List<LayerVariables>();

        /// <summary>
        /// The surfaces made by balancing the dirt along the banks.
        /// </summary>
        [XmlIgnore]
        public List<LayerVariables> CreatedDesignBalanceSurfaces { get; } = new List<LayerVariables>();

        /// <summary>
        /// The surface of the design as last applied.
        /// </summary>
        [XmlIgnore]
        public ElevationLayerVariables ActiveDesignSurface
        {
            get => _activeDesignSurface;
            set => setValue(ref _activeDesignSurface, value);
        }

        [XmlIgnore]
        public RasterStoreFast ActiveDesignRaster
        {
            get => _activeDesignRaster;
            set => setValue(ref _activeDesignRaster, value);
        }

        [XmlIgnore]
        public bool HasDesignBalanceLayer
        {
            get => _hasDesignBalanceLayer;
            set => setValue(ref _hasDesignBalanceLayer, value);
        }

        [XmlIgnore]
        public bool HasCutFillBalanceLayer
        {
            get => _hasCutFillBalanceLayer;
            set => setValue(ref _hasCutFillBalanceLayer, value);
        }

        /// <summary>
        /// The cut over the fill of the design as last applied.
        /// </summary>
        [XmlIgnore]
        public double? LatestCutFillRatio
        {
            get => _latestCutFillRatio;
            set => setValue(ref _latestCutFillRatio, value, nameof(LatestCutFillRatio), nameof(CutFillRatioDisplay));
        }

        public string CutFillRatioDisplay => LatestCutFillRatio is double ratio && !double.IsNaN(ratio) && !double.IsInfinity(ratio) ? ratio.ToString("N2") : "-";

        public bool ShowCutFillSurface
        {
            get => _showCutFillSurface;
            set => setValue(ref _showCutFillSurface, value);
        }

        [XmlIgnore]
        public bool AutoUpdateChanges
        {
            get => _autoUpdateChanges;
            set => setValue(ref _autoUpdateChanges, value);
        }

        [XmlIgnore]
        public bool RequiresUpdate
        {
            get => _requiresUpdate;
            set => setValue(ref _requiresUpdate, value);
        }

        [XmlIgnore]
        public bool IsApplyingUpdates
        {
            get => _isApplyingUpdates;
            set => setValue(ref _isApplyingUpdates, value);
        }

        public bool HasBeenApplied
        {
            get => _hasBeenApplied;
            set => setValue(ref _hasBeenApplied, value);
        }

        #endregion

        #region Guides

        /// <summary>
        /// The contours kept as a polyline guide when the design was last kept (see
        /// CreateHackyContourPolyline).
        /// </summary>
        [XmlIgnore]
        public LayerVariables PersistOverlaylayer => OverlayLayers?.OfType<PolylineOverlay>().LastOrDefault(p => ReferenceEquals(p.HackyContoursOverlay, this));

        /// <summary>
        /// The contours as a polyline guide (with the design heights) that leads back to this
        /// data; null without contours.
        /// </summary>
        public PolylineOverlay CreateHackyContourPolyline(string displayName)
        {
            var lines = GetContourLines3D(out _);
            if (lines.Count == 0)
                return null;
            return new PolylineOverlay(lines)
            {
                DisplayName = displayName ?? "Contour banks",
                UtmZone = UtmZone,
                UtmNs = UtmNs,
                HackyContoursOverlay = this,
            };
        }

        /// <summary>
        /// Shows the guide lines of the banks (see SweepLine.GetGuidelines) as a temporary
        /// polyline guide in place of the last one.
        /// </summary>
        public void DrawGuideLines(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            DeleteTemporaryGuidesLayer();
            var paths = ContourSets.SelectMany(s => s.Contours).SelectMany(c => c.SweepLine.GetGuidelines()).Select(g => g.Path).Where(p => p.Count > 1).ToList();
            if (paths.Count == 0 || OverlayLayers == null)
                return;
            token.ThrowIfCancellationRequested();
            _guidesLayer = new PolylineOverlay(paths)
            {
                DisplayName = "Contour Guides",
                IsActive = true,
                IsTemporaryLayer = true,
                ShowAngles = false,
                ShowDistances = false,
                ShowSlopes = false,
                UtmZone = UtmZone,
                UtmNs = UtmNs,
                LineColor = Colors.Brown,
            };
            OverlayLayers.Insert(0, _guidesLayer);
        }

        /// <summary>
        /// Removes the guide lines shown last, unless they have been kept.
        /// </summary>
        public void DeleteTemporaryGuidesLayer()
        {
            if (_guidesLayer != null && _guidesLayer.IsTemporaryLayer)
                OverlayLayers?.Remove(_guidesLayer);
            _guidesLayer = null;
        }

        /// <summary>
        /// Keeps the guide lines shown last as a guide of their own.
        /// </summary>
        public void PersistGuidesLayer()
        {
            if (_guidesLayer != null && OverlayLayers?.Contains(_guidesLayer) == true)
                _guidesLayer.IsTemporaryLayer = false;
            _guidesLayer = null;
        }

        #endregion

        #region Water

        /// <summary>
        /// Rainfall, flow and the sections' water are worked out and shown.
        /// </summary>
        public bool HydraulicsEnabled
        {
            get => _hydraulicsEnabled;
            set => setValue(ref _hydraulicsEnabled, value);
        }

        [XmlIgnore]
        public bool IsUpdatingHydraulics
        {
            get => _isUpdatingHydraulics;
            set => setValue(ref _isUpdatingHydraulics, value);
        }

        /// <summary>
        /// Every traced contour has its catchment worked out.
        /// </summary>
        [XmlIgnore]
        public bool HasCompleteWaterData => ContourSets.SelectMany(s => s.Contours).All(c => c.HasAccumulations);

        /// <summary>
        /// Manning's roughness coefficient of the channels.
        /// </summary>
        public double ManningsRoughness
        {
            get => _manningsRoughness;
            set => setValue(ref _manningsRoughness, value);
        }

        /// <summary>
        /// The rainfall intensity (metres an hour) the banks are to carry.
        /// </summary>
        public double RainfallMetersPerHour
        {
            get => _rainfallMetersPerHour;
            set => setValue(ref _rainfallMetersPerHour, value);
        }

        /// <summary>
        /// The fastest the water may flow (metres a second) before it erodes the channel.
        /// </summary>
        public double MaxFlowVelocityMetersPerSecond
        {
            get => _maxFlowVelocityMetersPerSecond;
            set => setValue(ref _maxFlowVelocityMetersPerSecond, value, nameof(MaxFlowVelocityMetersPerSecond), nameof(HydraulicsIsEasilyErodible));
        }

        /// <summary>
        /// The allowed velocity is that of easily eroded soils (below 0.6 m/s).
        /// </summary>
        public bool HydraulicsIsEasilyErodible => MaxFlowVelocityMetersPerSecond < 0.6;

        /// <summary>
        /// Rainfall intensities (metres an hour) offered as presets: 25, 50, 75 and 100 mm.
        /// </summary>
        [XmlIgnore]
        public List<double> ExampleRainfall { get; } = new List<double> { 0.025, 0.05, 0.075, 0.1 };

        /// <summary>
        /// Velocities (metres a second) that erode, from fine sand to shale and hardpan.
        /// </summary>
        [XmlIgnore]
        public List<double> ExampleMaximumFlowVelocity { get; } = new List<double> { 0.45, 0.5, 0.55, 0.6, 0.65, 0.75, 0.8, 0.9, 1.0, 1.1, 1.2, 1.5, 1.8, 2.0 };

        /// <summary>
        /// Manning's roughness of channels: smooth earth, clean earth, short grass, long grass,
        /// weedy, and brush.
        /// </summary>
        [XmlIgnore]
        public List<double> ExampleRoughness { get; } = new List<double> { 0.018, 0.022, 0.027, 0.035, 0.05, 0.075 };

        /// <summary>
        /// Works out for every contour the catchment whose water reaches each point of it: each
        /// cell of the surface drains down its steepest neighbour until it meets a contour (or
        /// leaves the surface, or settles in a hollow); the areas met are added up along each
        /// side in the way the side falls. A side that rises towards its end drains to the start,
        /// and on into the other side when that falls away.
        /// </summary>
        public void UpdateRainfallAccumulations(RasterStoreFast raster, CancellationToken cancellationToken)
        {
            if (raster?.GetGrid() == null || raster.CellWidth <= 0)
                throw new DrainageValidationException("There is no surface under the contours to work out the water flow on.");
            var contours = ContourSets.SelectMany(s => s.Contours).Where(c => c.HasLeftResults || c.HasRightResults).ToList();
            foreach (var contour in contours)
            {
                if (contour.HasLeftResults && contour.PathLeft.First().Z == contour.PathLeft.Last().Z
                    || contour.HasRightResults && contour.PathRight.First().Z == contour.PathRight.Last().Z)
                    throw new DrainageValidationException("A level contour holds its water instead of carrying it away. Give the contours a grade to work out the water flow.");
            }

            var grid = raster.Grid;
            int columns = raster.ColumnCount, rows = raster.RowCount;
            double nullValue = raster.NullValue, cellArea = raster.CellArea;
            // Which contour side (and how far along it) each cell under a contour belongs to.
            var sides = new List<(Contour contour, bool left, List<XYZPoint> path)>();
            foreach (var contour in contours)
            {
                if (contour.HasLeftResults)
                    sides.Add((contour, true, contour.PathLeft));
                if (contour.HasRightResults)
                    sides.Add((contour, false, contour.PathRight));
            }
            var label = new int[columns, rows];
            var station = new double[columns, rows];
            for (int s = 0; s < sides.Count; s++)
            {
                var path = sides[s].path.Select(p => p.ToPoint()).ToList();
                double along = 0;
                Point? previous = null;
                foreach (var point in path.LimitSegmentLength(raster.CellWidth / 2))
                {
                    if (previous is Point before)
                        along += (point - before).Length;
                    previous = point;
                    if (raster.Utm2GridPoint(point) is PoInt cell && cell.X >= 0 && cell.Y >= 0 && cell.X < columns && cell.Y < rows && label[cell.X, cell.Y] == 0)
                    {
                        label[cell.X, cell.Y] = s + 1;
                        station[cell.X, cell.Y] = along;
                    }
                }
            }

            // Where each cell's water ends up: a side (label) with its distance, or nowhere (-1).
            var destination = new int[columns, rows];
            var destinationStation = new double[columns, rows];
            var contributions = sides.Select(_ => new List<(double station, double area)>()).ToList();
            var trail = new List<(int x, int y)>();
            for (int x = 0; x < columns; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] == nullValue)
                        continue;
                    trail.Clear();
                    int cx = x, cy = y, found = -1;
                    double foundStation = 0;
                    while (true)
                    {
                        if (label[cx, cy] > 0)
                        {
                            found = label[cx, cy];
                            foundStation = station[cx, cy];
                            break;
                        }
                        if (destination[cx, cy] != 0)
                        {
                            found = destination[cx, cy];
                            foundStation = destinationStation[cx, cy];
                            break;
                        }
                        trail.Add((cx, cy));
                        if (!steepestDescent(grid, nullValue, cx, cy, raster.CellWidth, raster.CellHeight, out int nx, out int ny))
                            break;
                        cx = nx;
                        cy = ny;
                    }
                    foreach (var (tx, ty) in trail)
                    {
                        destination[tx, ty] = found;
                        destinationStation[tx, ty] = foundStation;
                    }
                    if (found > 0)
                        contributions[found - 1].Add((foundStation, cellArea));
                }
            }

            // Added up along each side in the way it falls.
            var totals = new Dictionary<(Contour, bool), List<Point>>();
            var carriedToStart = new Dictionary<Contour, double>();
            for (int s = 0; s < sides.Count; s++)
            {
                var (contour, left, path) = sides[s];
                double length = path.Select(p => p.ToPoint()).ToList().Length();
                bool fallsAway = path.Last().Z < path.First().Z;
                int bins = Math.Max(1, (int)Math.Ceiling(length / raster.CellWidth));
                var binAreas = new double[bins + 1];
                foreach (var (at, area) in contributions[s])
                    binAreas[Math.Max(0, Math.Min(bins, (int)Math.Round(at / length * bins)))] += area;
                var accumulated = new double[bins + 1];
                double sum = 0;
                if (fallsAway)
                {
                    for (int i = 0; i <= bins; i++)
                        accumulated[i] = sum += binAreas[i];
                }
                else
                {
                    for (int i = bins; i >= 0; i--)
                        accumulated[i] = sum += binAreas[i];
                    carriedToStart[contour] = carriedToStart.TryGetValue(contour, out var carried) ? carried + sum : sum;
                }
                totals[(contour, left)] = Enumerable.Range(0, bins + 1).Select(i => new Point(length * i / bins, accumulated[i])).ToList();
            }
            // Water drained to the start goes on along a side that falls away from it.
            foreach (var (contour, left, path) in sides)
            {
                if (path.Last().Z < path.First().Z && carriedToStart.TryGetValue(contour, out var carried))
                    totals[(contour, left)] = totals[(contour, left)].Select(p => new Point(p.X, p.Y + carried)).ToList();
            }
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var contour in contours)
            {
                contour.LeftAccumulations = totals.TryGetValue((contour, true), out var l) ? l : null;
                contour.RightAccumulations = totals.TryGetValue((contour, false), out var r) ? r : null;
            }
            OnPropertyChanged(nameof(HasCompleteWaterData));
        }

        /// <summary>
        /// The neighbour the water runs to: the one the ground falls to most steeply; false on a
        /// hollow, a level spot or the edge of the surface.
        /// </summary>
        private static bool steepestDescent(double[,] grid, double nullValue, int x, int y, double cellWidth, double cellHeight, out int nx, out int ny)
        {
            nx = x;
            ny = y;
            double best = 0;
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int px = x + dx, py = y + dy;
                    if ((dx == 0 && dy == 0) || px < 0 || py < 0 || px >= columns || py >= rows || grid[px, py] == nullValue)
                        continue;
                    double distance = Math.Sqrt(dx * dx * cellWidth * cellWidth + dy * dy * cellHeight * cellHeight);
                    double fall = (grid[x, y] - grid[px, py]) / distance;
                    if (fall > best)
                    {
                        best = fall;
                        nx = px;
                        ny = py;
                    }
                }
            }
            return best > 0;
        }

        /// <summary>
        /// Works out the water in every section (see Contour.RecalculateSectionFlows); with
        /// recalculateAccumulations the contours' catchment in the chosen units is rebuilt first.
        /// Without the water on, the sections' water is cleared.
        /// </summary>
        public void RecalculateHydraulicsInProfilesAndPlots(bool recalculateAccumulations, CancellationToken cancellationToken)
        {
            foreach (var set in ContourSets)
            {
                foreach (var contour in set.Contours)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!HydraulicsEnabled)
                    {
                        contour.ClearSectionFlows();
                        continue;
                    }
                    if (recalculateAccumulations || contour.AccumulatedAreaDataUserUnits == null)
                        contour.RefreshAccumulatedAreaDataUserUnits();
                    contour.RecalculateSectionFlows(RainfallMetersPerHour, ManningsRoughness, set.SlopePercent, MaxFlowVelocityMetersPerSecond);
                }
            }
        }

        /// <summary>
        /// The names, in the change paths of the data, of the surfaces and guides it holds and of
        /// the water results of its contours and sections; changes there are not design changes.
        /// </summary>
        public string LayerVariablesCollection => nameof(ControlLayerManagement.Models.LayerVariablesCollection);
        public string ElevationLayerVariables => nameof(ControlLayerManagement.Models.ElevationLayerVariables);
        public string LeftAccumulations => nameof(Contour.LeftAccumulations);
        public string RightAccumulations => nameof(Contour.RightAccumulations);
        public string WaterAnnotation => nameof(SweepProfile.WaterAnnotation);
        public string WaterShapes => nameof(SweepProfile.WaterShapes);
        public string BreachShapes => nameof(SweepProfile.BreachShapes);

        #endregion

        #region Geometry: the selected start line, then the stop lines

        public int UtmZone
        {
            get => _utmZone;
            set => setValue(ref _utmZone, value);
        }

        public string UtmNs
        {
            get => _utmNs;
            set => setValue(ref _utmNs, value);
        }

        /// <summary>
        /// The line holding a vertex and its index there; null past the last.
        /// </summary>
        private (ObservableCollection<Point> line, int index, bool isStartLine)? locate(int vertex)
        {
            if (vertex < 0)
                return null;
            var start = CurrentStartLine;
            if (start != null)
            {
                if (vertex < start.Count)
                    return (start, vertex, true);
                vertex -= start.Count;
            }
            foreach (var stopLine in StopLines)
            {
                if (vertex < stopLine.Count)
                    return (stopLine, vertex, false);
                vertex -= stopLine.Count;
            }
            return null;
        }

        private void lineChanged(bool isStartLine)
        {
            OnPropertyChanged(isStartLine ? nameof(CurrentStartLine) : nameof(StopLines));
            if (isStartLine)
                OnPropertyChanged(nameof(StartLinePotentialPoints));
        }

        public int VertexCount => (CurrentStartLine?.Count ?? 0) + StopLines.Sum(l => l.Count);

        public Point GetVertex(int vertex)
        {
            var at = locate(vertex) ?? throw new ArgumentOutOfRangeException(nameof(vertex));
            return at.line[at.index];
        }

        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (!(locate(vertex) is { } at))
                return false;
            at.line[at.index] = coordinates;
            lineChanged(at.isStartLine);
            return true;
        }

        /// <summary>
        /// A start line keeps at least two vertices; a stop line left with one goes.
        /// </summary>
        public bool DeleteVertex(int index)
        {
            if (!(locate(index) is { } at))
                return false;
            if (at.isStartLine && at.line.Count <= 2)
                return false;
            at.line.RemoveAt(at.index);
            if (!at.isStartLine && at.line.Count < 2)
                StopLines.Remove(at.line);
            lineChanged(at.isStartLine);
            return true;
        }

        /// <summary>
        /// Inserts between two neighbouring vertices of one line (before insertBefore).
        /// </summary>
        public bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            if (!(locate(insertAfter) is { } after))
                return false;
            int index = insertBefore == insertAfter + 1 ? after.index + 1 : after.index;
            after.line.Insert(index, point);
            lineChanged(after.isStartLine);
            return true;
        }

        /// <summary>
        /// Appends to the start line (feature 0) or to stop line feature - 1 (a new one past the
        /// last).
        /// </summary>
        public bool AddVertex(Point coordinates, int feature)
        {
            if (feature == 0)
            {
                if (CurrentStartLine == null)
                    return false;
                CurrentStartLine.Add(coordinates);
                lineChanged(true);
                return true;
            }
            var line = feature - 1 < StopLines.Count ? StopLines[feature - 1] : null;
            if (line == null)
            {
                line = new ObservableCollection<Point>();
                StopLines.Add(line);
            }
            line.Add(coordinates);
            lineChanged(false);
            return true;
        }

        public GeometryState GetGeometryState()
        {
            var vertices = new List<Point>();
            var indices = new List<int>();
            foreach (var line in new[] { CurrentStartLine ?? new ObservableCollection<Point>() }.Concat(StopLines))
            {
                indices.Add(vertices.Count);
                vertices.AddRange(line);
            }
            return new GeometryState { Vertices = vertices, FeatureIndices = indices };
        }

        public void ApplyGeometryState(GeometryState state)
        {
            if (state?.Vertices == null || state.FeatureIndices == null || state.FeatureIndices.Count == 0)
                return;
            var lines = new List<List<Point>>();
            for (int i = 0; i < state.FeatureIndices.Count; i++)
            {
                int first = state.FeatureIndices[i];
                int last = i < state.FeatureIndices.Count - 1 ? state.FeatureIndices[i + 1] : state.Vertices.Count;
                lines.Add(state.Vertices.Skip(first).Take(last - first).ToList());
            }
            if (CurrentStartLine != null)
            {
                CurrentStartLine.Clear();
                foreach (var point in lines[0])
                    CurrentStartLine.Add(point);
            }
            StopLines = new ObservableCollection<ObservableCollection<Point>>(lines.Skip(1).Select(l => new ObservableCollection<Point>(l)));
            lineChanged(true);
            lineChanged(false);
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height) => null;

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Contour banks" : $"Contour banks \"{DisplayName}\"";
    }
}
