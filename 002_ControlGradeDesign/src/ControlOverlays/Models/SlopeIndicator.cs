using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using Mapper;

namespace ControlOverlays.Models
{
    /// <summary>
    /// Shows the slope of the surface over a square area around a base point: a plane is fitted
    /// to the surface there, and the indicator gives its fall along a chosen heading (main line),
    /// across it (side line) and along the steepest descent (slope line). Slopes are percentages,
    /// positive uphill along the line's heading; headings are degrees clockwise from north.
    /// </summary>
    [DataContract]
    public class SlopeIndicator : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasElevationLayers
    {
        public const string MAPPER_ID_PREFIX = "SlopeIndicator";
        public const int VERTEX_INDEX_BASE = 0;
        public const int VERTEX_INDEX_SIZE = 1;
        public const int VERTEX_INDEX_HEADING = 2;
        public const int VERTEX_INDEX_INDICATOR = 3;

        /// <summary>
        /// A line drawn relative to the main line is at most this many times longer than it.
        /// </summary>
        private const double MAX_RELATIVE_LENGTH = 5;

        private LayerVariablesCollection _elevationLayers;
        private Point _basePointUtm;
        private Point _indicatorBasePoint;
        private double _heading;
        private double _areaSize = 10;
        private double _referenceLineLength = 25;
        private bool _showLineLengthsRelativeToMain;
        private bool _showMainLine = true;
        private bool _showSideLine = true;
        private bool _hideMaxSlopeLine;
        private bool _separatedIndicator;
        private bool _hideMainSideLinesWhenNotEditing;
        private bool _showAngle = true;
        private bool _showAreaRectangle = true;
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 2;
        private Color _slopeLineColor = Colors.DarkRed;
        private double _slopeLineThickness = 2;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        private volatile int _stateCounter;

        private bool _isOverSurface;
        private double _slope;
        private double _slopeLineHeading;
        private double _mainLineSlope;
        private double _sideLineSlope;

        private SlopeIndicatorEditor _thumbviewEditor;

        public SlopeIndicator()
        {
            _displayName = "Slope indicator";
            LinkedToSurfaces = true;
            OverlayEditor.InitializeProperties(this, nameof(AreaSize), nameof(ReferenceLineLength), nameof(ShowMainLine), nameof(ShowSideLine),
                nameof(HideMaxSlopeLine), nameof(ShowAngle), nameof(ShowAreaRectangle), nameof(LineColor), nameof(LineThickness),
                nameof(SlopeLineColor), nameof(SlopeLineThickness));
        }

        public SlopeIndicator(LayerVariablesCollection elevations, Point basePoint, double heading, double areaSize, int utmZone, string utmNs)
            : this()
        {
            _elevationLayers = elevations;
            _basePointUtm = basePoint;
            _indicatorBasePoint = basePoint;
            _heading = heading;
            if (areaSize > 0)
            {
                _areaSize = areaSize;
            }
            _utmZone = utmZone;
            _utmNs = utmNs;
            CalculateSlope();
        }

        #region Position and size

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set
            {
                if (setValue(ref _elevationLayers, value))
                {
                    CalculateSlope();
                }
            }
        }

        /// <summary>
        /// The centre of the sampled area.
        /// </summary>
        [DataMember]
        public Point BasePointUtm
        {
            get => _basePointUtm;
            set
            {
                if (_basePointUtm == value)
                {
                    return;
                }
                _basePointUtm = value;
                CalculateSlope();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Where the lines are drawn from: the base point, or a point of its own when the
        /// indicator is drawn apart from the area.
        /// </summary>
        [DataMember]
        public Point IndicatorBasePoint
        {
            get => SeparatedIndicator ? _indicatorBasePoint : BasePointUtm;
            set => setValue(ref _indicatorBasePoint, value);
        }

        /// <summary>
        /// Heading of the main line.
        /// </summary>
        [DataMember]
        public double Heading
        {
            get => _heading;
            set
            {
                value = normalize(value);
                if (_heading == value)
                {
                    return;
                }
                _heading = value;
                CalculateSlope();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SideLineHeading));
            }
        }

