/*
 * Keeps a layer of polygon boundaries, held in a MultiBoundary of outer rings with optional inner
 * rings, and presents it to the shared geometry editor as one flat vertex list plus polygons made
 * of indices into that list. Vertices and Polygons are rebuilt from the MultiBoundary together
 * with a private map from each flat index to the ring list and position it came from. Editing
 * overrides run the base edit, write the change back into the live ring through that map, then
 * rebuild. Setting MultiBoundary drops the flat lists so they regenerate on the next read, and
 * redraws the thumbnail. Other members build layers from regions, polygons or elevation grids,
 * merge, add and cut boundaries with validity checks and rollback, snapshot state for undo, and
 * export to KML, shapefile features, CSV lines and linework.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using CommonWindows;
using DotSpatial.Data;
using DotSpatial.Projections;
using GeoImageLib.Vec2Image;
using GeoImageLib.Vec2Image.DataSources;
using MapLib;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using TopoLib;
using VectorStructures.Boundaries;
using VectorStructures.Helpers;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;

namespace ControlLayerManagement.Models
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot(ElementName = "BoundaryLayers")]
    [DataContract(Name = "BoundaryLayers")]
    public class BoundaryLayerVariables : GeometryLayerVariables, ImportExportLib.IExportToKml, IExportToLineworkWithUtmInfo, IExportToShapefile, IExportToCsv
    {
        /// <summary>
        /// Prefixed to the layer Id to form the default MapperId.
        /// </summary>
        public static readonly string MAPPER_ID_PREFIX = "boundary";

        private MultiBoundary _multiBoundary;
        private string _mapperId;

        /// <summary>
        /// Maps each flat vertex index in Vertices to the live ring and position it was copied
        /// from. It is valid only until the next regeneration, because the indices are renumbered
        /// every time.
        /// </summary>
        private readonly Dictionary<int, GeometryLink> _vertexBoundaryLinks = new Dictionary<int, GeometryLink>();

        /// <summary>
        /// Cached flat views of MultiBoundary. Null means stale; the Vertices and Polygons getters
        /// rebuild both on demand.
        /// </summary>
        private ObservableCollection<Point> _vertices = new ObservableCollection<Point>();
        private ObservableCollection<RegionPolygon> _polygons = new ObservableCollection<RegionPolygon>();

        public BoundaryLayerVariables()
        { }

        /// <summary>
        /// Assigns the field rather than the property, so no thumbnail is drawn and no change is
        /// raised here. UpdateGeometry then fills Vertices and Polygons eagerly. The boundary's UTM
        /// values are left as passed in.
        /// </summary>
        public BoundaryLayerVariables(bool isActive, double opacity, MultiBoundary boundary)
        {
            IsActive = isActive;
            Opacity = opacity;
            _multiBoundary = boundary;

            UpdateGeometry();
        }

        /// <summary>
        /// Wraps the elevation grid in a concave hull. A larger concavity is passed straight to
        /// GetGridHull; when no hull comes back, MultiBoundary stays null and the layer is empty.
        /// </summary>
        public BoundaryLayerVariables(ElevationLayerVariables elevations, double concavity = 5.0)
        {
            if (elevations == null) throw new ArgumentNullException(nameof(elevations));

            // The zone is set first while _multiBoundary is still null, so only the base value
            // changes; it is then copied onto the new MultiBoundary explicitly.
            UtmZone = elevations.GridLayer.UtmZone;
            UtmNs = elevations.GridLayer.UtmNS;
            DisplayName = elevations.DisplayName;

            var boundary = RasterMorphs.GetGridHull(elevations.GridLayer.ToRasterStore("Serialized Grid"), concavity);

            if (boundary != null)
                MultiBoundary = new MultiBoundary(boundary) { UtmZone = UtmZone, UtmNs = UtmNs };
        }

        /// <summary>
        /// Keeps the boundary's zone in step with the layer. The MultiBoundary setter does not do
        /// the reverse, so a newly assigned boundary keeps its own zone until this is set again.
        /// </summary>
        public override int UtmZone
        {
            get { return base.UtmZone; }
            set
            {
                base.UtmZone = value;
                if (_multiBoundary != null) 
                    _multiBoundary.UtmZone = value;
            }
        }

        public override string UtmNs
        {
            get { return base.UtmNs; }
            set
            {
                base.UtmNs = value;
                if (_multiBoundary != null)
                    _multiBoundary.UtmNs = value;
            }
        }

        public MultiBoundary MultiBoundary
        {
            get { return _multiBoundary; }
            set
            {
                // Nulling both caches makes the next read of Vertices or Polygons rebuild them,
                // together with the vertex links, from the new boundary.
                _multiBoundary = value;
                _vertices = null;
                _polygons = null;
                // The cache is cleared first, otherwise createThumbview would return the previous
                // boundary's picture for the same size.
                ClearThumbviewCache();
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                OnPropertyChanged(nameof(MultiBoundary));
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public override string MapperId
        {
            // Built once from the prefix and Id and then cached, so a later change of Id does not
            // change it unless the value is set directly.
            get { return _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id); }
            set { _mapperId = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public override ObservableCollection<Point> Vertices
        {
            get
            {
                // Lazy rebuild after MultiBoundary was replaced. An empty or null boundary yields
                // an empty collection, not null.
                if (_vertices == null)
                    generateVerticesPolygons();
                System.Diagnostics.Debug.Assert(_vertices != null, "condition should be true");
                return _vertices;
            }
            // Assignments are ignored; the flat lists only ever come from the boundary.
            set
            {
                //not used
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public override ObservableCollection<RegionPolygon> Polygons
        {
            get
            {
                if (_polygons == null)
                    generateVerticesPolygons();
                System.Diagnostics.Debug.Assert(_polygons != null, "condition should be true");
                return _polygons;
            }
            set
            {
                //not used
            }
        }

        /// <summary>
        /// Zero when there is no boundary; otherwise the area comes from the boundary helper.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override double Area => MultiBoundary == null ? 0 : MultiBoundaryHelpers.AreaOfMultiBoundary(MultiBoundary);

        #region Thumbview

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return createThumbview(_multiBoundary, width, height);
        }

        /// <summary>
        /// The cache for this width and height is tried first. A zero size, a null boundary or one
        /// without valid boundaries gives null, and only a rendered result is cached.
        /// </summary>
        private BitmapSource createThumbview(MultiBoundary boundary, int width, int height)
        {
            var bitmapSource = GetCachedThumbview(width, height);
            if (bitmapSource != null)
                return bitmapSource;

            if (width == 0 || height == 0)
                return null;

            if ((boundary == null) || (!boundary.ContainsValidBoundaries))
                return null;

            // Each single boundary becomes one PolygonZ feature whose first part is the outer ring
            // and whose following parts are its inner rings. A boundary with no outer points still
            // adds a feature, with no parts.
            using (var dataSource = new RawData(ShapeType.PolygonZ))
            {
                foreach (var item in boundary.Boundaries)
                {
                    var raw = new List<double[]>();
                    if ((item.Boundary) != null && (item.Boundary.Count > 0))
                    {
                        raw.Add(item.Boundary.PointListToSerialArray());
                        if ((item.InnerRings != null) && (item.InnerRings.Count > 0))
                        {
                            foreach (var innerRing in item.InnerRings)
                                raw.Add(innerRing.PointListToSerialArray());
                        }
                    }
                    dataSource.AddFeature(raw, ShapeType.PolygonZ);
                }

                var source = new Converter();
                // The feature set is rasterised at the requested size; a null bitmap leaves
                // bitmapSource null, so nothing is cached.
                var bitmap = source.Convert(dataSource, width, height);

                if (bitmap != null)
                    bitmapSource = Utility.CreateBitmapSource(bitmap);
            }

            if (bitmapSource != null)
                SetCacheThumbview(bitmapSource);

            return bitmapSource;
        }

        #endregion

        /// <summary>
        /// Rebuilds the flat lists now, rather than lazily, and raises Geometry so views redraw.
        /// </summary>
        public void UpdateGeometry()
        {
            generateVerticesPolygons();
            OnPropertyChanged(nameof(Geometry));
        }

        private void generateVerticesPolygons()
        {
            generateVerticesPolygons(true);
        }

        private void generateVerticesPolygons(bool includeInnerRings)
        {
            // The links must be cleared because addPolygon uses Dictionary.Add, which throws on a
            // key that is already present.
            _vertexBoundaryLinks.Clear();

            // Generate a concatenation of all vertecies in all polygons where the verteces are separated by a NaN
            var vertices = new ObservableCollection<Point>();

            var polygons = new ObservableCollection<RegionPolygon>();
            // Shared across every ring so indices keep counting. An outer ring of 4 points and one
            // inner ring of 3 give vertices 0 to 6, polygons [0,1,2,3] and [4,5,6], and links
            // whose ring positions are 0 to 3 and 0 to 2.
            var vertexIndex = 0;

            var singleBoundaries = MultiBoundary?.Boundaries;
            if (singleBoundaries != null)
            {
                foreach (var boundary in singleBoundaries)
                {
                    // Add the boundary itself
                    var poly = boundary.Boundary;
                    // Outer rings are added before their own inner rings, so each boundary's
                    // polygons are adjacent in Polygons.
                    if (poly != null)
                        addPolygon(singleBoundaries, boundary, poly, false, ref vertexIndex, vertices, polygons);

                    // Add inner rings
                    if (includeInnerRings)
                    {
                        var innerRings = boundary.InnerRings;
                        if (innerRings != null)
                        {
                            foreach (var innerRing in innerRings)
                                addPolygon(singleBoundaries, boundary, innerRing, true, ref vertexIndex, vertices, polygons);
                        }
                    }
                }
            }
            // Both caches are replaced at once, so readers never see vertices from one build with
            // polygons from another.
            _vertices = vertices;
            _polygons = polygons;
        }

        /// <summary>
        /// Copies one ring into the shared lists. vertexIndex is passed by reference so the caller
        /// continues numbering after this ring. Each link stores the live ring list, not a copy, so
        /// writing through it changes the boundary itself.
        /// </summary>
        private void addPolygon(List<SingleBoundary> parentCollection, SingleBoundary singleBoundary,
            List<Point> points, bool isInnerRing, ref int vertexIndex, ObservableCollection<Point> vertices,
            ObservableCollection<RegionPolygon> polygons)
        {
            var polygon = new RegionPolygon();
            for (var pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                var point = points[pointIndex];

                // Keep a link between the vertex and the boundary
                var geometryLink = new GeometryLink(parentCollection, singleBoundary, points, pointIndex, isInnerRing);
                // The flat index is the key; it equals the position of the point in vertices and
                // the value stored in the polygon.
                _vertexBoundaryLinks.Add(vertexIndex, geometryLink);

                vertices.Add(point);
                polygon.Add(vertexIndex);
                vertexIndex++;
            }

            polygons.Add(polygon);
        }

        /// <summary>
        /// The base edit runs first, and nothing changes here when it refuses. A move keeps every
        /// index valid, so the point is written straight into the linked ring and no rebuild is
        /// needed.
        /// </summary>
        public override bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (!base.MoveVertex(vertex, feature, coordinates))
                return false;

            // Also update boundary structure

            if (_vertexBoundaryLinks.TryGetValue(vertex, out var geometryLink))
                geometryLink.Polygon[geometryLink.VertexIndex] = coordinates;

            // Raises Vertex rather than Geometry, because the structure is unchanged.
            OnPropertyChanged(nameof(Vertex));

            return true;
        }

        /// <summary>
        /// The base call returns the edited index polygon. The linked ring is rewritten from it,
        /// and a rebuild follows because the inserted point shifts every later flat index.
        /// </summary>
        public override bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            if (!base.InsertVertex(vertex1, vertex2, newPoint, out var geometryPolygon))
                return false;

            // Also update boundary structure
            if (_vertexBoundaryLinks.TryGetValue(vertex1, out var geometryLink))
                setPolygonPoints(geometryPolygon, geometryLink.Polygon);

            // Rebuilding also replaces the links, which are stale after the insert.
            generateVerticesPolygons();
            OnPropertyChanged(nameof(Geometry));

            return true;
        }

        public override bool AddVertex(Point coordinates, int segment)
        {
            return false;
        }

        public override bool DeleteVertex(int vertex)
        {
            // The link is read before the base deletion, while vertex still refers to the point
            // being removed.
            _vertexBoundaryLinks.TryGetValue(vertex, out var geometryLink);

            if (!base.DeleteVertex(vertex))
                return false;

            // Also delete from boundary
            if (geometryLink != null)
                geometryLink.Polygon.RemoveAt(geometryLink.VertexIndex);

            generateVerticesPolygons();
            OnPropertyChanged(nameof(Geometry));

            return true;
        }

        /// <summary>
        /// The link is taken from vertex1 before the base edit changes anything. A non-null edited
        /// polygon rewrites the ring; null means the base removed the polygon entirely.
        /// </summary>
        public override bool DeleteEdge(int vertex1, int vertex2)
        {
            _vertexBoundaryLinks.TryGetValue(vertex1, out var geometryLink);
            if (!base.DeleteEdge(vertex1, vertex2, out var geometryPolygon))
                return false;

            if (geometryLink != null)
            {
                if (geometryPolygon != null)
                    setPolygonPoints(geometryPolygon, geometryLink.Polygon);
                else
                {
                    // The whole boundary is removed if it belongs to the root parent / parent's parent....
                    if (geometryLink.IsInnerRing)
                        geometryLink.SingleBoundary.InnerRings.Remove(geometryLink.Polygon);
                    else
                        geometryLink.ParentBoundaryCollection.Remove(geometryLink.SingleBoundary);
                }
            }

            generateVerticesPolygons();
            OnPropertyChanged(nameof(Geometry));

            return true;
        }

        /// <summary>
        /// Replaces the ring's contents in place, keeping the same list object that the
        /// MultiBoundary holds. The points are read from Vertices by index, as they stand after the
        /// base edit.
        /// </summary>
        private void setPolygonPoints(RegionPolygon geometryPolygon, List<Point> boundaryPolygon)
        {
            boundaryPolygon.Clear();
            foreach (var vertexIndex in geometryPolygon)
            {
                var point = Vertices[vertexIndex];
                boundaryPolygon.Add(point);
            }
        }

        /// <summary>
        /// Runs checks in a fixed order and returns the first failure. Crossings between each pair
        /// of polygons come first, then self-crossing and emptiness. Containment, orientation and
        /// point checks apply only to outer rings.
        /// </summary>
        public override GeometryValidityErrors IsGeometryValidAndTryFix()
        {
            if ((Vertices == null) || (Polygons == null))
                return GeometryValidityErrors.NoErrors;

            var count = Polygons.Count;

            for (var polygonIndex1 = 0; polygonIndex1 < count; polygonIndex1++)
            {
                var polygon1 = Polygons[polygonIndex1];

                // Starting at polygonIndex1 + 1 tests each unordered pair once; with 3 polygons
                // the pairs are (0,1), (0,2) and (1,2).
                for (var polygonIndex2 = (polygonIndex1 + 1); polygonIndex2 < count; polygonIndex2++)
                {
                    var polygon2 = Polygons[polygonIndex2];
                    if (IsPolygonCrossingPolygon(polygon1, polygon2))
                        return GeometryValidityErrors.BoundaryIntersectsBoundary;
                }

                if (this.IsPolygonCrossingItself(polygon1))
                    return GeometryValidityErrors.BoundaryIntersectsItself;

                if (polygon1.Count == 0)
                    return GeometryValidityErrors.BoundaryContainsInvalidPoints;

                var firstVertex = polygon1[0];
                // A polygon's ring kind is read from the link of its first vertex, so the links
                // must match the current Polygons. Inner rings skip the remaining checks.
                if (_vertexBoundaryLinks[firstVertex].IsInnerRing)
                    continue;

                if (IsPolygonInPolygons(polygon1, Polygons))
                    return GeometryValidityErrors.BoundaryIsInsideAnotherOne;

                if (!IsPolygonClockwise(polygon1))
                    return GeometryValidityErrors.BoundaryIsNotCounterClockwise;

                if (this.PolygonContainsInvalidPoints(polygon1))
                    return GeometryValidityErrors.BoundaryContainsInvalidPoints;
            }

            return GeometryValidityErrors.NoErrors;
        }

        /// <summary>
        /// Each single boundary is cut separately, and boundaries the line does not cut are kept as
        /// they are. The boundary list is replaced and rebuilt only when at least one cut happened;
        /// otherwise false is returned and nothing changes.
        /// </summary>
        public override bool CutPolygons(Point lineStart, Point lineEnd, bool simplify)
        {
            if (MultiBoundary?.Boundaries == null)
                return false;

            var successful = false;
            var cutBoundaries = new List<SingleBoundary>();

            foreach (var singleBoundary in MultiBoundary.Boundaries)
            {
                var cutPolygons = cutPolygon(singleBoundary, lineStart, lineEnd);

                if (cutPolygons != null)
                {
                    for (var i = 0; i < cutPolygons.Count; i++)
                    {
                        var sb = new SingleBoundary(cutPolygons[i]) { UtmZone = singleBoundary.UtmZone, UtmNs = singleBoundary.UtmNs };
                        // Only the first piece inherits the tag, name and inner rings of the
                        // original; the other pieces carry just the UTM zone and hemisphere.
                        if (i == 0)
                        {
                            sb.Tag = singleBoundary.Tag;
                            sb.BoundaryName = singleBoundary.BoundaryName;
                            sb.InnerRings = singleBoundary.InnerRings;
                        }
                        cutBoundaries.Add(sb);
                    }
                    successful = true;
                }
                else
                    cutBoundaries.Add(singleBoundary);
            }

            if (!successful)
                return false;

            MultiBoundary.Boundaries.Clear();
            MultiBoundary.Boundaries.AddRange(cutBoundaries);
            generateVerticesPolygons();
            OnPropertyChanged(nameof(Geometry));

            return true;
        }

        /// <summary>
        /// Cuts only the outer ring and returns null when no usable intersections remain. The walk
        /// goes round the ring vertex by vertex, appending points to the current piece. At each
        /// crossing it adds the crossing point, files the piece under its paired intersection, then
        /// continues in a piece waiting at this crossing, or in a new one.
        /// </summary>
        private List<List<Point>> cutPolygon(SingleBoundary singleBoundary, Point lineStart, Point lineEnd)
        {
            var boundary = singleBoundary.Boundary;

            // The line is normalised so it runs from smaller X to larger X, or from smaller Y to
            // larger Y when the X values are equal. The intersections are therefore always worked
            // out for the same direction.
            if ((lineStart.X > lineEnd.X) || ((lineStart.X == lineEnd.X) && (lineStart.Y > lineEnd.Y))) //Reverse coordinates
            {
                var p = lineStart;
                lineStart = lineEnd;
                lineEnd = p;
            }

            var intersections = CalcIntersections(boundary, lineStart, lineEnd);
            intersections = cleanEdgesOfIntersections(intersections, lineStart, lineEnd, boundary);
            if (intersections == null)
                return null;

            // Intersections are numbered in list order so they can be used as dictionary keys
            // below.
            var vi = 0;
            foreach (var intersection in intersections)
                intersection.VertexIndex = vi++;

            var newPolygons = new List<List<Point>>();
            var polygonStartPoints = new Dictionary<List<Point>, int>();
            var polygonEndPoints = new Dictionary<int, List<Point>>();


            var newPolygon = new List<Point>();
            newPolygons.Add(newPolygon);

            for (var vertexIndex = 0; vertexIndex < boundary.Count; vertexIndex++)
            {
                var i = vertexIndex;

                newPolygon.Add(boundary[i]);

                EdgeIntersectionPoint startIntersection;
                EdgeIntersectionPoint endIntersection;
                startIntersection = GetIntersection(intersections, vertexIndex, out endIntersection);
                if (startIntersection != null)
                {
                    newPolygon.Add(startIntersection.Point);

                    polygonStartPoints.Remove(newPolygon);
                    polygonStartPoints[newPolygon] = endIntersection.VertexIndex;

                    polygonEndPoints.Remove(endIntersection.VertexIndex);
                    // A piece that reached this crossing is stored under its end intersection, so
                    // the walk can resume it when it later arrives at a crossing with that index.
                    polygonEndPoints[endIntersection.VertexIndex] = newPolygon;

                    if (polygonEndPoints.TryGetValue(startIntersection.VertexIndex, out var other))
                        newPolygon = other;
                    else
                    {
                        newPolygon = new List<Point>();
                        newPolygons.Add(newPolygon);
                    }

                    // The crossing point also starts, or continues, the piece the walk switches
                    // into, so both sides of the cut share it.
                    newPolygon.Add(startIntersection.Point);
                }
            }

            return newPolygons;
        }

        /// <summary>
        /// Each ring returned by the region becomes one single boundary. The layer is created
        /// active with opacity 100, and a null ring list gives an empty boundary.
        /// </summary>
        public static BoundaryLayerVariables Create(RegionLayerVariables region)
        {
            if (region == null) throw new ArgumentNullException(nameof(region));

            var vertices = region.GetBoundaries();
            var boundary = new MultiBoundary();

            if (vertices != null)
            {
                foreach (var item in vertices)
                {
                    var newLayer = new SingleBoundary(item);
                    boundary.Boundaries.Add(newLayer);
                }
            }

            return new BoundaryLayerVariables(true, 100, boundary);
        }

        /// <summary>
        /// A self-crossing polygon gives null. The polygon is unclosed and made clockwise; the
        /// reversal works on a copy, so the caller's list keeps its order.
        /// </summary>
        public static BoundaryLayerVariables Create(List<Point> polygon)
        {
            if (IsPolygonCrossingItself(polygon))
                return null;

            polygon.UnclosePolygon();

            if (!polygon.IsClockwise())
            {
                polygon = new List<Point>(polygon);
                polygon.Reverse();
            }

            var boundary = new MultiBoundary();
            var newLayer = new SingleBoundary(polygon);
            boundary.Boundaries.Add(newLayer);

            return new BoundaryLayerVariables(true, 100, boundary);
        }

        /// <summary>
        /// Takes a deep copy for undo: every ring is a new list, so later in-place edits through
        /// the vertex links cannot reach the snapshot.
        /// </summary>
        public override GeometryState GetGeometryState()
        {
            var boundaries = new GeometryState
            {
                Boundaries = new List<SingleBoundary>()
            };

            if ((MultiBoundary != null) && (MultiBoundary.Boundaries != null))
            {
                foreach (var item in MultiBoundary.Boundaries)
                {
                    var boundary = new SingleBoundary
                    {
                        BoundaryName = item.BoundaryName,
                        Tag = item.Tag,
                        UtmZone = item.UtmZone,
                        UtmNs = item.UtmNs,
                        Boundary = new List<Point>(item.Boundary)
                    };

                    if (item.InnerRings != null)
                    {
                        boundary.InnerRings = new List<List<Point>>();
                        foreach (var innerRing in item.InnerRings)
                            boundary.InnerRings.Add(new List<Point>(innerRing));
                    }
                    boundaries.Boundaries.Add(boundary);
                }
            }

            return boundaries;
        }

        public override void ApplyGeometryState(GeometryState state)
        {
            if (MultiBoundary == null)
                return;

            // The state's rings are copied, so later vertex edits, which write into the live
            // lists, cannot change the state kept for undo and redo.
            MultiBoundary.Boundaries = new List<SingleBoundary>();

            foreach (var item in state.Boundaries)
                MultiBoundary.Boundaries.Add(SingleBoundaryHelpers.CloneSingleBoundary(item));

            // Rebuilds the links against the new lists, since the old ones point at rings that are
            // no longer in the boundary.
            generateVerticesPolygons();

            OnPropertyChanged(nameof(Geometry));
        }

        /// <summary>
        /// Merges the boundaries of the layers with this layer's boundaries. Also checks if it is valid (if not then it undos it)
        /// </summary>
        /// <param name="layers">The layers to merge with this layer</param>
        /// <param name="ignoreGeometryValidity">True to not check geometry validity and undo the merge if the merge is invalid.</param>
        /// <param name="result">Returns the geometry validity error code.</param>
        /// <returns>The boundaries which were copied from others, if the merge was not applied due to invalid geometry the return value is null.</returns>
        public List<SingleBoundary> Merge(BoundaryLayerVariables[] layers, bool ignoreGeometryValidity, out GeometryValidityErrors result)
        {
            // The other layers' boundary objects are added by reference, not copied, and each is
            // renamed after its source MultiBoundary. On a failed check the same objects are
            // removed again by reference, and no Geometry change is raised.
            result = GeometryValidityErrors.NoErrors;
            var boundaries = MultiBoundary;

            var newBoundaries = new List<SingleBoundary>();

            for (var i = 0; i < layers.Length; i++)
            {
                var layer = layers[i];

                // Skipped so the layer's own boundaries are not added a second time.
                if (layer == this)
                    continue;

                if ((layer.MultiBoundary != null) && (layer.MultiBoundary.Boundaries != null))
                {
                    foreach (var item in layer.MultiBoundary.Boundaries)
                    {
                        item.BoundaryName = layer.MultiBoundary.BoundaryName;
                        boundaries.Boundaries.Add(item);
                        newBoundaries.Add(item);
                    }
                }
            }

            // The check reads Vertices, Polygons and the links, so they must be rebuilt with the
            // merged boundaries first.
            generateVerticesPolygons();

            if (!ignoreGeometryValidity)
            {
                result = IsGeometryValidAndTryFix();
		
                if (result != GeometryValidityErrors.NoErrors)
                {
                    foreach (var item in newBoundaries)
                        MultiBoundary.Boundaries.Remove(item);

                    generateVerticesPolygons();
                    return null;
                }
            }

            OnPropertyChanged(nameof(Geometry));

            return newBoundaries;
        }

        /// <summary>
        /// Coordinates are interleaved x and y, so a length of 7 gives 3 points and the trailing
        /// value is ignored. An invalid result shows a message, removes the new boundary, rebuilds
        /// and returns null.
        /// </summary>
        public SingleBoundary AddBoundary(double[] coordinates, out GeometryValidityErrors result)
        {
            result = GeometryValidityErrors.NoErrors;
            var points = new List<Point>();

            var count = coordinates.Length / 2;

            for (var i = 0; i < count; i++)
            {
                var xCoordinate = coordinates[i * 2];
                var yCoordinate = coordinates[i * 2 + 1];

                points.Add(new Point(xCoordinate, yCoordinate));
            }

            var newLayer = new SingleBoundary(points);
            // Assumes MultiBoundary is set, unlike most members that check it for null.
            MultiBoundary.Boundaries.Add(newLayer);

            generateVerticesPolygons();

            result = IsGeometryValidAndTryFix();
            if (result != GeometryValidityErrors.NoErrors)
            {
                MessageBox.Show("Reason: " + result.Description() + "." + Environment.NewLine + Environment.NewLine + "Please try again.", "Failed to draw a boundary.");
                MultiBoundary.Boundaries.Remove(newLayer);
                generateVerticesPolygons();
                return null;
            }
            OnPropertyChanged(nameof(Geometry));

            return newLayer;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Returns the first layer in enumeration order whose outer rings hold the point. Null
        /// entries are skipped, and with activeOnly so are inactive layers.
        /// </summary>
        public static BoundaryLayerVariables FindEnclosingBoundary(Point point, IEnumerable<BoundaryLayerVariables> layers, bool activeOnly)
        {
            if (layers == null) return null;

            foreach (var layer in layers)
            {
                if ((layer == null) || (activeOnly && !layer.IsActive)) continue;
                if (layer.IsPointInside(point)) return layer;
            }

            return null;
        }

        /// <summary>
        /// Only outer rings are tested, so a point lying in an inner ring still counts as inside.
        /// </summary>
        public override bool IsPointInside(Point point)
        {
            if ((MultiBoundary == null) || (MultiBoundary.Boundaries == null))
                return false;

            foreach (var item in MultiBoundary.Boundaries)
            {
                if (PolygonMath.PointInPolygon(item.Boundary, point))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every ring in Polygons, inner rings included, becomes its own placemark whose polygon
        /// has only an outer boundary, drawn with one shared unfilled line style.
        /// </summary>
        public Folder GetKmlFeatures(int styleStartId, out List<SharpKml.Dom.Style> styles)
        {
            var lineStyle = new SharpKml.Dom.Style
            {
                Id = "boundaryLineColor" + styleStartId,
                Line = new LineStyle { Color = new Color32((byte)255, 0, 0, 0), Width = 3 },
                Polygon = new PolygonStyle() { Fill = false },
            };
            styles = new List<SharpKml.Dom.Style> { lineStyle };

            var kmlFolder = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Boundary" : DisplayName };

            // Zone and hemisphere are joined into one string, as the converter takes them.
            var utmString = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double lat = 0, lon = 0;

            var i = 1;
            foreach (var polygon in Polygons)
            {
                // The counter advances before the empty check, so a skipped empty ring leaves a
                // gap in the numbering.
                var placemark = new Placemark { StyleUrl = new Uri("#" + lineStyle.Id, UriKind.Relative), Name = string.Format(@"{0} ({1})", kmlFolder.Name, (i++).ToString()) };



                var points = polygon.GetPoints(Vertices);
                if (!points.Any())
                    continue;

                var ring = new LinearRing();

                Vector firstPoint = null;

                ring.Coordinates = new CoordinateCollection();

                foreach (var point in points)
                {
                    // The converter takes northing before easting, so point.Y comes first; the
                    // results are written into lat and lon.
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, utmString, ref lat, ref lon);
                    var linePoint = new Vector(lat, lon);
                    ring.Coordinates.Add(linePoint);
                    if (firstPoint == null) firstPoint = linePoint;
                }

                // Compares the first and last vertex indices of the polygon, not coordinates, and
                // appends the first point to close the ring when they differ.
                if (polygon[0] != polygon[polygon.Count - 1])
                    ring.Coordinates.Add(firstPoint);


                var poly = new SharpKml.Dom.Polygon { OuterBoundary = new OuterBoundary { LinearRing = ring } };
                placemark.Geometry = poly;
                kmlFolder.AddFeature(placemark);
            }


            return kmlFolder;
        }

        /// <summary>
        /// A new feature set is made only when none is passed in, with one string column for the
        /// layer name and a projection chosen by the mode. Later layers add to the same set. Any
        /// mode other than LatLon or UTM throws.
        /// </summary>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Polygon);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                if (csvExportMode == CsvExportMode.LatLon)
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                else if (csvExportMode == CsvExportMode.UTM)
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                else
                    throw new NotSupportedException(@"Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                featureSet.CoordinateType = CoordinateType.Regular;
            }

            var utmString = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double lat = 0, lon = 0;

            var polygons = new List<DotSpatial.Topology.Polygon>();

            foreach (var polygon in Polygons)
            {
                var coords = new List<DotSpatial.Topology.Coordinate>();

                var points = polygon.GetPoints(Vertices);


                foreach (var point in points)
                {
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(point.Y, point.X, utmString, ref lat, ref lon);
                        // Longitude is X and latitude is Y, as the coordinate type expects.
                        coords.Add(new DotSpatial.Topology.Coordinate(lon, lat));
                    }
                    else if (csvExportMode == CsvExportMode.UTM)
                    {
                        coords.Add(new DotSpatial.Topology.Coordinate(point.X, point.Y));
                    }
                    else
                        throw new NotSupportedException(@"Whelp! We don't seem to support this here: " + csvExportMode);
                }

                coords.Add(coords[0]); //add first index to close off poly
                polygons.Add(new DotSpatial.Topology.Polygon(coords));
            }

            IFeature feature;
            // One ring becomes a single polygon feature. Otherwise all rings, inner rings
            // included, go into one multipolygon feature.
            if (polygons.Count == 1)
                feature = featureSet.AddFeature(polygons[0]);
            else
            {
                var multi = new DotSpatial.Topology.MultiPolygon(polygons.ToArray());
                feature = featureSet.AddFeature(multi);
            }

            feature.DataRow.BeginEdit();
            // The first column holds the layer name; in a set created here it is the Layer column.
            feature.DataRow[0] = DisplayName;
            feature.DataRow.EndEdit();


            return new List<IFeature> { feature };
        }

        #region GeometryLink class

        /// <summary>
        /// Ties one flat vertex index to the live ring list and position it came from, plus the
        /// boundary and list that own it, so edits and deletions can reach the real structure.
        /// </summary>
        private class GeometryLink
        {
            public int VertexIndex;
            public bool IsInnerRing;
            public List<Point> Polygon;
            public SingleBoundary SingleBoundary;
            public List<SingleBoundary> ParentBoundaryCollection;

            public GeometryLink(List<SingleBoundary> parentBoundaryCollection, SingleBoundary singleBoundary, List<Point> polygon, int vertexIndex, bool isInnerRing)
            {
                ParentBoundaryCollection = parentBoundaryCollection;
                SingleBoundary = singleBoundary;
                Polygon = polygon;
                VertexIndex = vertexIndex;
                IsInnerRing = isInnerRing;
            }
        }

        #endregion

        /// <summary>
        /// Reorders the caller's list in place: it is unclosed and reversed when not clockwise. It
        /// is then simplified with a 0.01 tolerance and becomes the whole boundary, replacing any
        /// previous one through the property setter.
        /// </summary>
        public int ImportShapes(List<Point> points)
        {
            CommonLib.HelperCode.PolygonUtils.UnclosePolygon(points);

            if (!CommonLib.HelperCode.PolygonUtils.IsClockwise(points))
            {
                points.Reverse();
            }
            MultiBoundary =
                new MultiBoundary(LineSimplifier.DouglasPeuckerReduction(points, 0.01))
                {
                    UtmZone = UtmZone, UtmNs = UtmNs
                };

            return 1;
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // Only outer rings are written, one coordinate pair per line, with an empty line
            // between boundaries. A null or empty boundary yields nothing.
            if ((MultiBoundary == null) || (MultiBoundary.Boundaries.Count == 0))
                yield break;

            var utmString = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double lat = 0, lon = 0;

            foreach (var boundary in MultiBoundary.Boundaries)
            {
                var points = boundary.Boundary;

                // Reference comparison with the first boundary, so the separator comes before
                // every boundary except the first.
                if (boundary != MultiBoundary.Boundaries[0])
                    yield return string.Empty;

                foreach (var vertex in points)
                {
                    // Point is a value type, so converting this copy leaves the stored boundary
                    // unchanged.
                    var point = vertex;
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(point.Y, point.X, utmString, ref lat, ref lon);
                        point.X = lon;
                        point.Y = lat;
                    }
                    else if (csvExportMode != CsvExportMode.UTM)
                        throw new NotSupportedException(@"Whelp! We don't seem to support this here: " + csvExportMode);

                    // Invariant numbers when asked, else the current culture. No header is
                    // written, so includeHeaders is not honoured here.
                    var culture = useCultureInvariantNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
                    yield return string.Format(culture, "{0}{1}{2}", point.X, delimiter, point.Y);
                }
            }
        }

        /// <summary>
        /// Yields one closed path per ring in Polygons, inner rings included. The first ring is
        /// labelled with DisplayName alone and later ones get the ring's position as a suffix; the
        /// count still advances for skipped empty rings.
        /// </summary>
        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            var count = -1;
            foreach (var polygon in Polygons)
            {
                count++;
                var points = GetRegionPolygonPoints(polygon);

                if (points == null || points.Any() == false)
                    continue;

                // Closes the path by repeating the first point when the ends differ.
                if (points[0].Equals(points[points.Count - 1]) == false)
                    points.Add(points[0]);

                yield return new LineworkPath
                {
                    Label = DisplayName + (count == 0 ? "" : " " + count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    LineColor = System.Windows.Media.Colors.Black,
                    Width = 20,
                    Path = points.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList(),
                };
            }
        }

        /// <summary>
        /// DisplayName is quoted when present; otherwise the label is just the type word.
        /// </summary>
        public override string TypeAndName
        {
            get
            {
                if (string.IsNullOrEmpty(DisplayName) == false)
                    return $"Boundary \"{DisplayName}\"";
                return "Boundary";
            }
        }
    }
}
