/*
 * Holds flow paths as lists of map points, together with the line style and UTM zone used to draw
 * and export them. The thumbnail renderer projects each path into bitmap pixels, simplifies it and
 * draws it on a reused canvas. The vector drawing builds a single frozen stream geometry. The KML,
 * linework, shapefile and CSV exporters each walk FlowPaths, skip paths shorter than two points
 * and convert to latitude/longitude when the mode or format asks for it. Vertex editing through
 * IGeometryLayer is refused.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.Extensions;
using ControlLayerManagement.Models;
using ControlOverlays;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using ImportExportLib;
using MapLib;
using NGettext;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Coordinate = DotSpatial.Topology.Coordinate;
using Point = System.Windows.Point;
using Polyline = System.Windows.Shapes.Polyline;
using Style = SharpKml.Dom.Style;
using Vector = SharpKml.Base.Vector;

namespace ControlFlowPath
{
    /// <summary>
    /// Represents an overlay/layer holding flow paths traced over elevation surfaces.
    /// </summary>
    [DataContract]
    public class FlowPathOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IExportToKml, IExportToLineworkWithUtmInfo, IExportToShapefile, IExportToCsv, IDrawing, ICacheable, IHasElevationLayers
    {
        #region Fields

        private int _preprocessingSmoothingSteps = 5;
        public const string MAPPER_ID_PREFIX = "FlowPathOverlay";
        /// <summary>
        /// Shared by every thumbnail render; its pixel size, origin and geo size are all set before
        /// the parallel loop reads it, so worker threads only read it.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        /// <summary>
        /// Created on first use and reused, so each render must clear the old polylines first.
        /// </summary>
        private Canvas _thumbviewCanvas;

        #endregion // Fields

        #region Constructors

        public FlowPathOverlay()
        {
            DisplayName = "Flow Paths";
            // Runs after DisplayName is set; the parameterized constructor chains here, so its
            // arguments are assigned after this restore.
            CacheUtil.RestoreFromCache(this);
        }

        public FlowPathOverlay(LayerVariablesCollection elevationLayers, Point basePoint, double seedPointGridSize)
            : this()
        {
            // Writes the backing fields directly, bypassing the property setters during
            // construction.
            _basePoint = basePoint;
            _elevationLayers = elevationLayers;
            _seedPointGridSize = seedPointGridSize;
        }

        #endregion // Constructors

        #region Properties

        private LayerVariablesCollection _elevationLayers;
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set { setValue(ref _elevationLayers, value); }
        }

        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set { setValue(ref _preprocessingSmoothingSteps, value); }
        }

        private double _seedPointGridSize;
        [CacheAttribute(50)]
        [DataMember]
        public double SeedPointGridSize
        {
            get { return _seedPointGridSize; }
            set { setValue(ref _seedPointGridSize, value); }
        }

        private Point _basePoint;
        [DataMember]
        public Point BasePoint
        {
            get { return _basePoint; }
            set
            {
                // Unlike the setValue-based setters, this raises the notification on every
                // assignment, even when the value is equal.
                _basePoint = value;
                OnPropertyChanged("BasePoint");
            }
        }

        private List<List<Point>> _flowPaths;
        [DataMember]
        public List<List<Point>> FlowPaths
        {
            get { return _flowPaths; }
            set { setValue(ref _flowPaths, value); }
        }

        private string _lineColorCache;
        [CacheAttribute("#000")]
        public string LineColorCache
        {
            get { return _lineColorCache; }
            set
            {
                // LineColorCache and LineColor update each other only when setValue returns true,
                // which ends the two-way update. For example, "#000" parses to opaque black, whose
                // ToString is "#FF000000". Writing that string back parses to the same color, so
                // LineColor's setValue stops there. An unparsable string throws from
                // ColorConverter.
                if (setValue(ref _lineColorCache, value))
                    LineColor = (Color)ColorConverter.ConvertFromString(value);
            }
        }

        private Color _lineColor;
        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                if (setValue(ref _lineColor, value))
                {
                    // Drops the cached brush so that LineBrush rebuilds it lazily in the new
                    // color.
                    _lineBrush = null;
                    LineColorCache = value.ToString();
                }
            }
        }

        private Brush _lineBrush;
        [XmlIgnore]
        public Brush LineBrush
        {
            // The brush is built on first read and shared by every thumbnail polyline and by the
            // drawing pen.
            get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); }
        }

        private double _lineThickness = 1;
        [DataMember]
        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                _lineThickness = value;
                OnPropertyChanged("LineThickness");
            }
        }

        private RasterStoreFast _surfaceRasterStore;
        [XmlIgnore]
        public RasterStoreFast SurfaceRasterStore
        {
            get { return _surfaceRasterStore; }
            set { setValue(ref _surfaceRasterStore, value); }
        }

        private RasterStoreFast _smoothedRasterStore;
        [XmlIgnore]
        public RasterStoreFast SmoothedRasterStore
        {
            get { return _smoothedRasterStore; }
            set { setValue(ref _smoothedRasterStore, value); }
        }

        private int _utmZone;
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

        private string _utmZoneNs = "S";
        [DataMember]
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        private string _mapperId;
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built once from the prefix and Id and then kept, so a later Id change does not
                // alter it unless the setter is used.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        private Rect _pathsExtent_;
        [XmlIgnore]
        internal Rect _pathsExtent
        {
            get
            {
                // An X of zero counts as "not yet computed", so an extent whose left edge is
                // exactly 0, or the empty Rect returned for null FlowPaths, is recomputed on every
                // read.
                if (_pathsExtent_.X == 0)
                    _pathsExtent_ = getExtent(FlowPaths);
                return _pathsExtent_;
            }
        }

        private bool _canApply = true;
        [XmlIgnore]
        public bool CanApply
        {
            get { return _canApply; }
            set { setValue(ref _canApply, value); }
        }

        #endregion // Properties

        #region Overrides

        /// <summary>
        /// Returns the cached bitmap when one exists. Otherwise it fits the paths' extent to the
        /// bitmap, converts each path to pixels and simplifies it. It draws the survivors at half
        /// the line thickness and caches the non-null result.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var bmp = GetCachedThumbview(width, height);
            if (bmp != null) return bmp;

            // Checked after the cache lookup; a zero dimension yields no bitmap and caches
            // nothing.
            if (width == 0 || height == 0)
                return null;

            if (_thumbviewCanvas == null)
            {
                _thumbviewCanvas = new Canvas
                {
                    SnapsToDevicePixels = true
                };
            }

            _thumbviewCanvas.Children.Clear();

            var dimensionSafetyFactor = 1.1;
            // For example, 200×100 pixels gives 2.0. It is passed with the 1.1 factor to
            // GetAdjustedExtent, which supplies the geo origin and size the transform uses.
            var aspectRatio = (double)width / (double)height;

            _geoToPixelTransform.PixelSize = new Size(width, height);
            if (FlowPaths != null)
            {
                var ext = _pathsExtent;
                var extentMin = new Point(ext.X, ext.Y);
                var extentMax = new Point(ext.X + ext.Width, ext.Y + ext.Height);

                Size extentSize;
                _geoToPixelTransform.GeoOrigin = extentMin.GetAdjustedExtent(extentMax, aspectRatio, dimensionSafetyFactor, out extentSize);
                _geoToPixelTransform.GeoSize = extentSize;
                
                var lines = new List<List<Point>>();
                // Paths are projected concurrently, so the order of the resulting lines, and hence
                // the drawing order, varies between runs.
                Parallel.ForEach(FlowPaths, (path) =>
                {
                    var linePoints = new List<Point>();
                    foreach (var p in path)                    
                        linePoints.Add(_geoToPixelTransform.GetPixelCoordinate(p));

                    // Simplification works in pixel units, so the tolerance of 1 drops detail
                    // smaller than one pixel at this thumbnail size.
                    var simple = LineSimplifier.DouglasPeuckerReduction(linePoints, 1);
                    // Skips paths that collapse below two points, or to two points under one pixel
                    // apart. For example, (10,10)–(10.5,10.5) has a squared length of 0.5 and is
                    // dropped.
                    if (simple.Count < 2 || (simple.Count == 2 && (simple[0] - simple[1]).LengthSquared < 1))
                        return;

                    // List<T> is not thread-safe, so the parallel workers serialize their adds.
                    lock (lines)
                    {
                        lines.Add(simple);
                    }
                });

                foreach (var line in lines)
                {
                    _thumbviewCanvas.Children.Add(new Polyline()
                    {
                        Points = new PointCollection(line),
                        Stroke = LineBrush,
                        StrokeThickness = LineThickness * .5
                    });
                }
            }

            bmp = _thumbviewCanvas.RenderToBitmap(new Size(width, height));
            if (bmp != null) SetCacheThumbview(bmp);

            return bmp;
        }

        #endregion // Overrides

        #region Functions
        
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // ElevationLayers must be non-null and hold only ElevationLayerVariables; otherwise
            // Enumerable.Cast throws.
            return ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        public ElevationLayerVariables FindSurface(Point location)
        {
            if (ElevationLayers == null) return null;
            // Returns the first active real surface, in collection order, that reports an
            // elevation at the location. The foreach casts each item, so a layer of another type
            // throws.
            foreach (ElevationLayerVariables layer in ElevationLayers)
            {
                if (layer.IsActiveRealSurface && layer.GetElevation(location, true) != null)
                    return layer;
            }
            return null;
        }

        /// <summary>
        /// Returns the bounding box of all points. For example, (2,5) and (7,1) give X=2, Y=1,
        /// Width=5, Height=4. Null input gives Rect(0,0,0,0). Lists with no points leave the
        /// minimum at double.MaxValue, so X becomes MaxValue with a width clamped to 0.
        /// </summary>
        private static Rect getExtent(IEnumerable<List<Point>> lines)
        {
            var result = new Rect(0, 0, 0, 0);
            if (lines == null) return result;

            var inf = double.MaxValue;
            var xMin = inf;
            var xMax = -inf;
            var yMin = inf;
            var yMax = -inf;
            foreach (var area in lines)
            {
                for (int i = 0; i < area.Count; i++)
                {
                    var x = area[i].X;
                    var y = area[i].Y;
                    if (x < xMin) xMin = x;
                    if (x > xMax) xMax = x;
                    if (y < yMin) yMin = y;
                    if (y > yMax) yMax = y;
                }
            }
            result.X = xMin;
            result.Width = Math.Max(0, xMax - xMin);
            result.Y = yMin;
            result.Height = Math.Max(0, yMax - yMin);
            return result;
        }

        #endregion // Functions

        #region ExportAs

        /// <summary>
        /// Builds one line style whose id ends with startStyleId, so callers can keep ids unique
        /// across layers. Every placemark refers to that style.
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            var lineStyle = new Style { Id = "lineStyle" + startStyleId.ToString() };
            var style = new LineStyle
            {
                Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                Width = LineThickness
            };
            lineStyle.Line = style;
            var areaStyle = lineStyle;
            styles = new List<Style> { lineStyle };

            var folder = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Flow Paths" : DisplayName };

            if (FlowPaths == null) return folder;

            foreach (var path in FlowPaths)
            {
                if (path.Count < 2)
                    continue;
                var pointArray = path.ToArray();

                double lat = 0, lng = 0;
                var polygon = new SharpKml.Dom.LineString();
                polygon.Coordinates = new CoordinateCollection();
                // Clamping to the ground lets KML viewers drape the 2D paths on the terrain, since
                // no altitude is written.
                polygon.AltitudeMode = AltitudeMode.ClampToGround;

                foreach (var p in pointArray)
                {
                    // The zone string joins number and hemisphere; for example, UtmZone 33 with
                    // UtmNs "S" gives "33S".
                    CoordsConvert.IUTM2LatLon(p.Y, p.X, $"{UtmZone}{UtmNs}", ref lat, ref lng);
                    var c = new Vector(lat, lng);
                    polygon.Coordinates.Add(c);
                }
                var areaPlacemark = new Placemark { StyleUrl = new Uri("#" + areaStyle.Id, UriKind.Relative), Geometry = polygon };

                folder.AddFeature(areaPlacemark);
            }

            return folder;
        }

        /// <summary>
        /// This is a deferred iterator, so FlowPaths is read when the caller enumerates it, not
        /// when the method is called. Only X and Y are filled into each point.
        /// </summary>
        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            if (FlowPaths == null) yield break;
            foreach (var path in FlowPaths)
            {
                if (path.Count < 2)
                    continue;
                yield return new LineworkPath
                {
                    Path = path.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList(),
                    Label = string.IsNullOrEmpty(DisplayName) ? "Flow Paths" : DisplayName,
                    LineColor = LineColor
                };
            }
        }

        #endregion // ExportAs

        #region Shapefiles

        /// <summary>
        /// Returns shapes for this layer, adding to the featureSet if defined.
        /// </summary>
        /// <param name="csvExportMode">Export utm if Map mode or lat/long if georeferenced mode</param>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // A new set gets a Layer column and a Color column, which are written by index below,
            // so a supplied featureSet must have them in those first two positions. The mode check
            // and projection apply only when the set is created here.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Line);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
                if (csvExportMode == CsvExportMode.GeoreferencedCsv)
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                else if (csvExportMode == CsvExportMode.Utm)
                    featureSet.Projection = LayerVariables.GetUTMProjectionInfo(UtmZone, UtmNs);
                else
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                featureSet.CoordinateType = CoordinateType.Regular;
            }
            var dbl = new CoordsConvert();
            var utmZoneUtmNs = $"{UtmZone}{UtmNs}";
            var shps = new List<IFeature>();
            if (FlowPaths == null) return shps;
            foreach (var path in FlowPaths)
            {
                if (path.Count >= 2)
                {
                    // Georeferenced mode converts the vertices to latitude/longitude with the
                    // layer's zone. Any other mode keeps the UTM coordinates.
                    var lineString = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.GeoreferencedCsv 
                        ? GetShapeCoordinatesLatLon(utmZoneUtmNs, path) 
                        : GetShapeCoordinates(path));
                    var pointFeature = featureSet.AddFeature(lineString);
                    pointFeature.DataRow.BeginEdit();
                    pointFeature.DataRow[0] = DisplayName;
                    pointFeature.DataRow[1] = LayerVariables.FormatColor(LineColor);
                    pointFeature.DataRow.EndEdit();
                    shps.Add(pointFeature);
                }
            }
            return shps;
        }

        #endregion // Shapefiles

        #region CSV

        /// <summary>
        /// Emits an empty line before each path of two or more points, then one "X,Y" line per
        /// point. Being an iterator, an unsupported mode throws only when the first point is
        /// enumerated.
        /// </summary>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            if (FlowPaths == null) yield break;
            var dbl = new CoordsConvert();
            var utmZoneUtmNs = $"{UtmZone}{UtmNs}";
            double lat = 0, lng = 0;
            foreach (var path in FlowPaths)
            {
                if (path.Count < 2) 
                    continue;
                yield return string.Empty;
                foreach(var point in path)
                {
                    // Point is a struct, so this copy can be changed without touching the stored
                    // path.
                    var p = point; //make editable(ish) in foreach
                    if (csvExportMode == CsvExportMode.GeoreferencedCsv)
                    {
                        CommonLib.HelperCode.CoordsConvert.IUTM2LatLon(p.Y, p.X, utmZoneUtmNs, ref lat, ref lng);
                        // Georeferenced output writes longitude first and latitude second, keeping
                        // the X,Y column order.
                        p.X = lng;
                        p.Y = lat;
                    }
                    else if (csvExportMode != CsvExportMode.Utm)
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                    }
                    // Without the invariant flag, numbers use the current culture's format.
                    yield return useCultureInvariantNumbers
                        ? $"{p.X.ToString(CultureInfo.InvariantCulture)}{delimiter}{p.Y.ToString(CultureInfo.InvariantCulture)}"
                        : $"{p.X}{delimiter}{p.Y}";
                }
            }
        }

        #endregion // CSV

        #region IDraw

        public System.Windows.Media.Drawing GetDrawing()
        {
            if (FlowPaths == null || !FlowPaths.Any())
                return null;

            // All paths go into a single geometry, one open, unfilled figure each, so one pen
            // draws them all.
            var streamGeometry = new StreamGeometry();
            using (var ctx = streamGeometry.Open())
            {
                foreach (var path in FlowPaths)
                {
                    if (path.Count < 2)
                        continue;

                    ctx.BeginFigure(path[0], false, false);
                    // The first point starts the figure and the remaining points become the
                    // polyline segments.
                    var remaining = new List<Point>(path);
                    remaining.RemoveAt(0);
                    ctx.PolyLineTo(remaining, true, true);
                }
            }
            // Freezing makes the geometry and drawing read-only, so they can be shared with the
            // rendering thread.
            streamGeometry.Freeze();

            var dr = new GeometryDrawing { Geometry = streamGeometry };              

            // The thickness is scaled by the editor's pixel width, or by 1 without an
            // OverlayEditor. For example, thickness 2 at pixel width 0.5 gives a pen of 1.
            double pixelWidth = Editor is OverlayEditor ovEditor ? ovEditor.GetPixelWidth() : 1;
            double pixelSize = LineThickness * pixelWidth;
            dr.Pen = new Pen(LineBrush, pixelSize) { LineJoin = PenLineJoin.Bevel };
            dr.Freeze();
            return dr;
        }

        #endregion

        #region IGeometryLayer
        bool IGeometryLayer.InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            // Flow paths are not editable: the vertex edits report failure, the geometry state is
            // empty, and applying state or reading a vertex throws.
            return false;
        }

        bool IGeometryLayer.AddVertex(Point coordinatesUtm, int feature)
        {
            return false;
        }

        bool IGeometryLayer.MoveVertex(int vertex, int feature, Point coordinatesUtm)
        {
            return false;
        }

        bool IGeometryLayer.DeleteVertex(int index)
        {
            return false;
        }

        GeometryState IGeometryLayer.GetGeometryState()
        {
            return new GeometryState();
        }

        void IGeometryLayer.ApplyGeometryState(GeometryState state)
        {
            throw new NotSupportedException();
        }

        GeometryValidityErrors IGeometryLayer.IsGeometryValidAndTryFix()
        {
            return GeometryValidityErrors.None;
        }

        Point IGeometryLayer.GetVertex(int vertex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Counts every point across all paths; for example, paths of 3 and 4 points give 7. Null
        /// FlowPaths gives 0.
        /// </summary>
        public int VertexCount => FlowPaths?.DefaultIfEmpty(new List<Point>()).Sum(p => p.Count) ?? 0;
        #endregion // IGeometryLayer
    }
}