        /// <summary>
        /// Side of the square area the plane is fitted over.
        /// </summary>
        [DataMember]
        public double AreaSize
        {
            get => _areaSize;
            set
            {
                if (_areaSize == value || value <= 0)
                {
                    return;
                }
                _areaSize = value;
                CalculateSlope();
                OnPropertyChanged();
                OnPropertyChanged(nameof(AreaWidthHeight));
            }
        }

        [XmlIgnore]
        public double AreaWidthHeight => AreaSize;

        /// <summary>
        /// Length of the drawn lines (of the main line when the others are drawn relative to it).
        /// </summary>
        [DataMember]
        public double ReferenceLineLength
        {
            get => _referenceLineLength;
            set
            {
                if (value > 0)
                {
                    setValue(ref _referenceLineLength, value);
                }
            }
        }

        /// <summary>
        /// Draws the side and slope lines with lengths in proportion to their slopes, the main
        /// line's slope taking the reference length.
        /// </summary>
        [DataMember]
        public bool ShowLineLengthsRelativeToMain
        {
            get => _showLineLengthsRelativeToMain;
            set => setValue(ref _showLineLengthsRelativeToMain, value);
        }

        [XmlIgnore]
        public double SideLineHeading => normalize(Heading + 90);

        /// <summary>
        /// The handle that sets the area's size: a corner of the area.
        /// </summary>
        [XmlIgnore]
        public Point SizePoint => new Point(BasePointUtm.X + AreaSize / 2, BasePointUtm.Y - AreaSize / 2);

        /// <summary>
        /// The handle that sets the heading (relative to the base point).
        /// </summary>
        [XmlIgnore]
        public Point HeadingPoint => move(BasePointUtm, ReferenceLineLength, Heading);

        [XmlIgnore]
        public Point MainLineEndPoint => move(BasePointUtm, lineLength(MainLineSlope), Heading);

        [XmlIgnore]
        public Point SideLineEndPoint => move(BasePointUtm, lineLength(SideLineSlope), SideLineHeading);

        [XmlIgnore]
        public Point SlopeLineEndPoint => move(BasePointUtm, lineLength(Slope), SlopeLineHeading);

        #endregion

        #region Results

        [XmlIgnore]
        public bool IsOverSurface
        {
            get => _isOverSurface;
            private set => setValue(ref _isOverSurface, value);
        }

        /// <summary>
        /// Slope along the steepest descent (so never positive).
        /// </summary>
        [XmlIgnore]
        public double Slope
        {
            get => _slope;
            private set => setValue(ref _slope, value);
        }

        /// <summary>
        /// Heading of the steepest descent.
        /// </summary>
        [XmlIgnore]
        public double SlopeLineHeading
        {
            get => _slopeLineHeading;
            private set => setValue(ref _slopeLineHeading, value);
        }

        [XmlIgnore]
        public double MainLineSlope
        {
            get => _mainLineSlope;
            private set => setValue(ref _mainLineSlope, value);
        }

        [XmlIgnore]
        public double SideLineSlope
        {
            get => _sideLineSlope;
            private set => setValue(ref _sideLineSlope, value);
        }

        #endregion

        #region Display options

        [DataMember]
        public bool ShowMainLine
        {
            get => _showMainLine;
            set => setValue(ref _showMainLine, value, nameof(ShowMainLine), "Geometry");
        }

        [DataMember]
        public bool ShowSideLine
        {
            get => _showSideLine;
            set => setValue(ref _showSideLine, value, nameof(ShowSideLine), "Geometry");
        }

        [DataMember]
        public bool HideMaxSlopeLine
        {
            get => _hideMaxSlopeLine;
            set => setValue(ref _hideMaxSlopeLine, value);
        }

