using System;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;

namespace ControlWarpSurface
{
    /// <summary>
    /// Warp of a design surface: a frame of 3 x 3 control points laid over the selected area, each
    /// with a vertical offset; the warped surface is the thin-plate spline through the offsets,
    /// balanced for cut and fill at the compaction ratio. The frame is moved and sized by dragging
    /// its points and turned by Rotation.
    /// </summary>
    public class SurfaceWarp : LayerVariables, IGeometryLayer, IHasUtmZone, IHasUtmZoneUtmNs, IHasUtmNs
    {
        #region Private fields

        public const string MAPPER_ID_PREFIX = "Temporary Surface Warp";

        // Control points, row by row from the C side (top) to the D side (bottom), A side (left)
        // to B side (right).
        public const int VERTEX_AC = 0;
        public const int VERTEX_C = 1;
        public const int VERTEX_BC = 2;
        public const int VERTEX_A = 3;
        public const int VERTEX_CENTER = 4;
        public const int VERTEX_B = 5;
        public const int VERTEX_AD = 6;
        public const int VERTEX_D = 7;
        public const int VERTEX_BD = 8;

        public const string WORKING_SELECTION_NAME = "SelectionPropertyGroup";

        /// <summary>
        /// Smallest half-width or half-height of the frame, in metres.
        /// </summary>
        public const double MINIMUM_HALF_SIZE = 1;

        private static readonly string[] OFFSET_NAMES =
        {
            nameof(PointACOffset), nameof(PointCOffset), nameof(PointBCOffset),
            nameof(PointAOffset), nameof(CenterOffset), nameof(PointBOffset),
            nameof(PointADOffset), nameof(PointDOffset), nameof(PointBDOffset),
        };

        private ProjectVariables _projVars;
        private SelectionMode _selectionMode = SelectionMode.RegionPart;
        private GeometryLayerVariables _potentialSelection;

        private Point _centerPoint;
        private double _halfWidth;
        private double _halfHeight;
        private double _rotation;
        private readonly double[] _offsets = new double[9];

        private int _utmZone;
        private string _utmNs = "S";
        private bool _showCutFillSurface;
        private bool _haveWarp;
        private string _designSurfaceStatistics;
        private string _noStatisticsHint;
        private string _partStatistics;
        private string _mapperId;
        private double _compactionRatio = 1.0;

        /// <summary>
        /// Bumped on every geometry or setting change, as in SurfaceTransform.
        /// </summary>
        protected volatile int _stateCounter;

        #endregion Private fields

