/*
 * Holds a strip guide as a serializable map layer: only the origin, length, width and bearing are
 * stored, and every line end and handle is worked out from them on each read. Editing goes through
 * three handle vertices that MoveVertex turns back into origin, bearing, length and width.
 * Hit-testing takes the nearer of the two long lines. The thumbnail is drawn by a private
 * StripOverlayEditor that is built on its own MapControl and kept for later calls.
 */
using System;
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
    /// A strip guide: a baseline of the given length centred on the origin and running along the
    /// bearing, and a parallel topline the strip's width to its left.
    /// </summary>
    [DataContract]
    public class StripOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "StripOverlay";
        /// <summary>
        /// These indices are shared by GetVertex and MoveVertex, so a handle dragged on the map
        /// maps to the same stored value it was drawn from.
        /// </summary>
        public const int VERTEX_INDEX_ORIGIN = 0;
        public const int VERTEX_INDEX_ROTATION = 1;
        public const int VERTEX_INDEX_WIDTH = 2;

        private Point _origin;
        private double _length;
        private double _width;
        /// <summary>
        /// Bearing 90 points the baseline east, which puts the topline north of it.
        /// </summary>
        private double _bearing = 90;
        private bool _arrowAtStart = true;
        private bool _arrowAtEnd = true;
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 2;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        private StripOverlayEditor _thumbviewEditor;

        public StripOverlay()
        {
            _displayName = "Strip";
            // Only these style properties take the last values the user chose and are tracked for
            // reuse. The geometry always starts from the constructor arguments or zero.
            OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(ArrowAtStart), nameof(ArrowAtEnd));
        }

        public StripOverlay(Point origin, double length, double width, double bearing)
            : this()
        {
            _origin = origin;
            _length = length;
            _width = width;
            _bearing = bearing;
        }

        #region Properties

        [DataMember]
        public Point Origin
        {
            get => _origin;
            set => setValue(ref _origin, value);
        }

        /// <summary>
        /// Length of the baseline; half of it lies each side of the origin.
        /// </summary>
        [DataMember]
        public double Length
        {
            get => _length;
            set => setValue(ref _length, value);
        }

        [DataMember]
        public double Width
        {
            get => _width;
            set => setValue(ref _width, value);
        }

        /// <summary>
        /// Direction of the baseline in degrees clockwise from north.
        /// </summary>
        [DataMember]
        public double Bearing
        {
            get => _bearing;
            set => setValue(ref _bearing, value);
        }

        [DataMember]
        public bool ArrowAtStart
        {
            get => _arrowAtStart;
            set => setValue(ref _arrowAtStart, value);
        }

        [DataMember]
        public bool ArrowAtEnd
        {
            get => _arrowAtEnd;
            set => setValue(ref _arrowAtEnd, value);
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

        [XmlIgnore]
        public override string MapperId
        {
            // The id is built from Id once and then cached, so a later change of Id does not
            // change it unless the setter is used.
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id);
            set => _mapperId = value;
        }

        [XmlIgnore]
        public Point BaselineStart => move(Origin, -Length / 2, Bearing);

        [XmlIgnore]
        public Point BaselineEnd => move(Origin, Length / 2, Bearing);

        /// <summary>
        /// Bearing minus 90 is the left side of the baseline's direction. For example, with bearing
        /// 90 (east) and width 5, the topline lies 5 units north of the baseline.
        /// </summary>
        [XmlIgnore]
        public Point ToplineStart => move(BaselineStart, Width, Bearing - 90);

        [XmlIgnore]
        public Point ToplineEnd => move(BaselineEnd, Width, Bearing - 90);

        /// <summary>
        /// The width handle: the origin moved the strip's width to the left of the baseline.
        /// </summary>
        [XmlIgnore]
        public Point WidthPoint => move(Origin, Width, Bearing - 90);

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Strip guide" : $"Strip guide \"{DisplayName}\"";

        /// <summary>
        /// Only the baseline and topline count as hits; the short ends joining them are not
        /// measured.
        /// </summary>
        public override double GetDistanceTo(Point queryLocationUtm) => Math.Min(
            PolyLineUtils.DistanceOfPointToLine(BaselineStart, BaselineEnd, queryLocationUtm, true),
            PolyLineUtils.DistanceOfPointToLine(ToplineStart, ToplineEnd, queryLocationUtm, true));

        #endregion

        #region IGeometryLayer

        public int VertexCount => 3;

        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_ORIGIN:
                    return Origin;
                case VERTEX_INDEX_ROTATION:
                    return BaselineEnd;
                case VERTEX_INDEX_WIDTH:
                    return WidthPoint;
            }
            // An unknown index gives the default point (0,0) rather than throwing.
            return new Point();
        }

        /// <summary>
        /// Vertex 0 moves the strip, vertex 1 turns it about the origin and sets its length (the
        /// handle is the baseline's end), vertex 2 sets the width from the handle's distance to the
        /// baseline.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_ORIGIN:
                    Origin = coordinates;
                    return true;
                case VERTEX_INDEX_ROTATION:
                    var v = coordinates - Origin;
                    // A zero offset has no direction, so the drag is refused and the strip is left
                    // as it was.
                    if (v.Length == 0)
                    {
                        return false;
                    }
                    // This turns the math angle (counter-clockwise from the x axis) into a compass
                    // bearing. For example, v=(3,4) gives atan2 53.13°, so the bearing is 36.87°.
                    Bearing = normalizeBearing(90 - Math.Atan2(v.Y, v.X) * 180 / Math.PI);
                    // The handle is the baseline's end, which lies half the length from the
                    // origin, so (3,4) with length 5 gives a Length of 10.
                    Length = v.Length * 2;
                    return true;
                case VERTEX_INDEX_WIDTH:
                    var normal = direction(Bearing - 90);
                    // The dot product with the left normal gives a signed distance. A handle
                    // dragged to the right of the baseline gives a negative width, and the topline
                    // then lies on the right.
                    Width = Vector.Multiply(coordinates - Origin, normal);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The strip always has exactly three handles, so vertices cannot be deleted, added or
        /// inserted.
        /// </summary>
        public bool DeleteVertex(int index) => throw new NotSupportedException();

        public bool AddVertex(Point coordinates, int feature) => throw new NotSupportedException();

        public bool InsertVertex(int insertAfter, int insertBefore, Point point) => throw new NotSupportedException();

        public GeometryState GetGeometryState() => null;

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            // Without an Editor on the layer no thumbnail is made, and a zero size would give an
            // empty bitmap.
            if (width == 0 || height == 0 || Editor == null)
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                // The copy editor is made once and reused. Its map keeps the UTM zone and
                // hemisphere the layer had at the first render.
                _thumbviewEditor = new StripOverlayEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this);
            }
            // RenderThumbview clears and redraws the layer on that map, zooms to 1.2 times its
            // extent, and then renders it.
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            SetCacheThumbview(thumb);
            return thumb;
        }

        /// <summary>
        /// Unit vector of a compass bearing (degrees clockwise from north) in map coordinates.
        /// </summary>
        private static Vector direction(double bearing) => (Vector)Mapper.Utility.MovePoint(new Point(), 1, 90 - bearing);

        private static Point move(Point p, double distance, double bearing) => p + direction(bearing) * distance;

        private static double normalizeBearing(double bearing)
        {
            // In C#, % keeps the sign of the dividend, so -30 stays -30 and is moved up to 330,
            // while 450 becomes 90.
            bearing %= 360;
            return bearing < 0 ? bearing + 360 : bearing;
        }
    }
}
