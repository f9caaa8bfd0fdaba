/*
 * Models a circle stored as a UTM center, a radius and the angle of a radius handle, together with
 * a UTM zone number and a hemisphere letter. The two editable vertices (center and radius handle)
 * write back into these values, and RadiusPoint is recomputed from them each time it is read.
 * Every export samples the outline with Shapes.ShapeCircle.GetCirclePoints at its own angular
 * step: 9 degrees for KML, 5 for linework, 1 for shapefile polygons and CSV. Thumbnails project
 * the center and radius point into pixels through a reused GeoToPixelTransform and draw an arrow,
 * an ellipse and a label onto a reused canvas, then cache the bitmap. Changing LineColor drops the
 * cached brush so LineBrush rebuilds it on the next read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using SharpKml.Dom;
using ControlLayerManagement;
using DotSpatial.Data;
using DotSpatial.Projections;
using System.IO;
using MapLib;
using Polygon = DotSpatial.Topology.Polygon;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using CommonLib.HelperCode;
using System.Windows.Media.Imaging;
using CommonWindows.Extensions;
using ControlLayerManagement.Models;
using CommonLib.Models;
using ImportExportLib;
using Utility = Mapper.Utility;

namespace ControlOverlays.Models
{
    /// <summary>
    /// Only members marked DataMember are serialized; the XmlIgnore properties are derived from the
    /// stored center, radius, angle, zone and color.
    /// </summary>
    [DataContract]
    public class CircleOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasUtmZone, IHasUtmNs, IExportToKml, IExportToShapefile, IExportToCsv, IExportToLineworkWithUtmInfo, IExportToLinework, IDrawing
    {
        /// <summary>
        /// Combined with Id to build the default MapperId, so Id 7 yields "CircleOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "CircleOverlay";
        /// <summary>
        /// Vertex indices shared by MoveVertex and GetVertex; VertexCount reports exactly these
        /// two.
        /// </summary>
        public const int VERTEX_INDEX_CENTER = 0;
        public const int VERTEX_INDEX_RADIUS = 1;

        #region Constructors/Destructors

        public CircleOverlay()
        {
            _displayName = "Circle";
            OverlayEditor.InitializeProperties(this, new [] { "LineColor", "LineThickness" });
        }

        public CircleOverlay(Point center, float radius)
            : this()
        {
            _center = center;
            _radius = radius;
        }

        /// <summary>
        /// The radius is the distance to the clicked point, and the out angle is kept so
        /// RadiusPoint later puts the handle back in that direction; RadiusPoint reads the angle as
        /// degrees.
        /// </summary>
        public CircleOverlay(Point center, Point radiusPoint)
            : this()
        {
            _center = center;
            _radius = Convert.ToSingle(Utility.GetDistanceAngle(center, radiusPoint, out _angle));
        }

        #endregion

        #region Fields

        /// <summary>
        /// Created on the first thumbnail render and cleared before each later one, so only one
        /// circle's shapes are on it at a time.
        /// </summary>
        private Canvas _thumbviewCanvas;
        /// <summary>
        /// Reconfigured with new pixel size, origin and geo size on every thumbnail render.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        private bool _showArea = true;
        private Point _center;
        private float _radius;
        private double _angle;
        private Color _lineColor = Colors.Blue;
        /// <summary>
        /// Null means the brush must be rebuilt from _lineColor; LineBrush fills it and LineColor
        /// clears it.
        /// </summary>
        private Brush _lineBrush;
        private float _lineThickness = 2;
        private int _utmZone;
        /// <summary>
        /// Appended to the zone number to form zone strings, so zone 55 gives "55S".
        /// </summary>
        private string _utmZoneNs = "S";
        private string _mapperId;

        #endregion
        [DataMember]
        public Point Center
        {
            get { return _center; }
            set { setValue(ref this._center, value); }
        }

        /// <summary>
        /// Writes the field directly instead of going through setValue, so there is no equality
        /// check and both this name and "Center" are always raised.
        /// </summary>
        public double CenterUtmX
        {
            get { return Center.X; }
            set
            {
                _center.X = value;
                OnPropertyChanged("CenterUtmX");
                OnPropertyChanged("Center");
            }
        }

        public double CenterUtmY
        {
            get { return Center.Y; }
            set
            {
                _center.Y = value;
                OnPropertyChanged("CenterUtmY");
                OnPropertyChanged("Center");
            }
        }

        [XmlIgnore]
        public double CenterLongitude
        {
            // Each read converts the whole UTM center with the zone string; the setter reads the
            // current latitude through the getter so only the longitude changes.
            get { return CoordsConvert.ConvertUtmToLl(Center, UtmZone + UtmNs).X; }
            set { Center = CoordsConvert.ConvertLlToUtm(CenterLatitude, value); }
        }

        [XmlIgnore]
        public double CenterLatitude
        {
            get { return CoordsConvert.ConvertUtmToLl(Center, UtmZone + UtmNs).Y; }
            set { Center = CoordsConvert.ConvertLlToUtm(value, CenterLongitude); }
        }

        [DataMember]
        public float Radius
        {
            get { return _radius; }
            set { setValue(ref this._radius, value); }
        }

        [XmlIgnore]
        public double Area
        {
            // Uses the raw radius in the center's units, e.g. radius 10 gives about 314.16.
            get { return _radius * _radius * Math.PI; }
        }

        [XmlIgnore]
        public string RadiusAsString
        {
            // A zero radius is shown as the plain text "0" instead of going through
            // FormatDistance.
            get { return _radius == 0f ? "0" : Utility.FormatDistance(_radius); }
        }

        [DataMember]
        public double Angle
        {
            get { return _angle; }
            set
            {
                _angle = value;
                OnPropertyChanged("Angle");
            }
        }

        [DataMember]
        public bool ShowArea
        {
            get { return _showArea; }
            set
            {
                _showArea = value;
                OnPropertyChanged("ShowArea");
            }
        }

        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                // Leaving early when the color is unchanged keeps the cached brush and avoids a
                // redundant change notification.
                if (_lineColor == value) return;
                _lineColor = value;
                _lineBrush = null;
                OnPropertyChanged("LineColor");
            }
        }

        [XmlIgnore]
        public Brush LineBrush
        {
            // Built on first read and reused until LineColor sets the cache back to null.
            get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); }
        }

        [DataMember]
        public float LineThickness
        {
            get { return _lineThickness; }
            set
            {
                _lineThickness = value;
                OnPropertyChanged("LineThickness");
            }
        }

        [XmlIgnore]
        public Point RadiusPoint
        {
            get
            {
                // Degrees to radians; with center (100,200), radius 10 and angle 0 the point is
                // (110,200), and with angle 90 it is about (100,210).
                var dRadius = _angle/180 * Math.PI;
                var newX = _center.X + _radius * Math.Cos(dRadius);
                var newY = _center.Y + _radius * Math.Sin(dRadius);

                return new Point(newX, newY);
            }
        }

        [DataMember]
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        [DataMember]
		public string UtmNs
		{
            get { return this._utmZoneNs; }
			set
			{
				_utmZoneNs = value;
				OnPropertyChanged("UtmNs");
			}
		}


        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built lazily from the prefix and Id; an explicit set replaces it, and setting
                // null restores the generated value on the next read.
                if (_mapperId == null) _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A cached bitmap is returned before the size check, so a zero size can still return a
            // cached image.
            var cachedThumb = GetCachedThumbview(width, height);
            if (cachedThumb != null) return cachedThumb;
            if (width == 0 || height == 0) return null;
            if (_thumbviewCanvas == null) _thumbviewCanvas = new Canvas { SnapsToDevicePixels = true };
            _thumbviewCanvas.Children.Clear();
            
            var ce = Editor as CircleOverlayEditor;
            // Measurement colors, thickness, dash style and text size come from a
            // CircleOverlayEditor; without one no thumbnail is drawn or cached.
            if (ce == null) return null;

            double aspectRatio = width / (double)height;
            _geoToPixelTransform.PixelSize = new Size(width, height);
            // The geographic window around the center is fitted to the thumbnail's aspect ratio
            // with a factor of 1.4, and the returned origin and out size are mapped onto the full
            // pixel area.
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(Center, Radius, aspectRatio, 1.4, out Size adjustedSize);
            _geoToPixelTransform.GeoSize = adjustedSize;
            var p1 = _geoToPixelTransform.GetPixelCoordinate(Center);
            var p2 = _geoToPixelTransform.GetPixelCoordinate(RadiusPoint);
            var arPath = Utility.CreateArrowPath(p1, p2, true, true, 6, ce.MeasurementColor, ce.MeasurementThickness, ce.MeasurementDashStyle, true);
            var ellCircle = new Ellipse();
            // The radius is converted to a pixel length, and the ellipse's top-left is set to
            // center minus radius so the circle is centered on p1.
            var pRadius = _geoToPixelTransform.GetPixelLength(Radius);
            ellCircle.Width = pRadius * 2;
            ellCircle.Height = pRadius * 2;
            Canvas.SetLeft(ellCircle, p1.X - pRadius);
            Canvas.SetTop(ellCircle, p1.Y - pRadius);
            ellCircle.Stroke = LineBrush;
            ellCircle.StrokeThickness = LineThickness;
            // The distance label sits at the midpoint of the arrow, is rotated by the handle angle
            // and uses 0.8 of the editor's text size.
            var distPath = Utility.CreateTextPath(Utility.GetCenter(p1, p2), Utility.FormatDistance(Radius), ce.MeasurementTextSize * 0.8, ce.MeasurementTextColor, null, Utility.GetTextAngle(Angle));
            _thumbviewCanvas.Children.Add(arPath);
            _thumbviewCanvas.Children.Add(ellCircle);
            _thumbviewCanvas.Children.Add(distPath);
            var thumb = _thumbviewCanvas.RenderToBitmap(new Size(width, height));
            // Only a successful render is cached, so a failed one is retried on the next call.
            if (thumb != null) SetCacheThumbview(thumb);
            return thumb;
        }

        /// <summary>
        /// The feature argument is ignored. Moving the center keeps radius and angle, so the handle
        /// moves with it; moving the handle recomputes both from the current center; any other
        /// index returns false and changes nothing.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER:
                    Center = coordinates;
                    break;
                case VERTEX_INDEX_RADIUS:
                    double angle;
                    Radius = Convert.ToSingle(Utility.GetDistanceAngle(Center, coordinates, out angle));
                    Angle = angle;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A circle's vertex set is fixed at center and handle, so adding, inserting or deleting
        /// vertices is rejected.
        /// </summary>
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

		/// <summary>
		/// No geometry snapshot is kept, applying one does nothing, and the geometry is always
		/// reported valid.
		/// </summary>
		public GeometryState GetGeometryState() { return null; }
		 
		public void ApplyGeometryState(GeometryState state) { }
		 
		public GeometryValidityErrors IsGeometryValidAndTryFix() { return GeometryValidityErrors.None; }
		 

        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER:
                    return Center;
                case VERTEX_INDEX_RADIUS:
                    return RadiusPoint;
            }
            // An unknown index yields (0,0) instead of failing.
            return new Point();
        }

        public int VertexCount => 2;

		 
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // 40 edges give a 9-degree sampling step.
            const int KML_CIRCLE_EDGES = 40;

            var folder = new Folder();
            folder.Name = String.IsNullOrEmpty(DisplayName) ? "Circle" : DisplayName;
            // SharpKml's Color32 takes alpha, blue, green, red, matching KML's aabbggrr order, so
            // the WPF color's channels are passed in that order. startStyleId is incremented only
            // in this local copy.
            var lineStyle = new Style()
            {
                Id = "lineStyle" + startStyleId++,
                Line = new LineStyle
                {
                    Color = new System.Nullable<SharpKml.Base.Color32>(new SharpKml.Base.Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R)),
                    Width = LineThickness,
                    LabelVisibility = false
                },
                Balloon = new BalloonStyle()
            };
            styles = new List<Style> { lineStyle };
            var zone = string.Format("{0}{1}", UtmZone, UtmNs);
            var circlePoints = Shapes.ShapeCircle.GetCirclePoints(360.0 / KML_CIRCLE_EDGES, Center, (double) Radius).ToList();
            // Repeating the first point closes the line string into a ring.
            circlePoints.Add(circlePoints[0]);
            var styleUrl = new Uri("#" + lineStyle.Id, UriKind.Relative);
            var circlePlacemark = new Placemark
            {
                StyleUrl = styleUrl,
                Geometry = CreateKmlLineString(circlePoints, zone),
                Name = "Circle",
                Description = new Description() { Text = $"Radius: {Utility.FormatDistance(Radius)}\nArea: {Utility.FormatArea(Area, 1)}" }
            };
            // The balloon shows the same radius and area text as the placemark description.
            lineStyle.Balloon.Text = circlePlacemark.Description.Text;
            folder.AddFeature(circlePlacemark);
            return folder;
        }

		 
		public IEnumerable<LineworkPath> ExportAsLinework()
        {
            const double LINEWORK_CIRCLE_DEGREES = 5;
            var pts = Shapes.ShapeCircle.GetCirclePoints(LINEWORK_CIRCLE_DEGREES, Center, Radius).Select(p => new XYZPoint<double>(p.X, p.Y)).ToList();
            pts.Add(pts[0]);
            // A single path is yielded; because this is an iterator, the points are only sampled
            // when the result is enumerated.
            yield return new LineworkPath { Label = DisplayName, LineColor = LineColor, Width = LineThickness, Path = pts };
        }

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // A new set gets Layer and Color columns and a projection chosen from the export mode;
            // a set passed in is reused as is and only gains a feature, and its projection is not
            // checked against the mode.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Polygon);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof (string)));
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }

                featureSet.CoordinateType = CoordinateType.Regular;
            }
            // Despite the name, this gives a 1-degree step for the shapefile polygon.
            const double KML_CIRCLE_EDGES = 360;
            var circlePoints = Shapes.ShapeCircle.GetCirclePoints(360.0 / KML_CIRCLE_EDGES, Center, (double)Radius).ToList();
            var zone = string.Format("{0}{1}", UtmZone, UtmNs);
            // Lat/lon mode converts each UTM point with the zone string; every other mode keeps
            // the raw coordinates.
            var coords = csvExportMode == CsvExportMode.LatLon
                ? GetShapeCoordinatesLatLon(zone, circlePoints)
                : GetShapeCoordinates(circlePoints);
            // The polygon ring is closed by repeating its first coordinate.
            coords.Add(coords[0]);
            var polygon = new Polygon(coords);
            var shape = featureSet.AddFeature(polygon);
            shape.DataRow.BeginEdit();
            // Columns are addressed by position, matching the order Layer then Color in which they
            // were added.
            shape.DataRow[0] = DisplayName;
            shape.DataRow[1] = FormatColor(LineColor);
            shape.DataRow.EndEdit();
            return new List<IFeature> { shape };
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true,
            bool useCultureInvariantNumbers = false)
        {
            // Reused for each point as the ref outputs of the UTM conversion.
            double lat = 0, lon = 0;
            // The CSV uses 1-degree steps and, unlike the other exports, does not repeat the first
            // point at the end. The pi and includeHeaders arguments are not used.
            var culture = useCultureInvariantNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
            // Because this is an iterator, an unsupported mode only throws when the first point is
            // enumerated, not when the method is called.
            foreach (var point in Shapes.ShapeCircle.GetCirclePoints(360.0 / 360, Center, Radius))
            {
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    // The conversion takes northing (Y) before easting (X), and each row is
                    // written longitude first.
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, UtmZone, UtmNs, ref lat, ref lon);
                    yield return lon.ToString(culture) + delimiter.ToString() + lat.ToString(culture);
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    yield return point.X.ToString(culture) + delimiter.ToString() + point.Y.ToString(culture);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }
            }
        }

        public Drawing GetDrawing()
        {
            // The ellipse fills the bounding square from GetExtent, in the same coordinates as
            // Center.
            var c = new System.Windows.Media.EllipseGeometry(GetExtent());
            var gd = new GeometryDrawing();
            gd.Geometry = c;
            var pixelWidth = LineThickness;
            if (Editor is OverlayEditor oe)
            {
                // The thickness is multiplied by OverlayEditor.GetPixelWidth when such an editor
                // is attached; otherwise the raw LineThickness is used.
                pixelWidth *= oe.GetPixelWidth();
            }
            gd.Pen = new Pen(LineBrush, pixelWidth);
            // Freezing makes the drawing immutable, which lets WPF use it across threads and skip
            // change tracking.
            gd.Freeze();
            return gd;
        }
        public Rect GetExtent()
        {
            // The bounding square of the circle, e.g. center (100,200) and radius 10 give
            // Rect(90,190,20,20).
            return new Rect(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);
        }
        public override string TypeAndName
        {
            // Falls back to a generic label when DisplayName is null or empty.
            get { return string.IsNullOrEmpty(DisplayName) ? "Circle guide" : $"Circle guide \"{DisplayName}\""; }
        }

        /// <summary>
        /// Lets callers sample the outline at any step, using the same sampler as the exports.
        /// </summary>
        public IEnumerable<Point> GetCirclePoints(double dAngle)
        {
            return Shapes.ShapeCircle.GetCirclePoints(dAngle, _center, _radius);
        }
    }
    /// <summary>
    /// Holds the elevation, position and rotation of a contour label, and its text form is the
    /// elevation.
    /// </summary>
    public class ContourLabel
    {
        public double Elevation { get; set; }
        public Point LabelPoint { get; set; }
        public double LabelAngle { get; set; }
        public override string ToString()
        {
            return Elevation.ToString();
        }
    }
}
