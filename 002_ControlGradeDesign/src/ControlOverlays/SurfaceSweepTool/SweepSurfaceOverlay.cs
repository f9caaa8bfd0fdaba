using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using MapLib.Design_Tools;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// A surface designed by sweeping cross-section profiles along lines (drains and banks). The
    /// lines hold the points (with their design heights); as a polyline guide the overlay shows
    /// them all, one polyline per line, and vertex edits go to the line they belong to.
    /// </summary>
    public class SweepSurfaceOverlay : PolylineOverlay, IGeometryLayer
    {
        public new const string MAPPER_ID_PREFIX = "SweepSurfaceOverlay";

        private ObservableCollection<SweepLineExtended> _sweepLines = new ObservableCollection<SweepLineExtended>();
        private SweepLineExtended _selectedSweepLine;
        private LayerVariablesCollection _overlayLayers;
        private ElevationLayerVariables _selectedSurface;
        private RasterStoreFast _selectedSurfaceRaster;
        private RasterStoreFast _designRaster;
        private DirtBalancingOptions _balance;
        private bool _cutOnly;
        private bool _isApplyingUpdates;
        private bool _requiresUpdate = true;
        private bool _autoUpdateChanges = true;
        private bool _showCutFillSurface;
        private string _mapperId;
        private int _designVersion;
        private NotifyPropertyChangedRecursive<ObservableCollection<SweepLineExtended>> _linesListener;

        public SweepSurfaceOverlay()
            : base(Naming.SweepTool)
        {
            Balance = new DirtBalancingOptions();
            CacheUtil.PopulateFromCache(Balance);
            watchLines();
        }

        /// <summary>
        /// A design along the lines of the source layer (a guide's polylines), one sweep line per
        /// path, each with the default drain profile; isPolygon makes closed lines.
        /// </summary>
        public SweepSurfaceOverlay(BusyStatus busyStatus, LayerVariables source, bool isPolygon)
            : this()
        {
            BusyStatus = busyStatus;
            if (source is IHasUtmZoneUtmNs located)
            {
                UtmZone = located.UtmZone;
                UtmNs = located.UtmNs;
            }
            if (source is IExportToLineworkWithUtmInfo linework)
            {
                foreach (var path in linework.ExportAsLinework())
                {
                    var points = path.Path.Select(p => new Point3D(p.X, p.Y, double.IsNaN(p.Z) ? 0 : p.Z)).ToList();
                    if (points.Count < 2)
                        continue;
                    var line = newLine(isPolygon);
                    // Lines without heights take theirs from the surface (see SweepLineExtended).
                    if (points.All(p => p.Z == 0))
                        line.LongitudinalDesign.CreateMethod = DrainCreateMethod.FromSurface;
                    line.Points = points;
                    SweepLines.Add(line);
                }
            }
            SelectedSweepLine = SweepLines.FirstOrDefault();
        }

        #region Lines

        [XmlIgnore]
        public ObservableCollection<SweepLineExtended> SweepLines
        {
            get => _sweepLines;
            set
            {
                _sweepLines = value ?? new ObservableCollection<SweepLineExtended>();
                foreach (var line in _sweepLines)
                    connect(line);
                watchLines();
                OnPropertyChanged(nameof(SweepLines));
            }
        }

        /// <summary>
        /// The lines as a project file holds them; lines read from one are set up as after any
        /// loading, so their drain lines follow their points.
        /// </summary>
        [XmlArray(nameof(SweepLines))]
        public SweepLineExtended[] SavedSweepLines
        {
            get => _sweepLines.ToArray();
            set
            {
                foreach (var line in value ?? Array.Empty<SweepLineExtended>())
                    line.OnDeserializedMethod(default);
                SweepLines = new ObservableCollection<SweepLineExtended>(value ?? Array.Empty<SweepLineExtended>());
                SelectedSweepLine = _sweepLines.FirstOrDefault();
            }
        }

        [XmlIgnore]
        public SweepLineExtended SelectedSweepLine
        {
            get => _selectedSweepLine;
            set => setValue(ref _selectedSweepLine, value);
        }

        /// <summary>
        /// A new line with the default drain profile, named after the lines there are.
        /// </summary>
        public SweepLineExtended AddSweepLine()
        {
            var line = newLine(false);
            SweepLines.Add(line);
            SelectedSweepLine = line;
            return line;
        }

        private SweepLineExtended newLine(bool isPolygon)
        {
            var line = new SweepLineExtended { IsPolygon = isPolygon, Name = "Line " + (SweepLines.Count + 1) };
            line.Profiles.Add(new SweepProfileWithDrainByNumbers(new Point(-2.5, -1.0), new Point(2.5, -1.0)));
            connect(line);
            return line;
        }

        /// <summary>
        /// The line's longitudinal design reads the surface the lines are swept over.
        /// </summary>
        private void connect(SweepLineExtended line)
        {
            line.GetSelectedSurfaceRaster = () => SelectedSurfaceRaster;
            line.GetWorkingRaster = () => SelectedSurfaceRaster;
        }

        private void watchLines()
        {
            _sweepLines.CollectionChanged -= sweepLines_CollectionChanged;
            _sweepLines.CollectionChanged += sweepLines_CollectionChanged;
            _linesListener = new NotifyPropertyChangedRecursive<ObservableCollection<SweepLineExtended>>(_sweepLines);
            _linesListener.PropertyChangedRecursive += (s, path) =>
            {
                // Results written back by the design do not change it.
                if (path.EndsWith(nameof(SweepLine.ImportExportValues)) || path.Contains("Stats") || path.EndsWith(nameof(SweepLine.CutVolumeM3))
                    || path.EndsWith(nameof(SweepLine.FillVolumeM3)) || path.EndsWith(nameof(SweepLineExtended.SelectedSweepProfile))
                    || path.EndsWith(nameof(SweepLineExtended.IsSelectedProfileLast)) || path.EndsWith(nameof(SweepLineExtended.SelectedLineLength))
                    || path.EndsWith(nameof(SweepProfile.IsZoomUpdate)) || path.EndsWith(nameof(SweepProfile.staleWaterSolution)))
                    return;
                _designVersion++;
            };
        }

        private void sweepLines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var line in e.NewItems?.OfType<SweepLineExtended>() ?? Enumerable.Empty<SweepLineExtended>())
                connect(line);
            if (SelectedSweepLine == null || !_sweepLines.Contains(SelectedSweepLine))
                SelectedSweepLine = _sweepLines.FirstOrDefault();
            _designVersion++;
            OnPropertyChanged(nameof(SweepLines));
            OnPropertyChanged("Geometry");
        }

        /// <summary>
        /// The index among all the overlay's vertices of the line's point at index.
        /// </summary>
        public int GetTotalPointIndex(int index, SweepLine line)
        {
            int total = 0;
            foreach (var sweepLine in SweepLines)
            {
                if (ReferenceEquals(sweepLine, line))
                    return total + index;
                total += sweepLine.Points.Count();
            }
            return total + index;
        }

        /// <summary>
        /// The line and the index in it of a vertex counted over all lines; null past the end.
        /// </summary>
        private (SweepLineExtended line, int index)? locate(int vertex)
        {
            if (vertex < 0)
                return null;
            foreach (var line in SweepLines)
            {
                int count = line.Points.Count();
                if (vertex < count)
                    return (line, vertex);
                vertex -= count;
            }
            return null;
        }

        /// <summary>
        /// The ground height there on the selected surface, for new points (0 off the surface).
        /// </summary>
        private double groundAt(Point point)
        {
            var raster = SelectedSurfaceRaster;
            if (raster != null)
            {
                double value = raster.GetRasterValueClosestQuad(point);
                if (value != raster.NullValue)
                    return value;
            }
            return SelectedSurface?.GetElevation(point) ?? 0;
        }

        #endregion

        #region Polyline view of the lines

        /// <summary>
        /// The points of every line.
        /// </summary>
        [XmlIgnore]
        public override List<Point> Vertices
        {
            get => SweepLines.SelectMany(l => l.Points2D).ToList();
            set => ApplyGeometryState(new GeometryState { Vertices = value?.ToList() ?? new List<Point>(), FeatureIndices = PolylineIndices });
        }

        [XmlIgnore]
        public override List<int> PolylineIndices
        {
            get
            {
                var indices = new List<int>();
                int total = 0;
                foreach (var line in SweepLines)
                {
                    indices.Add(total);
                    total += line.Points.Count();
                }
                return indices;
            }
            set { }
        }

        [XmlIgnore]
        public override List<double?> Values
        {
            get => SweepLines.SelectMany(l => l.Points.Select(p => (double?)p.Z)).ToList();
            set { }
        }

        public override int VertexCount => SweepLines.Sum(l => l.Points.Count());

        public override Point GetVertex(int vertex)
        {
            var at = locate(vertex) ?? throw new ArgumentOutOfRangeException(nameof(vertex));
            var point = at.line.Points.ElementAt(at.index);
            return new Point(point.X, point.Y);
        }

        /// <summary>
        /// The point keeps its design height.
        /// </summary>
        public override bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (!(locate(vertex) is { } at))
                return false;
            var points = at.line.Points.ToList();
            points[at.index] = new Point3D(coordinates.X, coordinates.Y, points[at.index].Z);
            at.line.Points = points;
            OnPropertyChanged("Vertex");
            return true;
        }

        /// <summary>
        /// Inserts between two neighbouring vertices of a line (before insertBefore); the same
        /// index twice inserts before that vertex. The new point takes the ground height.
        /// </summary>
        public override bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            int target = insertBefore == insertAfter + 1 ? insertBefore : insertAfter;
            SweepLineExtended line;
            int index;
            if (locate(target) is { } at)
            {
                line = at.line;
                index = at.index;
                // The vertex after a line's last one is the next line's first: append instead.
                if (insertBefore == insertAfter + 1 && index == 0 && locate(insertAfter) is { } previous && !ReferenceEquals(previous.line, line))
                {
                    line = previous.line;
                    index = line.Points.Count();
                }
            }
            else if (locate(insertAfter) is { } last)
            {
                line = last.line;
                index = line.Points.Count();
            }
            else
            {
                return false;
            }
            var points = line.Points.ToList();
            points.Insert(index, new Point3D(point.X, point.Y, groundAt(point)));
            line.Points = points;
            OnPropertyChanged("Geometry");
            return true;
        }

        public override bool DeleteVertex(int index)
        {
            if (!(locate(index) is { } at))
                return false;
            var points = at.line.Points.ToList();
            points.RemoveAt(at.index);
            at.line.Points = points;
            OnPropertyChanged("Geometry");
            return true;
        }

        /// <summary>
        /// Appends the point to the line of that index (a new line past the last one).
        /// </summary>
        bool IGeometryLayer.AddVertex(Point coordinates, int feature)
        {
            if (feature < 0)
                return false;
            var line = feature < SweepLines.Count ? SweepLines[feature] : AddSweepLine();
            line.Points = line.Points.Concat(new[] { new Point3D(coordinates.X, coordinates.Y, groundAt(coordinates)) }).ToList();
            OnPropertyChanged("Geometry");
            return true;
        }

        public override GeometryState GetGeometryState() => GetGeometryStateTyped();

        public override GeometryState GetGeometryStateTyped()
        {
            return new SweepGeometryState
            {
                Vertices = Vertices,
                FeatureIndices = PolylineIndices,
                Values = Values,
                DesignVersion = _designVersion,
            };
        }

        /// <summary>
        /// Puts the points back line by line (the heights too where the state has them).
        /// </summary>
        public override void ApplyGeometryState(GeometryState geometry)
        {
            if (geometry?.Vertices == null)
                return;
            var starts = geometry.FeatureIndices?.Count > 0 ? geometry.FeatureIndices : new List<int> { 0 };
            for (int i = 0; i < starts.Count; i++)
            {
                int first = starts[i];
                int last = i < starts.Count - 1 ? starts[i + 1] : geometry.Vertices.Count;
                var line = i < SweepLines.Count ? SweepLines[i] : AddSweepLine();
                var points = new List<Point3D>();
                for (int v = first; v < last && v < geometry.Vertices.Count; v++)
                {
                    var z = geometry.Values != null && v < geometry.Values.Count && geometry.Values[v].HasValue ? geometry.Values[v].Value : groundAt(geometry.Vertices[v]);
                    points.Add(new Point3D(geometry.Vertices[v].X, geometry.Vertices[v].Y, z));
                }
                line.Points = points;
            }
            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof(Vertices));
        }

        /// <summary>
        /// The geometry with the count of design changes made when it was taken.
        /// </summary>
        public class SweepGeometryState : GeometryStatePolyline
        {
            public int DesignVersion { get; set; }
        }

        #endregion

        #region Surfaces and design

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers
        {
            get => _overlayLayers;
            set => setValue(ref _overlayLayers, value);
        }

        /// <summary>
        /// The surface the lines are swept over; its raster is what the design starts from.
        /// </summary>
        [XmlIgnore]
        public ElevationLayerVariables SelectedSurface
        {
            get => _selectedSurface;
            set
            {
                if (setValue(ref _selectedSurface, value))
                    SelectedSurfaceRaster = value?.ToRasterStore();
            }
        }

        [XmlIgnore]
        public RasterStoreFast SelectedSurfaceRaster
        {
            get => _selectedSurfaceRaster;
            set => setValue(ref _selectedSurfaceRaster, value);
        }

        /// <summary>
        /// The surface as the last design left it.
        /// </summary>
        [XmlIgnore]
        public RasterStoreFast DesignRaster
        {
            get => _designRaster;
            set => setValue(ref _designRaster, value);
        }

        /// <summary>
        /// The surfaces and guides the tool made; temporary until the design is kept.
        /// </summary>
        [XmlIgnore]
        public List<LayerVariables> createdDesignSurfaces { get; } = new List<LayerVariables>();

        /// <summary>
        /// The cut/fill balance the lines are designed to. A change of its compaction ratio is told
        /// as CompactionRatio, any other change as Balance.
        /// </summary>
        [XmlIgnore]
        public DirtBalancingOptions Balance
        {
            get => _balance;
            set
            {
                if (_balance != null)
                    _balance.PropertyChanged -= balance_PropertyChanged;
                _balance = value ?? new DirtBalancingOptions();
                _balance.PropertyChanged += balance_PropertyChanged;
                OnPropertyChanged(nameof(Balance));
            }
        }

        private void balance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName == nameof(DirtBalancingOptions.CompactionRatio) ? nameof(CompactionRatio) : nameof(Balance));
        }

        public double CompactionRatio => Balance.CompactionRatio;

        /// <summary>
        /// The lines only lower the surface.
        /// </summary>
        public bool CutOnly
        {
            get => _cutOnly;
            set
            {
                if (setValue(ref _cutOnly, value))
                    OnPropertyChanged(nameof(Balance));
            }
        }

        [XmlIgnore]
        public bool IsApplyingUpdates
        {
            get => _isApplyingUpdates;
            set => setValue(ref _isApplyingUpdates, value);
        }

        [XmlIgnore]
        public bool RequiresUpdate
        {
            get => _requiresUpdate;
            set => setValue(ref _requiresUpdate, value);
        }

        public bool AutoUpdateChanges
        {
            get => _autoUpdateChanges;
            set => setValue(ref _autoUpdateChanges, value);
        }

        public bool ShowCutFillSurface
        {
            get => _showCutFillSurface;
            set => setValue(ref _showCutFillSurface, value);
        }

        /// <summary>
        /// The geometry and design as the shown preview was made from.
        /// </summary>
        [XmlIgnore]
        public GeometryState previewedState { get; set; }

        /// <summary>
        /// The design needs applying again when the points or the profiles changed since the
        /// preview was made.
        /// </summary>
        public void RefreshRequiresUpdate()
        {
            RequiresUpdate = !(previewedState is SweepGeometryState shown)
                || shown.DesignVersion != _designVersion
                || !shown.Vertices.SequenceEqual(Vertices)
                || !shown.FeatureIndices.SequenceEqual(PolylineIndices);
        }

        #endregion

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? Naming.SweepTool : $"{Naming.SweepTool} \"{DisplayName}\"";
    }
}
