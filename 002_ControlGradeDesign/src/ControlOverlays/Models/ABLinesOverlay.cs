/*
 * Holds an AB guidance-line layer: points A and B in UTM, a swath width, and four extents measured
 * from the middle of AB along and across the line. Latitude, longitude and Heading are views over
 * PointAUtm and PointBUtm, computed on read and written back as UTM points. GetLines turns the
 * points, extents and swath width into parallel segments, which feed the linework export. The six
 * handles map onto GetVertex and MoveVertex. Each property change bumps StateCounter, and
 * thumbviews come from a separate editor on its own MapControl.
 */
using System;
using System.Collections.Generic;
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
using MapLib;

namespace ControlOverlays.Models
{
    /// <summary>
    /// AB guidance lines: the line through points A and B and its parallels one swath apart,
    /// drawn over an area that reaches AreaLengthA behind and AreaLengthB ahead of the middle of
    /// AB, and AreaWidthLeft and AreaWidthRight to its sides.
    /// </summary>
    [DataContract]
    public class ABLinesOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IExportToLineworkWithUtmInfo
    {
        public const string MAPPER_ID_PREFIX = "ABLinesOverlay";
        /// <summary>
        /// Handle order used by GetVertex and MoveVertex: A, B, then the length handle on B's side,
        /// the left width, the length handle on A's side and the right width.
        /// </summary>
        public const int VERTEX_INDEX_A = 0;
        public const int VERTEX_INDEX_B = 1;
        public const int VERTEX_INDEX_LENGTH_B = 2;
        public const int VERTEX_INDEX_WIDTH_LEFT = 3;
        public const int VERTEX_INDEX_LENGTH_A = 4;
        public const int VERTEX_INDEX_WIDTH_RIGHT = 5;

        private Point _pointAUtm;
        private Point _pointBUtm;
        private double _swathWidth = 12;
        private double _areaLengthA;
        private double _areaLengthB;
        private double _areaWidthLeft;
        private double _areaWidthRight;
        private SwathDistanceFormat _swathDistanceFormat = SwathDistanceFormat.Distance;
        private int _swathDistanceDecimalPlaces = 1;
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 1;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        /// <summary>
        /// Counts property changes for StateCounter.
        /// </summary>
        private volatile int _stateCounter;
        /// <summary>
        /// Editor used only to render thumbviews, created on first need.
        /// </summary>
        private ABLinesOverlayEditor _thumbviewEditor;

        public ABLinesOverlay()
        {
            _displayName = "AB lines";
            OverlayEditor.InitializeProperties(this, nameof(SwathWidth), nameof(LineColor), nameof(LineThickness), nameof(SwathDistanceFormat), nameof(SwathDistanceDecimalPlaces));
        }

        public ABLinesOverlay(Point a, Point b, double swathWidth, double areaLength, double areaWidth, int utmZone, string utmNs)
            : this()
        {
            _pointAUtm = a;
            _pointBUtm = b;
            _swathWidth = swathWidth;
            // Length and width are split evenly, so areaLength 100 gives 50 behind and 50 ahead of
            // the middle of AB.
            _areaLengthA = _areaLengthB = areaLength / 2;
            _areaWidthLeft = _areaWidthRight = areaWidth / 2;
            _utmZone = utmZone;
            _utmNs = utmNs;
        }

        #region Points

        [DataMember]
        public Point PointAUtm
        {
            get => _pointAUtm;
            // A change to A also notifies its latitude, longitude and Heading, which are derived
            // from it.
            set => setValue(ref _pointAUtm, value, nameof(PointAUtm), nameof(PointALat), nameof(PointALon), nameof(Heading));
        }

        [DataMember]
        public Point PointBUtm
        {
            get => _pointBUtm;
            set => setValue(ref _pointBUtm, value, nameof(PointBUtm), nameof(PointBLat), nameof(PointBLon), nameof(Heading));
        }

        [XmlIgnore]
        public double PointALat
        {
            get => toLonLat(PointAUtm).Y;
            // Setting latitude keeps the current longitude and converts the pair back to UTM in
            // the layer's zone.
            set => PointAUtm = toUtm(new Point(PointALon, value));
        }

        [XmlIgnore]
        public double PointALon
        {
            get => toLonLat(PointAUtm).X;
            set => PointAUtm = toUtm(new Point(value, PointALat));
        }

        [XmlIgnore]
        public double PointBLat
        {
            get => toLonLat(PointBUtm).Y;
            set => PointBUtm = toUtm(new Point(PointBLon, value));
        }

        [XmlIgnore]
        public double PointBLon
        {
            get => toLonLat(PointBUtm).X;
            set => PointBUtm = toUtm(new Point(value, PointBLat));
        }