        [DataMember]
        public bool SeparatedIndicator
        {
            get => _separatedIndicator;
            set
            {
                if (_separatedIndicator == value)
                {
                    return;
                }
                // the indicator starts beside the area the first time it is separated
                if (value && _indicatorBasePoint == BasePointUtm)
                {
                    _indicatorBasePoint = new Point(BasePointUtm.X + AreaSize + ReferenceLineLength, BasePointUtm.Y);
                }
                _separatedIndicator = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IndicatorBasePoint));
            }
        }

        [DataMember]
        public bool HideMainSideLinesWhenNotEditing
        {
            get => _hideMainSideLinesWhenNotEditing;
            set => setValue(ref _hideMainSideLinesWhenNotEditing, value, nameof(HideMainSideLinesWhenNotEditing), "Geometry");
        }

        [DataMember]
        public bool ShowAngle
        {
            get => _showAngle;
            set => setValue(ref _showAngle, value, nameof(ShowAngle), "Geometry");
        }

        [DataMember]
        public bool ShowAreaRectangle
        {
            get => _showAreaRectangle;
            set => setValue(ref _showAreaRectangle, value, nameof(ShowAreaRectangle), "Geometry");
        }

        [DataMember]
        public Color LineColor
        {
            get => _lineColor;
            set => setValue(ref _lineColor, value);
        }

        [DataMember]
        public double LineThickness
        {
            get => _lineThickness;
            set => setValue(ref _lineThickness, value);
        }

        [DataMember]
        public Color SlopeLineColor
        {
            get => _slopeLineColor;
            set => setValue(ref _slopeLineColor, value);
        }

        [DataMember]
        public double SlopeLineThickness
        {
            get => _slopeLineThickness;
            set => setValue(ref _slopeLineThickness, value);
        }

        [DataMember]
        public int UtmZone
        {
            get => _utmZone;
            set => setValue(ref _utmZone, value);
        }

        [DataMember]
        public string UtmNs
        {
            get => _utmNs;
            set => setValue(ref _utmNs, value);
        }

        /// <summary>
        /// Goes up with every property change, so the editor can skip repeated notices of one state.
        /// </summary>
        [XmlIgnore]
        public int StateCounter => _stateCounter;

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id);
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Slope indicator" : $"Slope indicator \"{DisplayName}\"";

        /// <summary>The distance to the main, side and slope lines, drawn from the indicator's base point.</summary>
        public override double GetDistanceTo(Point queryLocationUtm) => new[] { MainLineEndPoint, SideLineEndPoint, SlopeLineEndPoint }.Min(end =>
            PolyLineUtils.DistanceOfPointToLine(BasePointUtm, end, queryLocationUtm - (IndicatorBasePoint - BasePointUtm), true));

        #endregion

        /// <summary>
        /// Fits a plane (least squares) to the cells of the first active surface under the base
        /// point that lie in the area (at least the 3 x 3 cells around the base point), and takes
        /// the slopes from it.
        /// </summary>
        public void CalculateSlope()
        {
            var surface = ElevationLayers?.OfType<ElevationLayerVariables>()
                .FirstOrDefault(l => l.IsActiveRealSurface && l.GetElevation(BasePointUtm) != null);
            var gridLayer = surface?.GridLayer;
            var grid = gridLayer?.Grid;
            if (grid == null)
            {
                IsOverSurface = false;
                return;
            }

            var envelope = gridLayer.Envelope;
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;
            var half = Math.Max(AreaSize / 2, 1.5 * Math.Max(cellWidth, cellHeight));
            var firstColumn = Math.Max(0, (int)Math.Floor((BasePointUtm.X - half - envelope.X) / cellWidth));
            var lastColumn = Math.Min(columns - 1, (int)Math.Floor((BasePointUtm.X + half - envelope.X) / cellWidth));
            var firstRow = Math.Max(0, (int)Math.Floor((envelope.Bottom - (BasePointUtm.Y + half)) / cellHeight));
            var lastRow = Math.Min(rows - 1, (int)Math.Floor((envelope.Bottom - (BasePointUtm.Y - half)) / cellHeight));

            // sums for the normal equations of z = a x + b y + c, with x and y taken from the base
            double n = 0, sx = 0, sy = 0, sz = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0;
            for (var c = firstColumn; c <= lastColumn; c++)
            {
                for (var r = firstRow; r <= lastRow; r++)
                {
                    var z = grid[c, r];
                    if (z == gridLayer.NullValue || double.IsNaN(z))
                    {
                        continue;
                    }
                    var x = envelope.X + (c + 0.5) * cellWidth - BasePointUtm.X;
                    var y = envelope.Bottom - (r + 0.5) * cellHeight - BasePointUtm.Y;
                    if (Math.Abs(x) > half || Math.Abs(y) > half)
                    {
                        continue;
                    }
                    n++;
                    sx += x;
                    sy += y;
                    sz += z;
                    sxx += x * x;
                    syy += y * y;
                    sxy += x * y;
                    sxz += x * z;
                    syz += y * z;
                }
            }

            // Cramer's rule on
            // | sxx sxy sx | |a|   |sxz|
            // | sxy syy sy | |b| = |syz|
            // | sx  sy  n  | |c|   |sz |
            var det = sxx * (syy * n - sy * sy) - sxy * (sxy * n - sy * sx) + sx * (sxy * sy - syy * sx);
            if (n < 3 || Math.Abs(det) < 1e-12)
            {
                IsOverSurface = false;
                return;
            }
            var a = (sxz * (syy * n - sy * sy) - sxy * (syz * n - sy * sz) + sx * (syz * sy - syy * sz)) / det;
            var b = (sxx * (syz * n - sz * sy) - sxz * (sxy * n - sy * sx) + sx * (sxy * sz - syz * sx)) / det;

            MainLineSlope = 100 * riseAlong(a, b, Heading);
            SideLineSlope = 100 * riseAlong(a, b, SideLineHeading);
            var steepest = Math.Sqrt(a * a + b * b);
            SlopeLineHeading = steepest > 0 ? normalize(Math.Atan2(-a, -b) * 180 / Math.PI) : Heading;
            Slope = -100 * steepest;
            IsOverSurface = true;
        }

        #region IGeometryLayer

        public int VertexCount => 4;

        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_BASE:
                    return BasePointUtm;
                case VERTEX_INDEX_SIZE:
                    return SizePoint;
                case VERTEX_INDEX_HEADING:
                    return HeadingPoint;
                case VERTEX_INDEX_INDICATOR:
                    return IndicatorBasePoint;
            }
            return new Point();
        }

        /// <summary>
        /// Vertex 0 moves the area, vertex 1 sizes it, vertex 2 sets the heading and the line
        /// length (from where the lines are drawn), vertex 3 moves a separated indicator.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_BASE:
                    BasePointUtm = coordinates;
                    return true;
                case VERTEX_INDEX_SIZE:
                    AreaSize = 2 * Math.Max(Math.Abs(coordinates.X - BasePointUtm.X), Math.Abs(coordinates.Y - BasePointUtm.Y));
                    return true;
                case VERTEX_INDEX_HEADING:
                    var v = coordinates - IndicatorBasePoint;
                    if (v.Length == 0)
                    {
                        return false;
                    }
                    ReferenceLineLength = v.Length;
                    Heading = Math.Atan2(v.X, v.Y) * 180 / Math.PI;
                    return true;
                case VERTEX_INDEX_INDICATOR:
                    IndicatorBasePoint = coordinates;
                    return true;
            }
            return false;
        }

        public bool DeleteVertex(int index) => throw new NotSupportedException();

        public bool AddVertex(Point coordinates, int feature) => throw new NotSupportedException();

        public bool InsertVertex(int insertAfter, int insertBefore, Point point) => throw new NotSupportedException();

        public GeometryState GetGeometryState() => null;

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        protected override void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            _stateCounter++;
            base.OnPropertyChanged(propName);
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            if (width == 0 || height == 0 || !(Editor is SlopeIndicatorEditor editor))
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                _thumbviewEditor = new SlopeIndicatorEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this, editor);
            }
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            SetCacheThumbview(thumb);
            return thumb;
        }

        /// <summary>
        /// Length of a line of the given slope: the reference length, or (relative to the main
        /// line) in proportion to the slopes.
        /// </summary>
        private double lineLength(double slope)
        {
            if (!ShowLineLengthsRelativeToMain || MainLineSlope == 0)
            {
                return ReferenceLineLength;
            }
            return ReferenceLineLength * Math.Min(MAX_RELATIVE_LENGTH, Math.Abs(slope / MainLineSlope));
        }

        /// <summary>
        /// Rise per metre along a heading of the plane z = a x + b y + c (x east, y north).
        /// </summary>
        private static double riseAlong(double a, double b, double heading)
        {
            var radians = heading * Math.PI / 180;
            return a * Math.Sin(radians) + b * Math.Cos(radians);
        }

        private static Point move(Point p, double distance, double heading) => Mapper.Utility.MovePoint(p, distance, 90 - heading);

        private static double normalize(double heading)
        {
            heading %= 360;
            return heading < 0 ? heading + 360 : heading;
        }
    }
}
