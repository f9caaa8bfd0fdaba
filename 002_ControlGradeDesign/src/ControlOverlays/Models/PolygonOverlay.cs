/*
 * Stores one or more rings in a single vertex list, with PolygonIndices giving the start of each
 * ring. A ring runs up to the vertex before the next start, and the last ring runs to the end of
 * the list. An empty index list is read as one ring over all vertices. Inserts, deletes and cuts
 * keep both lists consistent by shifting later starts, and then raise "Geometry" (a plain move
 * raises "Vertex"). Area and centroid use the shoelace sum taken about the first vertex.
 * CutPolygons splits rings along a line recursively, ExportAsLinework writes each ring closed, and
 * the fill brush is cached until its colour or mode changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Shapes2DHelper;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A polygon guide that may hold several polygons in one vertex list: PolygonIndices holds the
    /// index of each polygon's first vertex. Rings are stored open (the last vertex is not a copy
    /// of the first).
    /// </summary>
    [DataContract]
    public class PolygonOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IExportToLineworkWithUtmInfo
    {
        /// <summary>
        /// Joined with Id to form the default MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "PolygonOverlay";

        /// <summary>
        /// Cut points closer than this (metres) count as one.
        /// </summary>
        private const double CUT_TOLERANCE = 1e-6;

        /// <summary>
        /// Both lists are readonly, and their setters copy into them. A reference taken from the
        /// Vertices or PolygonIndices getter therefore stays the live list.
        /// </summary>
        private readonly List<Point> _vertices = new List<Point>();
        /// <summary>
        /// Holds ascending start indices with ring 0 at 0. Ring i ends just before entry i + 1.
        /// </summary>
        private readonly List<int> _polygonIndices = new List<int>();
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 2;
        private Color _fillColor = Colors.Transparent;
        private PolygonFillMode _fillMode = PolygonFillMode.Solid;
        /// <summary>
        /// Built lazily by FillBrush. It is dropped when FillColor or FillMode changes.
        /// </summary>
        private Brush _fillBrush;
        private bool _showArea = true;
        private bool _showAngles = true;
        private bool _showDistances = true;
        private bool _distancesInsidePolygon;
        private double _textSize = 10;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        private PolygonOverlayEditor _thumbviewEditor;

        public PolygonOverlay()
        {
            _displayName = "Polygon";
            OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(FillColor), nameof(FillMode),
                nameof(ShowArea), nameof(ShowAngles), nameof(ShowDistances), nameof(DistancesInsidePolygon), nameof(TextSize));
        }

        public PolygonOverlay(IEnumerable<Point> vertices)
            : this()
        {
            // Null input leaves an empty overlay with no index entries.
            if (vertices != null)
            {
                _vertices.AddRange(vertices);
                PolygonUtils.UnclosePolygon(_vertices);
                // Records a single ring starting at 0, even if it has fewer than 3 vertices. The
                // ring-list constructor drops such rings.
                _polygonIndices.Add(0);
            }
        }

        /// <summary>
        /// One polygon per ring (for instance the boundaries of a mask).
        /// </summary>
        public PolygonOverlay(IEnumerable<IEnumerable<Point>> polygons)
            : this()
        {
            if (polygons == null)
            {
                return;
            }
            foreach (var polygon in polygons)
            {
                var ring = polygon.ToList();
                PolygonUtils.UnclosePolygon(ring);
                // Rings with fewer than 3 points after unclosing are skipped, so they get no index
                // entry.
                if (ring.Count < 3)
                {
                    continue;
                }
                // The ring's start is the vertex count before it is appended. Example: rings of 4
                // and 5 points give indices [0, 4].
                _polygonIndices.Add(_vertices.Count);
                _vertices.AddRange(ring);
            }
        }

        #region Geometry properties

        [DataMember]
        public List<Point> Vertices
        {
            get => _vertices;
            // The setter raises no change and leaves PolygonIndices untouched, so the two must be
            // set together. ApplyGeometryState does this.
            set
            {
                _vertices.Clear();
                if (value != null)
                {
                    _vertices.AddRange(value);
                }
            }
        }

        [DataMember]
        public List<int> PolygonIndices
        {
            get => _polygonIndices;
            set
            {
                _polygonIndices.Clear();
                if (value != null)
                {
                    _polygonIndices.AddRange(value);
                }
            }
        }

        /// <summary>
        /// Counts the vertices of all rings together.
        /// </summary>
        public int VertexCount => _vertices.Count;

        #endregion

        #region Style properties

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
        public Color FillColor
        {
            get => _fillColor;
            set
            {
                // The cached brush is dropped only when setValue reports a change, and the next
                // FillBrush read rebuilds it.
                if (setValue(ref _fillColor, value))
                {
                    _fillBrush = null;
                }
            }
        }

        [DataMember]
        public PolygonFillMode FillMode
        {
            get => _fillMode;
            set
            {
                if (setValue(ref _fillMode, value))
                {
                    _fillBrush = null;
                }
            }
        }

        /// <summary>
        /// The fill colour as a solid, hatched or dotted brush, by FillMode.
        /// </summary>
        [XmlIgnore]
        public Brush FillBrush => _fillBrush ?? (_fillBrush = createFillBrush(FillColor, FillMode));

        [DataMember]
        public bool ShowArea
        {
            get => _showArea;
            set => setValue(ref _showArea, value);
        }

        [DataMember]
        public bool ShowAngles
        {
            get => _showAngles;
            set => setValue(ref _showAngles, value);
        }

        [DataMember]
        public bool ShowDistances
        {
            get => _showDistances;
            set => setValue(ref _showDistances, value);
        }

        [DataMember]
        public bool DistancesInsidePolygon
        {
            get => _distancesInsidePolygon;
            set => setValue(ref _distancesInsidePolygon, value);
        }

        /// <summary>
        /// Text size of the area labels in points.
        /// </summary>
        [DataMember]
        public double TextSize
        {
            get => _textSize;
            set => setValue(ref _textSize, value);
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
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id);
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Polygon guide" : $"Polygon guide \"{DisplayName}\"";

        #endregion

        #region Polygons

        /// <summary>
        /// First and last vertex index of a polygon.
        /// </summary>
        private (int First, int Last) getRange(int polygon)
        {
            // With no index entries the whole list is one ring. With no vertices this gives (0,
            // -1), which callers treat as empty.
            if (_polygonIndices.Count == 0)
            {
                return (0, _vertices.Count - 1);
            }
            // polygon must be a valid ring number, or the list indexer throws.
            var first = _polygonIndices[polygon];
            // Example: indices [0, 4] with 10 vertices give ring 0 = (0, 3) and ring 1 = (4, 9).
            var last = polygon < _polygonIndices.Count - 1 ? _polygonIndices[polygon + 1] - 1 : _vertices.Count - 1;
            return (first, last);
        }

        /// <summary>
        /// The polygon that holds a vertex, or -1.
        /// </summary>
        private int findPolygon(int vertex)
        {
            if (vertex < 0 || vertex >= _vertices.Count)
            {
                return -1;
            }
            if (_polygonIndices.Count == 0)
            {
                return 0;
            }
            // Scans the rings in order and returns the first whose range holds the vertex.
            for (var i = 0; i < _polygonIndices.Count; i++)
            {
                var (first, last) = getRange(i);
                if (first <= vertex && vertex <= last)
                {
                    return i;
                }
            }
            return -1;
        }

        public List<Point> GetPolygonPoints(int polygon)
        {
            var (first, last) = getRange(polygon);
            // GetRange returns a new list, so callers may extend it without touching the stored
            // ring. ExportAsLinework relies on this.
            return last < first ? new List<Point>() : _vertices.GetRange(first, last - first + 1);
        }

        public double GetArea(int polygon)
        {
            // The absolute value makes the area the same for either vertex order.
            return Math.Abs(signedArea(GetPolygonPoints(polygon)));
        }

        /// <summary>
        /// The centroid of a polygon (the mean of its vertices when it has no area).
        /// </summary>
        public Point GetCenter(int polygon)
        {
            var points = GetPolygonPoints(polygon);
            if (points.Count == 0)
            {
                return new Point();
            }
            // about the first vertex, for precision with UTM coordinates
            var origin = points[0];
            // area2 sums cross products and so holds twice the signed area. cx and cy collect the
            // centroid numerators.
            double area2 = 0, cx = 0, cy = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p1 = points[i] - origin;
                var p2 = points[(i + 1) % points.Count] - origin;
                var cross = p1.X * p2.Y - p2.X * p1.Y;
                area2 += cross;
                // The centroid is origin + sum / (6A). With area2 = 2A this becomes sum / (3 *
                // area2). Example: the unit square (0,0), (1,0), (1,1), (0,1) gives area2 = 2 and
                // cx = cy = 3, so the centroid is (0.5, 0.5).
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
            }
            // A ring with no area, such as collinear points, would divide by almost zero, so the
            // mean of its vertices is used.
            if (Math.Abs(area2) < 1e-12)
            {
                return new Point(points.Average(p => p.X), points.Average(p => p.Y));
            }
            return new Point(origin.X + cx / (3 * area2), origin.Y + cy / (3 * area2));
        }

        /// <summary>
        /// Reverses the vertex order of every polygon.
        /// </summary>
        public void InvertVertexOrder()
        {
            // With no index entries there is still one pass, over the whole list.
            var count = Math.Max(1, _polygonIndices.Count);
            for (var i = 0; i < count; i++)
            {
                var (first, last) = getRange(i);
                if (last > first)
                {
                    // Each ring is reversed in place within its own range, so ring starts stay
                    // valid. The first vertex of each ring changes.
                    _vertices.Reverse(first, last - first + 1);
                }
            }
            OnPropertyChanged("Geometry");
        }

        /// <summary>
        /// Cuts every polygon that the line from <paramref name="lineStart"/> to
        /// <paramref name="lineEnd"/> crosses from side to side into the pieces on either side.
        /// </summary>
        public bool CutPolygons(Point lineStart, Point lineEnd)
        {
            var count = Math.Max(1, _polygonIndices.Count);
            var result = new List<List<Point>>();
            var changed = false;
            // The loop stops at once when there are no vertices.
            for (var i = 0; i < count && _vertices.Count > 0; i++)
            {
                // A ring that is not cut comes back alone, so result holds every ring whether or
                // not it was cut.
                var pieces = cutPolygon(GetPolygonPoints(i), lineStart, lineEnd, 0);
                changed |= pieces.Count > 1;
                result.AddRange(pieces);
            }
            // When nothing was cut, the lists stay as they are and no event is raised.
            if (!changed)
            {
                return false;
            }
            // All rings are rebuilt in result order. Pieces replace the ring they came from, and
            // the starts of later rings move.
            _vertices.Clear();
            _polygonIndices.Clear();
            foreach (var piece in result)
            {
                _polygonIndices.Add(_vertices.Count);
                _vertices.AddRange(piece);
            }
            OnPropertyChanged("Geometry");
            return true;
        }

        private static List<List<Point>> cutPolygon(List<Point> polygon, Point lineStart, Point lineEnd, int depth)
        {
            var whole = new List<List<Point>> { polygon };
            // Rings with fewer than 3 points cannot be cut. The depth cap of 64 bounds the
            // recursion.
            if (polygon.Count < 3 || depth > 64)
            {
                return whole;
            }

            // crossings of the cut with the edges: (distance along the cut, edge, point)
            var cutLength = (lineEnd - lineStart).Length;
            if (cutLength < CUT_TOLERANCE)
            {
                return whole;
            }
            var crossings = new List<(double T, int Edge, Point Point)>();
            for (var e = 0; e < polygon.Count; e++)
            {
                // Edge e runs from vertex e to vertex e + 1, and the last edge wraps back to
                // vertex 0. T is the distance from lineStart to the crossing.
                if (LayerVariables.CalcIntersection(polygon[e], polygon[(e + 1) % polygon.Count], lineStart, lineEnd, out var p))
                {
                    crossings.Add(((p - lineStart).Length, e, p));
                }
            }
            // Sorting by T orders the crossings along the cut, so each neighbouring pair is a
            // candidate chord.
            crossings.Sort((x, y) => x.T.CompareTo(y.T));

            for (var k = 0; k < crossings.Count - 1; k++)
            {
                var c1 = crossings[k];
                var c2 = crossings[k + 1];
                // A pair whose points coincide within tolerance, or that lies on one edge, cannot
                // split the ring.
                if (c2.T - c1.T < CUT_TOLERANCE || c1.Edge == c2.Edge)
                {
                    continue;
                }
                var middle = new Point((c1.Point.X + c2.Point.X) / 2, (c1.Point.Y + c2.Point.Y) / 2);
                // Only a chord whose midpoint lies inside the ring runs through its interior. In a
                // concave ring, neighbouring crossings may bound a stretch outside it.
                if (!PolygonMath.PointInPolygon(polygon, middle))
                {
                    continue;
                }
                // The two pieces follow the boundary from c1 to c2 and from c2 to c1. Each piece
                // is closed implicitly by the chord.
                var piece1 = ringBetween(polygon, c1.Point, c1.Edge, c2.Point, c2.Edge);
                var piece2 = ringBetween(polygon, c2.Point, c2.Edge, c1.Point, c1.Edge);
                // A degenerate piece means this chord is unusable, so the next pair is tried.
                if (piece1.Count < 3 || piece2.Count < 3 || Math.Abs(signedArea(piece1)) < CUT_TOLERANCE || Math.Abs(signedArea(piece2)) < CUT_TOLERANCE)
                {
                    continue;
                }
                // Only the first usable chord is applied here. The cut may cross each piece again,
                // so both pieces are cut again one level deeper.
                var pieces = cutPolygon(piece1, lineStart, lineEnd, depth + 1);
                pieces.AddRange(cutPolygon(piece2, lineStart, lineEnd, depth + 1));
                return pieces;
            }
            return whole;
        }

        /// <summary>
        /// The ring that starts at a point on edge <paramref name="fromEdge"/>, follows the polygon
        /// to a point on edge <paramref name="toEdge"/> and closes along the cut.
        /// </summary>
        private static List<Point> ringBetween(List<Point> polygon, Point from, int fromEdge, Point to, int toEdge)
        {
            var ring = new List<Point> { from };
            // The walk starts at the end vertex of edge fromEdge, the first vertex after the
            // crossing.
            var vertex = (fromEdge + 1) % polygon.Count;
            while (true)
            {
                // Vertices within tolerance of the last added point are skipped, for instance when
                // a crossing lies on a vertex.
                if ((polygon[vertex] - ring[ring.Count - 1]).Length > CUT_TOLERANCE)
                {
                    ring.Add(polygon[vertex]);
                }
                // The walk stops after vertex toEdge, the start of the edge that holds the end
                // crossing. Example: a 4-vertex ring with fromEdge 0 and toEdge 2 gives from, v1,
                // v2, to.
                if (vertex == toEdge)
                {
                    break;
                }
                vertex = (vertex + 1) % polygon.Count;
            }
            // The end crossing is added unless it duplicates the last point or the first.
            if ((to - ring[ring.Count - 1]).Length > CUT_TOLERANCE && (to - ring[0]).Length > CUT_TOLERANCE)
            {
                ring.Add(to);
            }
            return ring;
        }

        private static double signedArea(IList<Point> points)
        {
            if (points.Count < 3)
            {
                return 0;
            }
            // Coordinates are taken relative to the first vertex, so large UTM values lose less
            // precision in the products.
            var origin = points[0];
            double area2 = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p1 = points[i] - origin;
                var p2 = points[(i + 1) % points.Count] - origin;
                area2 += p1.X * p2.Y - p2.X * p1.Y;
            }
            // The result is positive for counter-clockwise rings in y-up coordinates and negative
            // for clockwise rings.
            return area2 / 2;
        }

        #endregion

        #region Vertices

        /// <summary>
        /// There is no range check here. An out-of-range index throws from the list indexer.
        /// </summary>
        public Point GetVertex(int vertex) => _vertices[vertex];

        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (vertex < 0 || vertex >= _vertices.Count)
            {
                return false;
            }
            _vertices[vertex] = coordinates;
            OnPropertyChanged("Vertex");
            return true;
        }

        /// <summary>
        /// Appends a vertex to the last polygon and returns its index.
        /// </summary>
        public int AddVertex(Point coordinates)
        {
            // The first vertex of an empty overlay opens ring 0.
            if (_polygonIndices.Count == 0)
            {
                _polygonIndices.Add(0);
            }
            // The end of the list is the end of the last ring.
            _vertices.Add(coordinates);
            OnPropertyChanged("Geometry");
            return _vertices.Count - 1;
        }

        /// <summary>
        /// Appends a vertex to the end of polygon <paramref name="feature"/>.
        /// </summary>
        public bool AddVertex(Point coordinates, int feature)
        {
            // No rings, or a feature at or beyond the last ring, appends to the last ring.
            // Example: with 3 rings, feature 2 or 5 both append there.
            if (_polygonIndices.Count == 0 || feature >= _polygonIndices.Count - 1)
            {
                AddVertex(coordinates);
                return true;
            }
            if (feature < 0)
            {
                return false;
            }
            // Inserts at the next ring's start. insertAt shifts every start at or after that
            // index, so the new vertex becomes the last of ring feature.
            insertAt(getRange(feature).Last + 1, coordinates);
            return true;
        }

        /// <summary>
        /// Appends a vertex unless one of the vertices before the last (the one following the
        /// mouse while a polygon is drawn) is already there.
        /// </summary>
        public bool AddVertexUniqueButLast(Point coordinates)
        {
            // The last vertex is excluded from the check, and points must match exactly.
            for (var i = 0; i < _vertices.Count - 1; i++)
            {
                if (_vertices[i] == coordinates)
                {
                    return false;
                }
            }
            AddVertex(coordinates);
            return true;
        }

        /// <summary>
        /// Inserts a vertex on the edge between two neighbouring vertices of one polygon.
        /// </summary>
        public bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            // Both vertices must exist and belong to the same ring.
            var polygon = findPolygon(insertAfter);
            if (polygon < 0 || findPolygon(insertBefore) != polygon)
            {
                return false;
            }
            var (first, last) = getRange(polygon);
            // Adjacent indices in either order place the new point at the higher index, between
            // the two vertices.
            if (insertBefore == insertAfter + 1)
            {
                insertAt(insertBefore, point);
            }
            else if (insertAfter == insertBefore + 1)
            {
                insertAt(insertAfter, point);
            }
            else if ((insertAfter == last && insertBefore == first) || (insertAfter == first && insertBefore == last))
            {
                // the closing edge
                insertAt(last + 1, point);
            }
            else
            {
                return false;
            }
            return true;
        }

        private void insertAt(int index, Point point)
        {
            _vertices.Insert(index, point);
            // Ring 0 is never shifted, so it always starts at 0. Example: indices [0, 5] with an
            // insert at 5 become [0, 6], and the new vertex ends ring 0.
            for (var i = 1; i < _polygonIndices.Count; i++)
            {
                if (_polygonIndices[i] >= index)
                {
                    _polygonIndices[i]++;
                }
            }
            OnPropertyChanged("Geometry");
        }

        /// <summary>
        /// Removes a vertex; a polygon left with fewer than 3 vertices is removed whole.
        /// </summary>
        public bool DeleteVertex(int index)
        {
            var polygon = findPolygon(index);
            if (polygon < 0)
            {
                return false;
            }
            var (first, last) = getRange(polygon);
            var count = last - first + 1;
            int removed;
            // A vertex is removed alone when its ring keeps at least 3 vertices, or when there are
            // no index entries. Otherwise the whole ring and its start are removed.
            if (count > 3 || _polygonIndices.Count == 0)
            {
                _vertices.RemoveAt(index);
                removed = 1;
            }
            else
            {
                _vertices.RemoveRange(first, count);
                _polygonIndices.RemoveAt(polygon);
                removed = count;
                // Stepping back makes the loop below begin with the ring that moved into the
                // removed slot. Example: indices [0, 3, 6] with vertex 4 deleted become [0, 3].
                polygon--;
            }
            // Rings after the changed one start removed positions earlier.
            for (var i = polygon + 1; i < _polygonIndices.Count; i++)
            {
                _polygonIndices[i] -= removed;
            }
            OnPropertyChanged("Geometry");
            return true;
        }

        public GeometryState GetGeometryState()
        {
            // Both lists are copied, so the snapshot is unaffected by later edits.
            return new GeometryState
            {
                Vertices = _vertices.ToList(),
                FeatureIndices = _polygonIndices.ToList()
            };
        }

        public void ApplyGeometryState(GeometryState state)
        {
            if (state == null)
            {
                return;
            }
            // The setters copy into the live lists. "Geometry" is raised once, after both lists
            // are set.
            Vertices = state.Vertices;
            PolygonIndices = state.FeatureIndices;
            OnPropertyChanged("Geometry");
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // No vertices means nothing is exported. No index entries means one ring.
            var count = _vertices.Count == 0 ? 0 : Math.Max(1, _polygonIndices.Count);
            for (var i = 0; i < count; i++)
            {
                var points = GetPolygonPoints(i);
                if (points.Count < 3)
                {
                    continue;
                }
                // The closing point is appended only to the copy, so the stored ring stays open.
                points.Add(points[0]);
                // Labels use the ring's position plus one, so a ring skipped for having under 3
                // points leaves a gap in the numbering.
                yield return new LineworkPath
                {
                    Label = count > 1 ? $"{DisplayName} [{i + 1}]" : DisplayName,
                    LineColor = LineColor,
                    Width = LineThickness,
                    Path = points.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList()
                };
            }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            if (width == 0 || height == 0 || Editor == null)
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                // The current Editor is passed on when it is a PolygonOverlayEditor, and null is
                // passed otherwise. The editor is built once and keeps the UTM zone and hemisphere
                // of that moment.
                _thumbviewEditor = new PolygonOverlayEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this, Editor as PolygonOverlayEditor);
            }
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            SetCacheThumbview(thumb);
            return thumb;
        }

        private static Brush createFillBrush(Color color, PolygonFillMode mode)
        {
            Brush brush;
            switch (mode)
            {
                case PolygonFillMode.Hatch:
                    // Each 8 by 8 tile holds one diagonal line drawn with a 1-unit pen. Absolute
                    // viewport units keep the tile size fixed however large the polygon is.
                    brush = new DrawingBrush(new GeometryDrawing(null, new Pen(new SolidColorBrush(color), 1),
                        new LineGeometry(new Point(0, 8), new Point(8, 0))))
                    {
                        TileMode = TileMode.Tile,
                        Viewport = new Rect(0, 0, 8, 8),
                        ViewportUnits = BrushMappingMode.Absolute
                    };
                    break;
                case PolygonFillMode.Dots:
                    // Each tile holds a dot of radius 1.5 at its centre. The viewbox is fixed to
                    // the full tile, so the dot keeps its size and spacing instead of being
                    // stretched to the dot's own bounds.
                    brush = new DrawingBrush(new GeometryDrawing(new SolidColorBrush(color), null,
                        new EllipseGeometry(new Point(4, 4), 1.5, 1.5)))
                    {
                        TileMode = TileMode.Tile,
                        Viewport = new Rect(0, 0, 8, 8),
                        Viewbox = new Rect(0, 0, 8, 8),
                        ViewportUnits = BrushMappingMode.Absolute,
                        ViewboxUnits = BrushMappingMode.Absolute
                    };
                    break;
                // Solid, and any other mode, fills with a plain colour.
                default:
                    brush = new SolidColorBrush(color);
                    break;
            }
            // The brush is frozen because FillBrush caches and shares it.
            brush.Freeze();
            return brush;
        }
    }
}
