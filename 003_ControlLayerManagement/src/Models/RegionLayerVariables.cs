/*
 * Stores a region layer as one shared list of vertices plus polygons that refer to those vertices
 * by index. A layer can be built from a boundary layer's outlines or from the hull of an elevation
 * grid. It is then edited through base-class operations and exported as KML, shapefile features,
 * linework or CSV. Merge and both AddRegion overloads take a snapshot with GetGeometryState,
 * change the geometry, then run IsGeometryValidAndTryFix and restore the snapshot with
 * ApplyGeometryState if it reports an error. Replacing Vertices or Polygons redraws the thumbnail
 * from those two collections. GetBoundaries follows edges that are not shared between polygons to
 * trace the outer outlines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using GeoImageLib.Vec2Image;
using GeoImageLib.Vec2Image.DataSources;
using GongSolutions.Wpf.DragDrop.Utilities;
using CommonLib.HelperCode;
using CommonLib.Models;
using ImportExportHelper.Helpers;
using ImportExportLib;
using MapLib;
using SharpKml.Dom;
using SharpKml.Base;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Polygon = DotSpatial.Topology.Polygon;
using Vector = SharpKml.Base.Vector;
using Style = SharpKml.Dom.Style;
using LinearRing = SharpKml.Dom.LinearRing;
using Geometry = SharpKml.Dom.Geometry;
using ShapeType = GeoImageLib.Vec2Image.ShapeType;
using NGettext;
using DotSpatial.Projections.GeographicCategories;
using DotSpatial.Projections.ProjectedCategories;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows;
using System.Collections.ObjectModel;
using VectorStructures.Boundaries;
using System.Data;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// XML and data-contract serialization both use the name RegionLayers. Members marked
    /// XmlIgnore, MapperId and Area, are left out of XML: MapperId is rebuilt from Id on first read
    /// and Area is computed.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "RegionLayers")]
    [System.Runtime.Serialization.DataContract(Name = "RegionLayers")]
    public class RegionLayerVariables : GeometryLayerVariables, IExportToKml, IExportToLineworkWithUtmInfo, IExportToShapefile, IExportToCsv
    {
        /// <summary>
        /// A single shared sentinel flagged IsNull and shown as &lt;None&gt;. It starts with empty
        /// vertex and polygon collections.
        /// </summary>
        public static readonly RegionLayerVariables NullValue = new RegionLayerVariables { IsNull = true, DisplayName = "<None>" };
        /// <summary>
        /// Stays null until MapperId is first read or explicitly set.
        /// </summary>
        private string _mapperId;

        /// <summary>
        /// A fixed multi-line help text built again on every read, using the platform's newline
        /// between steps.
        /// </summary>
        public static string RegionValidSolutionMessage =>
            "To solve this problem" + Environment.NewLine +
                "1. Export the regions to KML and import as separated layers." + Environment.NewLine +
                "2. Disable and enable the imported regions to find the problem." + Environment.NewLine +
                "3. Delete the problematic regions." + Environment.NewLine +
                "4. Select the regions and merge." + Environment.NewLine +
                "[Regions - Layer - Merge selected]";

        public RegionLayerVariables() { }
        /// <summary>
        /// Copies the UTM zone, hemisphere and name, then turns each non-empty boundary into one
        /// polygon over newly appended vertices. Example: boundaries of 4 and 3 points give
        /// vertices 0–6 and polygons [0,1,2,3] and [4,5,6].
        /// </summary>
        public RegionLayerVariables(BoundaryLayerVariables boundary) : this()
        {
            if (boundary == null)
                throw new ArgumentNullException(nameof(boundary));

            UtmZone = boundary.MultiBoundary.UtmZone;
            UtmNs = boundary.MultiBoundary.UtmNs;
            DisplayName = boundary.DisplayName;
            foreach (var b in boundary.MultiBoundary.Boundaries)
            {
                // Skipping null or empty boundaries keeps polygons with no indices out of the
                // layer.
                if (b.Boundary == null || b.Boundary.Count == 0)
                    continue;
                // The vertex count is read before appending, so the polygon indices are offset
                // past any vertices already present. This assumes AddVertices appends the points
                // in order at the end.
                int startVertex = Vertices.Count;
                AddVertices(b.Boundary);
                RegionPolygon p = new RegionPolygon();
                for (int x = 0; x < b.Boundary.Count; x++)
                    p.Add(startVertex + x);
                Polygons.Add(p);
            }
        }

        /// <summary>
        /// Builds a single polygon from the hull that RasterMorphs.GetGridHull computes over the
        /// grid, passing concavity through unchanged (5 by default).
        /// </summary>
        public RegionLayerVariables(ElevationLayerVariables elevations, double concavity = 5)
            : this()
        {
            if (elevations == null)
                throw new ArgumentNullException(nameof(elevations));

            UtmZone = elevations.GridLayer.UtmZone;
            UtmNs = elevations.GridLayer.UtmNS;
            DisplayName = elevations.DisplayName;

            var pts = MapLib.RasterMorphs.GetGridHull(elevations.GridLayer.ToRasterStore(),
                                                      concavity);

            RegionPolygon p = new RegionPolygon();
            // With no hull, the layer keeps its zone and name but has no polygons.
            if (pts != null)
            {
                // Using c as the index is correct only because a freshly built layer starts with
                // no vertices, so the hull point at position c lands at vertex c.
                for (int c = 0; c < pts.Count; c++)
                {
                    Vertices.Add(pts[c]);
                    p.Add(c);
                }

                Polygons.Add(p);
            }
        }


        [XmlIgnore]
        public override string MapperId
        {
            // Lazily built as MAPPER_ID_PREFIX followed by Id and then kept. A later change to Id
            // does not change an id that has already been built or set.
            get
            {
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();

                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }


        private ObservableCollection<Point> _vertices = new ObservableCollection<Point>();
        public override ObservableCollection<Point> Vertices
        {
            get { return _vertices; }
            // Runs only when the whole collection is replaced. Adding or removing single points in
            // place clears no thumbnail cache and draws nothing.
            set
            {
                _vertices = value;
                ClearThumbviewCache();
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width),
                    Convert.ToInt32(ThumbviewDimensions.Height));

                OnPropertyChanged(nameof(Vertices));
            }
        }

        private ObservableCollection<RegionPolygon> _polygons = new ObservableCollection<RegionPolygon>();
        public override ObservableCollection<RegionPolygon> Polygons
        {
            get { return _polygons; }
            // Dummy points are stripped from every incoming polygon before the thumbnail is drawn,
            // so the new set is drawn without them.
            set
            {
                _polygons = value;
                foreach (var p in _polygons)
                    RemoveDummyPoints(p);

                ClearThumbviewCache();
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width),
                    Convert.ToInt32(ThumbviewDimensions.Height));

                OnPropertyChanged(nameof(Polygons));
            }
        }

        [XmlIgnore]
        public override double Area
        {
            // Adds up the PolygonArea of each polygon in turn. Overlapping polygons are counted
            // once each, and nothing is subtracted for holes.
            get
            {
                double area = 0;
                foreach (var polygon in Polygons)
                {
                    Point[] points = polygon.GetPoints(Vertices);
                    area += PolygonUtils.PolygonArea(points);
                }
                return area;
            }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return createThumbview(_vertices, _polygons, width, height);
        }

        private BitmapSource createThumbview(ObservableCollection<Point> vertices, ObservableCollection<RegionPolygon> polygons, int width, int height)
        {
            // A cached bitmap for this size is returned before any other check, so nothing is
            // redrawn until ClearThumbviewCache runs.
            var cachedThumbview = GetCachedThumbview(width, height);
            if (cachedThumbview != null)
                return cachedThumbview;

            // A zero size or a missing collection returns null, and nothing is cached for it.
            if (width == 0 || height == 0) return null;
            if (vertices == null || polygons == null) return null;
            BitmapSource output = null;

            // Create the raw vector data
            using (RawData rd = new RawData(ShapeType.Polygon))
            {
                int c;

                double[] vertArray = new double[vertices.Count * 2];
                c = 0;
                foreach (var v in vertices)
                {
                    vertArray[c++] = v.X;
                    vertArray[c++] = v.Y;
                }

                // The scheme's line color is converted channel by channel from a WPF color to a
                // System.Drawing color and drawn 1 wide.
                var color = ColorSchemeSettings.Instance.RegionLineColor;
                var symInfo = new SymbolInfo(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B), 1);
                foreach (var polygon in Polygons)
                {
                    // Room for every point plus a closing copy of the first one, two doubles each.
                    // Example: 3 indices give 8 doubles.
                    double[] p = new double[(polygon.Count + 1) * 2];
                    c = 0;
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        int index = polygon[i];
                        // Stops at the first out-of-range index, such as a -1 dummy, so only the
                        // points before it are drawn.
                        if (index < 0 || index >= Vertices.Count)
                            break; // we don't have to keep going after we get to a dummy point (-1)
                        var pt = Vertices[index];
                        p[c++] = pt.X;
                        p[c++] = pt.Y;
                    }

                    // At least two points (4 doubles) are needed. The first point is repeated to
                    // close the ring, which is then drawn as an outline, not a filled shape.
                    if (c >= 4)
                    {
                        p[c++] = p[0];
                        p[c++] = p[1];
                        rd.AddFeature(p, ShapeType.Line, symInfo);
                    }
                }

                var cvt = new Converter();
                cvt.SetMargin(5); // I am allowing 5px margin each side so that the region does not hug the border.
                // The converter renders the features into a System.Drawing bitmap inside a 5-pixel
                // margin, then the bitmap is turned into a WPF BitmapSource.
                System.Drawing.Bitmap bmap = cvt.Convert(rd, width, height);

                if (bmap != null)
                    output = Utility.CreateBitmapSource(bmap);
            }

            // Only a successful render is cached, so a failed one is tried again on the next
            // request.
            if (output != null)
                SetCacheThumbview(output);

            return output;
        }

        public List<List<Point>> GetBoundaries()
        {
            var list = new List<List<Point>>();
            HashSet<RegionPolygon> used = new HashSet<RegionPolygon>();
            if (Polygons == null || !Polygons.Any())
                return list;
            foreach (var p in Polygons)
            {
                // Dummy points are removed in place before indexing, so this method changes
                // Polygons as it reads them.
                RemoveDummyPoints(p);
                if (used.Contains(p))
                    continue;
                for (int c = 0; c < p.Count; c++)
                {
                    var startVertexIndex = c;
                    // The last index pairs with the first, so the closing edge of each polygon is
                    // checked as well.
                    var endVertexIndex = c < p.Count - 1 ? c + 1 : 0; //check whether the segment is shared
                    
                    var start = p[startVertexIndex];
                    var end = p[endVertexIndex];
                    if (!GetPolygonsSharingEdge(start, end, out var p1, out var p2))
                    {
                        used.Add(p);
                        var line = new List<Point> { Vertices[start] };
                        // Each step moves to the end vertex of the edge just found. The loop stops
                        // when an edge leads back to the start vertex. If no next edge is found,
                        // the outline is left open.
                        while (findOuterEdgeStartingWith(end, out var nextStart, out var nextEnd, out var foundPolygon, line))
                        {
                            used.Add(foundPolygon);
                            line.Add(Vertices[nextStart]);
                            if (nextEnd == start)
                                break;
                            end = nextEnd;
                        }
                        list.Add(line);
                        // Only one outline is started from each polygon that has not been used
                        // yet, taken from its first unshared edge.
                        break;
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Finds, in polygon order, the first unshared edge starting at the given vertex whose two
        /// points do not already appear one after the other in the outline built so far. On failure
        /// it sets -1, -1 and null and returns false.
        /// </summary>
        private bool findOuterEdgeStartingWith(int vertex, out int startVertex, out int endVertex, out RegionPolygon foundPolygon, List<Point> pointList)
        {
            foreach (var p in Polygons)
            {
                RemoveDummyPoints(p);
                for (int c = 0; c < p.Count; c++)
                {
                    var startVertexIndex = c;
                    var endVertexIndex = c < p.Count - 1 ? c + 1 : 0; //check whether the segment is shared
                    startVertex = p[startVertexIndex];
                    if (startVertex == vertex)
                    {

                        endVertex = p[endVertexIndex];

                        if (!GetPolygonsSharingEdge(startVertex, endVertex, out var p1, out var p2))
                        {
                            var v1 = Vertices[startVertex];
                            var v2 = Vertices[endVertex];
                            bool segmentUsed = false;
                            // Segments are compared by point coordinates, not by vertex index. Two
                            // distinct vertices at the same position therefore count as the same
                            // segment.
                            for (int i = 0; i < pointList.Count - 1; i++)
                            {
                                if (pointList[i] == v1 && pointList[i + 1] == v2)
                                {
                                    segmentUsed = true;
                                    break;
                                }
                            }
                            if (segmentUsed)
                                continue;
                            foundPolygon = p;
                            return true;
                        }
                    }
                }
            }

            startVertex = -1;
            endVertex = -1;
            foundPolygon = null;
            return false;
        }




        #region Edit Methods

        /// <summary>
        /// This method must be used to move existing vertices in the region.
        /// </summary>
        /// <param name="vertex"></param>
        /// <param name="feature"></param>
        /// <param name="coordinates"></param>
        /// <returns></returns>
        public override bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // A change named Vertex is raised only when the base move succeeds.
            if (base.MoveVertex(vertex, feature, coordinates))
            {
                OnPropertyChanged("Vertex");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns false as a region cannot have a dangling point.
        /// </summary>
        /// <param name="coordinates"></param>
        /// <param name="segment"></param>
        /// <returns></returns>
        public override bool AddVertex(Point coordinates, int segment)
        {
            // Nothing is ever added here. Regions are created with AddRegion or by editing
            // existing polygons.
            return false;
        }

        public override bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            if (base.InsertVertex(vertex1, vertex2, newPoint))
            {
                // nameof(Geometry) gives the plain text Geometry even though Geometry is aliased
                // here to the KML type. The same notification follows each successful edit below.
                OnPropertyChanged(nameof(Geometry));

                return true;
            }

            return false;
        }

        public override bool DeleteVertex(int index)
        {
            if (base.DeleteVertex(index))
            {
                OnPropertyChanged(nameof(Geometry));

                return true;
            }

            return false;
        }

        public override bool DeleteEdge(int vertex1, int vertex2)
        {
            if (base.DeleteEdge(vertex1, vertex2))
            {
                OnPropertyChanged(nameof(Geometry));

                return true;
            }

            return false;
        }

        public override bool CutPolygons(Point lineStart, Point lineEnd, bool simplify)
        {
            if (base.CutPolygons(lineStart, lineEnd, simplify))
            {
                OnPropertyChanged(nameof(Geometry));

                return true;
            }

            return false;
        }

        public bool Merge(RegionLayerVariables[] layers, bool ignoreGeometryValidity)
        {
            // Only this layer is changed. The other layers are read and left as they are.
            var state = GetGeometryState();

            for (int c = 0; c < layers.Length; c++)
            {
                var layer = layers[c];
                // Skipping the current layer keeps it from being appended to itself. A layer that
                // appears twice in the array is appended twice.
                if (layer == this)
                    continue;

                // Every index from the other layer is shifted by this layer's vertex count before
                // the append. Example: with 10 vertices here, [0,1,2] becomes [10,11,12].
                int baseIndex = Vertices.Count; // starting index for vertices in this polygon
                // Add vertices of other layer to this layer's Vertices list
                for (int v = 0; v < layer.Vertices.Count; v++)
                    Vertices.Add(layer.Vertices[v]);

                // Add each polygon from other layer to this layer
                int i;
                foreach (var p in layer.Polygons)
                {
                    var newPolygon = new RegionPolygon();
                    for (i = 0; i < p.Count; i++)
                        newPolygon.Add(p[i] + baseIndex);

                    RemoveDummyPoints(newPolygon);
                    Polygons.Add(newPolygon);
                }
            }

            // When ignoreGeometryValidity is true, the check and its fix attempt are skipped
            // entirely because of short-circuit evaluation.
            if (!ignoreGeometryValidity && IsGeometryValidAndTryFix() != GeometryValidityErrors.None)
            {
                ApplyGeometryState(state, false);
                return false;
            }

            OnPropertyChanged(nameof(Geometry));
            return true;
        }


        /// <summary>
        /// Given several coordinates, add a new region to this instance.  If the
        /// resulting geometry is not valid, the change is undone and this function will return false;
        /// </summary>
        /// <param name="coordinates"></param>
        /// <returns></returns>
        public bool AddRegion(double[] coordinates)
        {
            // Reads the array as x,y pairs. An odd trailing value is ignored, and points are
            // always added as new vertices, even where one already exists at the same spot.
            // Example: [0,0,10,0,10,10] adds three vertices and one triangle over them.
            var state = GetGeometryState();

            // Convert the coordinate array into vertices
            int len = coordinates.Length / 2;
            int startAdd = Vertices.Count;

            int addPos = 0;
            for (int i = 0; i < len; i++)
            {
                // C# evaluates arguments from left to right, so the first addPos++ reads X and the
                // second reads Y.
                Point v = new Point(coordinates[addPos++], coordinates[addPos++]);
                Vertices.Add(v);
            }

            // Create a new polygon from the vertices added above
            var newPoly = new RegionPolygon();
            for (int i = 0; i < len; i++)
                newPoly.Add(i + startAdd);

            // Add the new polygon
            Polygons.Add(newPoly);

            var err = IsGeometryValidAndTryFix();
            if (err != GeometryValidityErrors.None)
            {
                // Unlike the other overload, this one shows the user a message with the error
                // description before rolling back.
                System.Windows.MessageBox.Show("Reason : " + err.Description() + "." + Environment.NewLine
                    + Environment.NewLine + "Please try again.", "Failed to draw region.");

                ApplyGeometryState(state);
                return false;
            }

            OnPropertyChanged(nameof(Geometry));
            return true;
        }

        public bool AddRegion(IEnumerable<Point> coordinates)
        {
            // Points equal to an existing vertex reuse that vertex's index, so adjacent regions
            // share vertices instead of duplicating them.
            var state = GetGeometryState();

            // Convert the coordinate array into vertices
            int startAdd = Vertices.Count;

            int newIndex = 0;
            var poly = new RegionPolygon();
            // A ring closed by repeating its first point drops that leading copy. Example: A,B,C,A
            // becomes B,C,A. An empty sequence also skips one item, because both defaults are
            // equal, and adds an empty polygon.
            int skip = (coordinates.FirstOrDefault() == coordinates.LastOrDefault()) ? 1 : 0;
            foreach (var pt in coordinates.Skip(skip))
            {
                // is there a point here already?
                int vertexIndex = Vertices.IndexOf(pt);
                if (vertexIndex < 0)
                {
                    Vertices.Add(pt);
                    // This is the position of the point just added, because only this loop appends
                    // vertices during the call. A point repeated within the input is found by
                    // IndexOf on its second use.
                    vertexIndex = startAdd + newIndex;
                    newIndex++;
                }

                poly.Add(vertexIndex);
            }

            // Add the new polygon
            Polygons.Add(poly);

            if (IsGeometryValidAndTryFix() != GeometryValidityErrors.None)
            {
                ApplyGeometryState(state);
                return false;
            }

            OnPropertyChanged(nameof(Geometry));
            return true;
        }


        #endregion

        public override string ToString()
        { return DisplayName; }

        /// <summary>
        /// Returns the first layer, in the given order, with a polygon containing the point, and
        /// outputs that polygon. Null layers are skipped, and so are inactive ones when activeOnly
        /// is set. Where regions overlap, the earlier layer wins. With no match, both the result
        /// and the part are null.
        /// </summary>
        public static RegionLayerVariables FindEnclosingRegion(Point point, IEnumerable<RegionLayerVariables> layers, bool activeOnly, out RegionPolygon regionPart)
        {
            regionPart = null;

            if (layers == null)
                return null;

            foreach (var l in layers)
            {
                if (l == null)
                    continue;

                if (activeOnly && !l.IsActive)
                    continue;

                foreach (var p in l.Polygons)
                {
                    if (l.IsPointInside(point, p))
                    {
                        regionPart = p;
                        return l;
                    }
                }
            }

            return null;
        }

        public override bool IsPointInside(Point point)
        {
            return IsPointInside(point, null);
        }

        public bool IsPointInside(Point point, RegionPolygon regionPart)
        {
            // With a part given, only that polygon is tested. Otherwise any containing polygon
            // gives true, so a layer with no polygons never contains a point.
            if (regionPart != null)
            {
                return IsPointInPolygon(point.X, point.Y, regionPart);
            }
            else
            {
                foreach (var p in Polygons)
                {
                    if (IsPointInPolygon(point.X, point.Y, p))
                        return true;
                }
            }

            return false;
        }

        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // The style id gets startStyleId appended so that styles from several layers in one
            // document do not collide. Outlines are 2 wide with no fill.
            Style normalRegionLineStyle = new Style
            {
                Id = ("regionLineColor" + startStyleId.ToString()),
                Line = new LineStyle
                {
                    Color = new Color32(255, 0, 0, 200), // default to red
                    Width = 2
                },
                Polygon = new PolygonStyle
                {
                    Fill = false
                }
            };
            styles = new List<Style> { normalRegionLineStyle };

            Folder folder = new Folder
            {
                Name = string.IsNullOrEmpty(DisplayName) ? "Region" : DisplayName,
            };

            // The zone text is the zone number followed by UtmNs, the form the converter is given
            // here.
            string zone = string.Format("{0}{1}", UtmZone, UtmNs);
            double lat = 0;
            double lon = 0;
            int index = 1;
            foreach (var polygon in Polygons)
            {
                // Placemarks are numbered from 1 in polygon order, after the folder's name, such
                // as Region (1).
                var placemark = new Placemark
                {
                    StyleUrl = new Uri("#" + normalRegionLineStyle.Id, UriKind.Relative),
                    Name = string.Format("{0} ({1})", folder.Name, index++)
                };

                var points = polygon.GetPoints(Vertices);

                var ring = new LinearRing { Coordinates = new CoordinateCollection() };
                Vector firstVect = null;
                foreach (var pt in points)
                {
                    // Y is passed as northing and X as easting. The output vector is built as
                    // latitude and then longitude.
                    CoordsConvert.IUTM2LatLon(pt.Y, pt.X, zone, ref lat, ref lon);

                    Vector v = new Vector(lat, lon);
                    ring.Coordinates.Add(v);

                    if (firstVect == null)
                        firstVect = v;
                }

                // Closure is tested on vertex indices, not coordinates. The first point is
                // appended unless the polygon already ends on its first index.
                if (polygon[0] != polygon[polygon.Count - 1])
                {
                    ring.Coordinates.Add(firstVect);
                }

                var newPolyGeom = new SharpKml.Dom.Polygon
                {
                    OuterBoundary = new OuterBoundary { LinearRing = ring }
                };

                placemark.Geometry = newPolyGeom;
                folder.AddFeature(placemark);
            }

            return folder;
        }

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {

            // A set created here gets a single Layer column and the projection for the mode. It is
            // handed back through ref so that later layers can be added to the same set.
            if (featureSet == null)   // if this is null, we need to make it a set with our projection
            {
                featureSet = new FeatureSet(FeatureType.Polygon);
                featureSet.DataTable.Columns.Add(new DataColumn(columnName: "Layer", typeof(string)));
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.UTM)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }

                featureSet.CoordinateType = CoordinateType.Regular;
            }

            List<Coordinate> coordList;
            List<Polygon> polyList = new List<Polygon>();
            string zone = string.Format("{0}{1}", UtmZone, UtmNs);
            double lat = 0;
            double lon = 0;

            foreach (var polygon in Polygons)
            {
                // Add the list of points to the shape
                coordList = new List<Coordinate>();
                var points = polygon.GetPoints(Vertices);
                foreach (var pt in points)
                {
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(pt.Y, pt.X, zone, ref lat, ref lon);
                        coordList.Add(new Coordinate(lon, lat));    // coordinate system uses X = lon, Y = lat
                    }
                    else if (csvExportMode == CsvExportMode.UTM)
                    {
                        coordList.Add(new Coordinate(pt.X, pt.Y));
                    }
                    else
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }
                }

                // The ring is always closed by repeating the first coordinate, whatever the
                // polygon's own points contain.
                coordList.Add(coordList[0]); // Need to re-add the first point so that the polygon is a closed polygon

                Polygon poly = new Polygon(coordList);
                polyList.Add(poly);
            }

            IFeature feature;
            // All polygons of the layer go into one feature: a plain polygon when there is one,
            // otherwise a multipolygon.
            if (polyList.Count == 1)
            {
                feature = featureSet.AddFeature(polyList[0]);
            }
            else
            {
                MultiPolygon multiPoly = new MultiPolygon(polyList.ToArray());
                feature = featureSet.AddFeature(multiPoly);
            }

            feature.DataRow.BeginEdit();
            // The first column is written, which is the Layer column only when the set was created
            // above. A set passed in needs its name column first.
            feature.DataRow[0] = DisplayName;
            feature.DataRow.EndEdit();


            return new List<IFeature>() { feature };
        }

        /// <summary>
        /// A lazy iterator, so nothing is read until the result is enumerated. Empty polygons are
        /// skipped, and each path is closed by coordinate equality.
        /// </summary>
        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            foreach (var polygon in Polygons)
            {
                var points = GetRegionPolygonPoints(polygon);
                if (points == null || !points.Any()) // empty polygon, need to continue
                    continue;

                if (!points[0].Equals(points[points.Count - 1]))
                    points.Add(points[0]);

                yield return new LineworkPath
                {
                    Label = string.Empty,
                    LineColor = Colors.Red,
                    Width = 20,
                    Path = points.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList()
                };
            }
        }
        /// <summary>
        /// Lazily yields one x,y line per point and a blank line between polygons. An unsupported
        /// mode throws only when enumeration reaches a point, so a layer with no polygons never
        /// throws.
        /// </summary>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {

            CoordinateConversion cc = new CoordinateConversion();

            // The zone is only the numbers of the zone + letter for north/south
            string zone = string.Format("{0}{1}", UtmZone, UtmNs);
            double lat = 0;
            double lon = 0;

            for (int p = 0; p < Polygons.Count; p++)
            {
                // Regions are separated by EmptyLines.  This is handled this way because
                // AutoCAD can parse regions as individual polyline vertices are returned 
                // an empty line (since parsing stops at the empty line).

                if (p > 0)
                    yield return string.Empty;

                var polygon = Polygons[p];
                var points = polygon.GetPoints(Vertices);
                for (int i = 0; i < points.Length; i++)
                {
                    // Point is a struct, so overwriting X and Y changes only this local copy, not
                    // the layer's vertices.
                    Point pt = points[i];
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        // need to convert utm points back into lat/lon
                        CoordsConvert.IUTM2LatLon(pt.Y, pt.X, zone, ref lat, ref lon);
                        // In LatLon mode the line is written as longitude and then latitude.
                        pt.X = lon;
                        pt.Y = lat;
                    }
                    else if (csvExportMode != CsvExportMode.UTM)
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }


                    // Without the invariant culture, numbers follow the current culture, whose
                    // decimal separator may match the delimiter.
                    if (useCultureInvariantNumbers)
                        yield return String.Concat(pt.X.ToString(CultureInfo.InvariantCulture), delimiter.ToString(), pt.Y.ToString(CultureInfo.InvariantCulture));
                    else
                        yield return String.Concat(pt.X.ToString(), delimiter.ToString(), pt.Y.ToString());
                }
            }
        }

        public override string TypeAndName
        {
            // Adds the display name in quotes when there is one. Example: Region "North field";
            // with no name it is just Region.
            get
            {
                if (!string.IsNullOrEmpty(DisplayName))
                    return string.Format("Region \"{0}\"", DisplayName);
                else
                    return "Region";
            }
        }
    }
}