        #region Public properties

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars == value)
                {
                    return;
                }
                _projVars = value;
                _stateCounter++;
                OnPropertyChanged("ProjVars");
            }
        }

        public SelectionMode SelectionMode
        {
            get { return _selectionMode; }
            set
            {
                if (_selectionMode == value)
                {
                    return;
                }
                _selectionMode = value;
                _stateCounter++;
                OnPropertyChanged("SelectionMode");
            }
        }

        /// <summary>
        /// Middle of the frame (the centre control point).
        /// </summary>
        public Point CenterPoint
        {
            get { return _centerPoint; }
            set
            {
                if (_centerPoint == value)
                {
                    return;
                }
                _centerPoint = value;
                _stateCounter++;
                OnPropertyChanged("CenterPoint");
            }
        }

        /// <summary>
        /// Distance from the centre to the A and B sides, in metres.
        /// </summary>
        public double HalfWidth
        {
            get { return _halfWidth; }
            set
            {
                value = Math.Max(MINIMUM_HALF_SIZE, value);
                if (_halfWidth == value)
                {
                    return;
                }
                _halfWidth = value;
                _stateCounter++;
                OnPropertyChanged("HalfWidth");
            }
        }

        /// <summary>
        /// Distance from the centre to the C and D sides, in metres.
        /// </summary>
        public double HalfHeight
        {
            get { return _halfHeight; }
            set
            {
                value = Math.Max(MINIMUM_HALF_SIZE, value);
                if (_halfHeight == value)
                {
                    return;
                }
                _halfHeight = value;
                _stateCounter++;
                OnPropertyChanged("HalfHeight");
            }
        }

        /// <summary>
        /// Clockwise turn of the frame in degrees, 0 to under 360; at 0 the A to B axis runs west
        /// to east and C is north.
        /// </summary>
        public double Rotation
        {
            get { return _rotation; }
            set
            {
                value %= 360;
                if (value < 0)
                {
                    value += 360;
                }
                if (_rotation == value)
                {
                    return;
                }
                _rotation = value;
                _stateCounter++;
                OnPropertyChanged("Rotation");
            }
        }

        public double PointACOffset { get { return _offsets[VERTEX_AC]; } set { setOffset(VERTEX_AC, value); } }
        public double PointCOffset { get { return _offsets[VERTEX_C]; } set { setOffset(VERTEX_C, value); } }
        public double PointBCOffset { get { return _offsets[VERTEX_BC]; } set { setOffset(VERTEX_BC, value); } }
        public double PointAOffset { get { return _offsets[VERTEX_A]; } set { setOffset(VERTEX_A, value); } }
        public double CenterOffset { get { return _offsets[VERTEX_CENTER]; } set { setOffset(VERTEX_CENTER, value); } }
        public double PointBOffset { get { return _offsets[VERTEX_B]; } set { setOffset(VERTEX_B, value); } }
        public double PointADOffset { get { return _offsets[VERTEX_AD]; } set { setOffset(VERTEX_AD, value); } }
        public double PointDOffset { get { return _offsets[VERTEX_D]; } set { setOffset(VERTEX_D, value); } }
        public double PointBDOffset { get { return _offsets[VERTEX_BD]; } set { setOffset(VERTEX_BD, value); } }

        /// <summary>
        /// True when any control point has a vertical offset.
        /// </summary>
        public bool HasOffsets
        {
            get { return Array.Exists(_offsets, o => o != 0); }
        }

        /// <summary>
        /// True once the frame has been placed on a selection.
        /// </summary>
        public bool HaveFrame
        {
            get { return _halfWidth > 0 && _halfHeight > 0; }
        }

        public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part, ElevationLayerVariables surface)
        {
            SelectedBoundary = boundary;
            SelectedRegion = region;
            SelectedRegionPart = part;
            SelectedSurface = surface;
            _stateCounter++;
            OnPropertyChanged(WORKING_SELECTION_NAME);
            OnPropertyChanged("HaveSelectedSurface");
        }

        /// <summary>
        /// The selected area and surface, announced together under this name.
        /// </summary>
        public Tuple<BoundaryLayerVariables, RegionLayerVariables, RegionPolygon, ElevationLayerVariables> SelectionPropertyGroup
        {
            get { return Tuple.Create(SelectedBoundary, SelectedRegion, SelectedRegionPart, SelectedSurface); }
        }

        public BoundaryLayerVariables SelectedBoundary { get; private set; }

        public RegionLayerVariables SelectedRegion { get; private set; }

        public RegionPolygon SelectedRegionPart { get; private set; }

        public ElevationLayerVariables SelectedSurface { get; private set; }

        public bool HaveSelectedSurface
        {
            get { return SelectedSurface != null; }
        }

        public GeometryLayerVariables PotentialSelection
        {
            get { return _potentialSelection; }
            set
            {
                if (ReferenceEquals(_potentialSelection, value))
                {
                    return;
                }
                _potentialSelection = value;
                PotentialSelectionPart = null;
                _stateCounter++;
                OnPropertyChanged("PotentialSelection");
            }
        }

        public RegionPolygon PotentialSelectionPart { get; private set; }

        public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
        {
            if (ReferenceEquals(_potentialSelection, layer) && ReferenceEquals(part, PotentialSelectionPart))
            {
                return;
            }
            _potentialSelection = layer;
            PotentialSelectionPart = part;
            _stateCounter++;
            OnPropertyChanged("PotentialSelection");
        }

        /// <summary>
        /// Eg. 13, 14, 15
        /// </summary>
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        /// <summary>
        /// Either N or S.
        /// </summary>
        public string UtmNs
        {
            get { return _utmNs; }
            set
            {
                _utmNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        public bool ShowCutFillSurface
        {
            get { return _showCutFillSurface; }
            set
            {
                if (_showCutFillSurface != value)
                {
                    _showCutFillSurface = value;
                    _stateCounter++;
                    OnPropertyChanged("ShowCutFillSurface");
                }
            }
        }

        /// <summary>
        /// Indicates that a warp has been applied to the design surface.
        /// </summary>
        public bool HaveWarp
        {
            get { return _haveWarp; }
            set
            {
                if (_haveWarp != value)
                {
                    _haveWarp = value;
                    _stateCounter++;
                    OnPropertyChanged("HaveWarp");
                }
            }
        }

        public bool HaveStatistics
        {
            get { return _designSurfaceStatistics != null; }
        }

        /// <summary>
        /// Cut/fill statistics for the whole design surface.
        /// </summary>
        public string DesignSurfaceStatistics
        {
            get { return _designSurfaceStatistics; }
            set
            {
                if (_designSurfaceStatistics != value)
                {
                    _designSurfaceStatistics = value;
                    OnPropertyChanged("DesignSurfaceStatistics");
                    OnPropertyChanged("HaveStatistics");
                    if (value != null)
                    {
                        NoStatisticsHint = null;
                    }
                }
            }
        }

        public string NoStatisticsHint
        {
            get { return _noStatisticsHint; }
            set { setValue(ref _noStatisticsHint, value); }
        }

        /// <summary>
        /// Cut/fill statistics for the selected area.
        /// </summary>
        public string PartStatistics
        {
            get { return _partStatistics; }
            set
            {
                if (_partStatistics != value)
                {
                    _partStatistics = value;
                    OnPropertyChanged("PartStatistics");
                }
            }
        }

        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX;
                }
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        public int StateCounter
        {
            get { return _stateCounter; }
        }

        /// <summary>
        /// Fraction.
        /// </summary>
        public double CompactionRatio
        {
            get { return _compactionRatio; }
            set
            {
                if (_compactionRatio != value)
                {
                    _compactionRatio = value;
                    _stateCounter++;
                    OnPropertyChanged("CompactionRatio");
                }
            }
        }

        #endregion Public properties

        public SurfaceWarp()
        {
            OverlayEditor.InitializeProperties(this, "SelectionMode");
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        #region Frame

        /// <summary>
        /// Lays the frame over a rectangle (the selected area's extent), keeping the rotation.
        /// </summary>
        public void SetFrame(Rect extent)
        {
            _centerPoint = new Point(extent.X + extent.Width / 2, extent.Y + extent.Height / 2);
            // The half sizes of a turned frame that still covers the rectangle.
            double angle = _rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            _halfWidth = Math.Max(MINIMUM_HALF_SIZE, (extent.Width * cos + extent.Height * sin) / 2);
            _halfHeight = Math.Max(MINIMUM_HALF_SIZE, (extent.Width * sin + extent.Height * cos) / 2);
            _stateCounter++;
            OnPropertyChanged("CenterPoint");
            OnPropertyChanged("HalfWidth");
            OnPropertyChanged("HalfHeight");
        }

        /// <summary>
        /// Sets every control point's offset to the same value, with one notice.
        /// </summary>
        public void SetOffsets(double offset)
        {
            for (int i = 0; i < _offsets.Length; i++)
            {
                _offsets[i] = offset;
            }
            _stateCounter++;
            foreach (var name in OFFSET_NAMES)
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Position in the frame: u runs -1 (A side) to 1 (B side), v runs -1 (D side) to 1 (C side).
        /// </summary>
        public void ToFrame(Point location, out double u, out double v)
        {
            double angle = _rotation * Math.PI / 180;
            double dx = location.X - _centerPoint.X;
            double dy = location.Y - _centerPoint.Y;
            // A-to-B axis (cos, -sin) and D-to-C axis (sin, cos), turned clockwise.
            u = (dx * Math.Cos(angle) - dy * Math.Sin(angle)) / _halfWidth;
            v = (dx * Math.Sin(angle) + dy * Math.Cos(angle)) / _halfHeight;
        }

        public Point FromFrame(double u, double v)
        {
            double angle = _rotation * Math.PI / 180;
            double x = u * _halfWidth;
            double y = v * _halfHeight;
            return new Point(_centerPoint.X + x * Math.Cos(angle) + y * Math.Sin(angle),
                             _centerPoint.Y - x * Math.Sin(angle) + y * Math.Cos(angle));
        }

        /// <summary>
        /// The control points' offsets, in vertex order.
        /// </summary>
        public double[] Offsets
        {
            get { return (double[])_offsets.Clone(); }
        }

        private void setOffset(int vertex, double value)
        {
            if (_offsets[vertex] == value)
            {
                return;
            }
            _offsets[vertex] = value;
            _stateCounter++;
            OnPropertyChanged(OFFSET_NAMES[vertex]);
        }

        #endregion

        #region IGeometryLayer

        /// <summary>
        /// Handle dragging a control point: the centre moves the frame, a side point sets the
        /// frame's extent across that side, a corner sets both.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (vertex < 0 || vertex >= VertexCount)
            {
                return false;
            }
            if (vertex == VERTEX_CENTER)
            {
                CenterPoint = coordinates;
                return true;
            }

            ToFrame(coordinates, out double u, out double v);
            int col = vertex % 3;
            int row = vertex / 3;
            if (col != 1)
            {
                _halfWidth = Math.Max(MINIMUM_HALF_SIZE, Math.Abs(u * _halfWidth));
            }
            if (row != 1)
            {
                _halfHeight = Math.Max(MINIMUM_HALF_SIZE, Math.Abs(v * _halfHeight));
            }
            _stateCounter++;
            OnPropertyChanged("HalfWidth");
            OnPropertyChanged("HalfHeight");
            return true;
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            throw new NotSupportedException();
        }

        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            throw new NotSupportedException();
        }

        public bool DeleteVertex(int index)
        {
            throw new NotSupportedException();
        }

        public GeometryState GetGeometryState()
        {
            return null;
        }

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix()
        {
            return GeometryValidityErrors.Valid;
        }

        public Point GetVertex(int vertex)
        {
            if (vertex < 0 || vertex >= VertexCount)
            {
                return new Point(0, 0);
            }
            return FromFrame(vertex % 3 - 1, 1 - vertex / 3);
        }

        public int VertexCount
        {
            get { return 9; }
        }

        #endregion
    }
}