        /// <summary>
        /// Direction from A to B in degrees clockwise from north (0 to 360). Setting it turns B
        /// about A.
        /// </summary>
        [XmlIgnore]
        public double Heading
        {
            get
            {
                var v = PointBUtm - PointAUtm;
                if (v.Length == 0)
                {
                    return 0;
                }
                // atan2 gives the angle counter-clockwise from east, and 90 minus it gives a
                // bearing clockwise from north. Examples: north (0,1) gives 0, east (1,0) gives
                // 90, and west (-1,0) gives -90, which is normalized to 270.
                return normalize(90 - Math.Atan2(v.Y, v.X) * 180 / Math.PI);
            }
            set
            {
                // B keeps its distance from A and turns to the new bearing; when A equals B, B
                // stays on A.
                var length = (PointBUtm - PointAUtm).Length;
                PointBUtm = PointAUtm + direction(value) * length;
            }
        }

        #endregion

        #region Area

        [DataMember]
        public double SwathWidth
        {
            get => _swathWidth;
            set => setValue(ref _swathWidth, value);
        }

        /// <summary>
        /// Whole length of the area; setting it puts half on each side of the middle of AB.
        /// </summary>
        [XmlIgnore]
        public double AreaLength
        {
            // Sum of both halves; the setter always splits evenly, replacing any uneven split.
            get => AreaLengthA + AreaLengthB;
            set
            {
                AreaLengthA = value / 2;
                AreaLengthB = value / 2;
            }
        }

        [DataMember]
        public double AreaLengthA
        {
            get => _areaLengthA;
            // AreaLength is notified too because it is derived from this value.
            set => setValue(ref _areaLengthA, value, nameof(AreaLengthA), nameof(AreaLength));
        }

        [DataMember]
        public double AreaLengthB
        {
            get => _areaLengthB;
            set => setValue(ref _areaLengthB, value, nameof(AreaLengthB), nameof(AreaLength));
        }

        [DataMember]
        public double AreaWidthLeft
        {
            get => _areaWidthLeft;
            set => setValue(ref _areaWidthLeft, value);
        }

        [DataMember]
        public double AreaWidthRight
        {
            get => _areaWidthRight;
            set => setValue(ref _areaWidthRight, value);
        }

        [XmlIgnore]
        public Point Center => new Point((PointAUtm.X + PointBUtm.X) / 2, (PointAUtm.Y + PointBUtm.Y) / 2);

        /// <summary>
        /// Length handles lie on the AB line through its middle, AreaLengthA back on A's side and
        /// AreaLengthB ahead on B's side.
        /// </summary>
        [XmlIgnore]
        public Point LengthNodeAPoint => Center - direction(Heading) * AreaLengthA;

        [XmlIgnore]
        public Point LengthNodeBPoint => Center + direction(Heading) * AreaLengthB;

        /// <summary>
        /// Heading - 90 points to the left of A→B and Heading + 90 to the right; for example,
        /// heading 0 gives west on the left.
        /// </summary>
        [XmlIgnore]
        public Point WidthNodeLeftPoint => Center + direction(Heading - 90) * AreaWidthLeft;

        [XmlIgnore]
        public Point WidthNodeRightPoint => Center + direction(Heading + 90) * AreaWidthRight;

        #endregion

        #region Display

        [DataMember]
        public SwathDistanceFormat SwathDistanceFormat
        {
            get => _swathDistanceFormat;
            set => setValue(ref _swathDistanceFormat, value);
        }

        [DataMember]
        public int SwathDistanceDecimalPlaces
        {
            get => _swathDistanceDecimalPlaces;
            // Negative values are clamped to 0, which keeps the "F" format string valid.
            set => setValue(ref _swathDistanceDecimalPlaces, Math.Max(0, value));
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

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "AB lines guide" : $"AB lines guide \"{DisplayName}\"";

        /// <summary>
        /// The label of the swath line <paramref name="index"/> passes from AB (positive to the
        /// left, negative to the right) and <paramref name="distance"/> metres away.
        /// </summary>
        public string FormatSwathDistance(double distance, int index)
        {
            // Distance uses fixed decimals in the chosen length unit. PlusMinusIndex gives "+2",
            // "-3" or "0". LeftRightIndex gives "L2" for 2, "R1" for -1 and "0" for the AB line.
            switch (SwathDistanceFormat)
            {
                case SwathDistanceFormat.Distance:
                    return distance.FormatAsChosenLengthUnits("F" + SwathDistanceDecimalPlaces);
                case SwathDistanceFormat.PlusMinusIndex:
                    return index > 0 ? "+" + index : index.ToString();
                case SwathDistanceFormat.LeftRightIndex:
                    return index == 0 ? "0" : (index > 0 ? "L" : "R") + Math.Abs(index);
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Lines

        /// <summary>
        /// A closed diamond of the given half-size (metres) around a point, the mark of A or B.
        /// </summary>
        public static List<Point> GetMasterPoint(Point point, double size)
        {
            // Five points, with the first repeated at the end to close the outline.
            return new List<Point>
            {
                new Point(point.X, point.Y + size),
                new Point(point.X + size, point.Y),
                new Point(point.X, point.Y - size),
                new Point(point.X - size, point.Y),
                new Point(point.X, point.Y + size)
            };
        }

        /// <summary>
        /// The AB line and its parallels across the area, each as a start and an end point, from
        /// the rightmost pass to the leftmost.
        /// </summary>
        public IEnumerable<Point[]> GetLines()
        {
            // Segments span the area's two length handles, not just A to B.
            var start = LengthNodeAPoint;
            var end = LengthNodeBPoint;
            var left = direction(Heading - 90);
            // Without a positive swath width, only the AB line is returned, which also keeps the
            // divisions below away from zero.
            if (SwathWidth <= 0)
            {
                yield return new[] { start, end };
                yield break;
            }
            // Only whole swaths that fit on each side are drawn. Example: SwathWidth 12 with 30
            // right and 20 left gives 2 and 1 passes, so i runs from -2 to 1 and the offsets are
            // -24, -12, 0 and 12 to the left.
            var rightPasses = (int)Math.Floor(AreaWidthRight / SwathWidth);
            var leftPasses = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (var i = -rightPasses; i <= leftPasses; i++)
            {
                var offset = left * (i * SwathWidth);
                yield return new[] { start + offset, end + offset };
            }
        }

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // One path per segment, carrying the layer's name, colour and width; the list is built
            // at once rather than lazily.
            return GetLines().Select(line => new LineworkPath
            {
                Label = DisplayName,
                LineColor = LineColor,
                Width = LineThickness,
                Path = line.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList()
            }).ToList();
        }

        #endregion

        #region IGeometryLayer

        /// <summary>
        /// Always six handles; the add, insert and delete members throw NotSupportedException.
        /// </summary>
        public int VertexCount => 6;

        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_A:
                    return PointAUtm;
                case VERTEX_INDEX_B:
                    return PointBUtm;
                case VERTEX_INDEX_LENGTH_B:
                    return LengthNodeBPoint;
                case VERTEX_INDEX_WIDTH_LEFT:
                    return WidthNodeLeftPoint;
                case VERTEX_INDEX_LENGTH_A:
                    return LengthNodeAPoint;
                case VERTEX_INDEX_WIDTH_RIGHT:
                    return WidthNodeRightPoint;
            }
            // An unknown index returns (0,0).
            return new Point();
        }

        /// <summary>
        /// Vertices 0 and 1 are A and B; the others set the area's extent from the handle's
        /// distance to the middle of AB along (or across) the line.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // Area handles take the dot product of the handle's offset from the middle with a unit
            // direction. Example: heading 0, middle at (0,0), and the B length handle dragged to
            // (3,10) give AreaLengthB 10; dragged behind the middle, it clamps to 0. Moving A or B
            // moves the middle, so the area handles follow it.
            var fromCenter = coordinates - Center;
            switch (vertex)
            {
                case VERTEX_INDEX_A:
                    PointAUtm = coordinates;
                    return true;
                case VERTEX_INDEX_B:
                    PointBUtm = coordinates;
                    return true;
                case VERTEX_INDEX_LENGTH_B:
                    AreaLengthB = Math.Max(0, fromCenter * direction(Heading));
                    return true;
                case VERTEX_INDEX_WIDTH_LEFT:
                    AreaWidthLeft = Math.Max(0, fromCenter * direction(Heading - 90));
                    return true;
                case VERTEX_INDEX_LENGTH_A:
                    // Negated because the A-side handle lies opposite the heading.
                    AreaLengthA = Math.Max(0, -(fromCenter * direction(Heading)));
                    return true;
                case VERTEX_INDEX_WIDTH_RIGHT:
                    AreaWidthRight = Math.Max(0, fromCenter * direction(Heading + 90));
                    return true;
            }
            // An index other than the six returns false and changes nothing.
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
            // The counter goes up before listeners are notified, so they already see the new
            // value.
            _stateCounter++;
            base.OnPropertyChanged(propName);
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A thumbview from GetCachedThumbview is returned when there is one.
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            // No thumbview is made without a size or before an Editor is attached.
            if (width == 0 || height == 0 || Editor == null)
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                // The thumbview editor draws on its own MapControl in the layer's UTM zone rather
                // than on the main map.
                _thumbviewEditor = new ABLinesOverlayEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this);
            }
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            SetCacheThumbview(thumb);
            return thumb;
        }

        /// <summary>
        /// Zone and hemisphere are joined into one string, so 33 and "S" give "33S".
        /// </summary>
        private Point toLonLat(Point utm) => CoordsConvert.ConvertUtmToLl(utm, UtmZone + UtmNs);

        private Point toUtm(Point lonLat) => CoordsConvert.ConvertLlToUtm(lonLat, UtmZone, UtmNs);

        /// <summary>
        /// Unit vector of a compass bearing (degrees clockwise from north) in map coordinates.
        /// </summary>
        private static Vector direction(double bearing) => (Vector)Mapper.Utility.MovePoint(new Point(), 1, 90 - bearing);

        private static double normalize(double bearing)
        {
            // C#'s % keeps the sign of the left side, so -90 % 360 is -90, which becomes 270, and
            // 450 becomes 90.
            bearing %= 360;
            return bearing < 0 ? bearing + 360 : bearing;
        }
    }
}
