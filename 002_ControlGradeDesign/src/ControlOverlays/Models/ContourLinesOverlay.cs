/*
 * Traces the contour lines of a surface grid and keeps them as this overlay's polylines, one value
 * per vertex equal to that contour's level. CalculateContours picks the surface under BasePoint,
 * then calls TraceContours, which runs marching squares once per level over the grid's cell
 * centres. TraceContours collects one or two segments per cell, each running between two cell-edge
 * keys. joinSegments chains segments that share a key, and crossing turns each key into an
 * interpolated point. The inherited Vertices, PolylineIndices and Values lists are refilled
 * together, and the label list is rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A contour-line guide: the contours of the surface under the base point, at every level
    /// that lies a whole number of vertical intervals from the start elevation. Each contour is a
    /// polyline whose vertex values are its elevation.
    /// </summary>
    [DataContract]
    public class ContourLinesOverlay : PolylineOverlay, IHasElevationLayers
    {
        /// <summary>
        /// At most this many levels are traced, so a tiny interval cannot stall the program.
        /// </summary>
        public const int MAX_LEVELS = 1000;

        private Point _basePoint;
        private double _startElevation;
        /// <summary>
        /// Starts at 1; the constructor and the setter both ignore values that are not positive, so
        /// the interval stays above zero.
        /// </summary>
        private double _verticalInterval = 1;
        private ContourLabelType _labelType = ContourLabelType.Altitude;
        private double _textSize = 8;
        private int _labelDecimalPlaces = 1;
        /// <summary>
        /// A cache of labels, one per polyline in PolylineIndices order, filled only by
        /// updateLabels.
        /// </summary>
        private readonly List<ContourLabel> _labels = new List<ContourLabel>();

        public ContourLinesOverlay()
            : base("Contour lines")
        {
            // The base polyline's angle, distance and slope annotations are turned off for
            // contours.
            ShowAngles = false;
            ShowDistances = false;
            ShowSlopes = false;
            LinkedToSurfaces = true;
            OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(VerticalInterval), nameof(LabelType), nameof(TextSize));
        }

        public ContourLinesOverlay(LayerVariablesCollection elevations, Point basePoint, double startElevation, double verticalInterval)
            : this()
        {
            ElevationLayers = elevations;
            _basePoint = basePoint;
            _startElevation = startElevation;
            // A non-positive interval leaves the default of 1 in place.
            if (verticalInterval > 0)
            {
                _verticalInterval = verticalInterval;
            }
            // Runs at once; if no active surface has an elevation at basePoint, the overlay starts
            // with no contours.
            CalculateContours();
        }

        #region Properties

        /// <summary>
        /// The contours are those of the surface found at this point.
        /// </summary>
        [DataMember]
        public Point BasePoint
        {
            get => _basePoint;
            set => setValue(ref _basePoint, value);
        }

        [DataMember]
        public double StartElevation
        {
            get => _startElevation;
            set => setValue(ref _startElevation, value);
        }

        [DataMember]
        public double VerticalInterval
        {
            get => _verticalInterval;
            set
            {
                if (value > 0)
                {
                    setValue(ref _verticalInterval, value);
                }
            }
        }

        [DataMember]
        public ContourLabelType LabelType
        {
            get => _labelType;
            set => setValue(ref _labelType, value);
        }

        /// <summary>
        /// Label text size in points.
        /// </summary>
        [DataMember]
        public double TextSize
        {
            get => _textSize;
            set => setValue(ref _textSize, value);
        }

        [DataMember]
        public int LabelDecimalPlaces
        {
            get => _labelDecimalPlaces;
            // Negative counts are clamped to 0, so the format string built in GetLabelText is at
            // least "F0".
            set => setValue(ref _labelDecimalPlaces, Math.Max(0, value));
        }

        /// <summary>
        /// One label at the middle of each contour.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyList<ContourLabel> Labels
        {
            get
            {
                // The labels are rebuilt lazily, only when their count no longer matches the
                // polyline count.
                if (_labels.Count != PolylineIndices.Count)
                {
                    updateLabels();
                }
                return _labels;
            }
        }

        [XmlIgnore]
        public int ContourLinesCount => PolylineIndices.Count;

        [XmlIgnore]
        public int ContourPointsCount => Vertices.Count;

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Contour lines guide" : $"Contour lines guide \"{DisplayName}\"";

        #endregion

        /// <summary>
        /// The text of a label for the chosen label type.
        /// </summary>
        public string GetLabelText(ContourLabel label, int lineIndex)
        {
            switch (LabelType)
            {
                case ContourLabelType.Altitude:
                    // The elevation gets a fixed-point format; for example, LabelDecimalPlaces 2
                    // passes "F2".
                    return label.Elevation.FormatAsChosenLengthUnits("F" + LabelDecimalPlaces);
                case ContourLabelType.LineIndex:
                    // Line numbers are shown one-based, so index 0 is labelled "1".
                    return (lineIndex + 1).ToString();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Traces the contours again from the surface under the base point. Nothing changes when
        /// no active surface lies under it.
        /// </summary>
        public bool CalculateContours()
        {
            // Takes the first active real surface that has a value at BasePoint; layers of other
            // types are skipped, and a null ElevationLayers gives no surface.
            var surface = ElevationLayers?.OfType<ElevationLayerVariables>()
                .FirstOrDefault(l => l.IsActiveRealSurface && l.GetElevation(BasePoint) != null);
            var gridLayer = surface?.GridLayer;
            // Returns false before clearing anything, so the existing contours stay as they were.
            if (gridLayer?.Grid == null || VerticalInterval <= 0)
            {
                return false;
            }

            var lines = TraceContours(gridLayer.Grid, gridLayer.Envelope, gridLayer.NullValue, StartElevation, VerticalInterval);

            // The inherited lists are cleared together so that polyline starts, vertices and
            // values stay aligned.
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            OriginalLines.Clear();
            foreach (var (level, points) in lines)
            {
                // Chains of fewer than two points cannot form a line and are dropped.
                if (points.Count < 2)
                {
                    continue;
                }
                // Each entry is the offset of a polyline's first vertex; for example, chains of 5
                // and 3 points give offsets 0 and 5 over 8 vertices.
                PolylineIndices.Add(Vertices.Count);
                Vertices.AddRange(points);
                // Every vertex of a contour carries the same value, its level.
                Values.AddRange(points.Select(p => (double?)level));
            }
            UtmZone = gridLayer.UtmZone;
            UtmNs = gridLayer.UtmNS;
            // The labels are rebuilt before the change notifications are raised, so they match the
            // new polylines.
            updateLabels();
            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof(ContourLinesCount));
            OnPropertyChanged(nameof(ContourPointsCount));
            return true;
        }

        private void updateLabels()
        {
            _labels.Clear();
            for (var i = 0; i < PolylineIndices.Count; i++)
            {
                var points = GetPolylinePoints(i);
                if (points == null || points.Count < 2)
                {
                    // A polyline of fewer than two points gets only its elevation; its point and
                    // angle keep their defaults.
                    _labels.Add(new ContourLabel { Elevation = GetVertexValue(PolylineIndices[i]) ?? 0 });
                    continue;
                }
                // The label sits halfway along the middle segment. With 5 points, middle is 2, so
                // the label goes between points 1 and 2; with 2 points it goes between points 0
                // and 1.
                var middle = points.Count / 2;
                var p1 = points[middle - 1];
                var p2 = points[middle];
                // Atan2 gives the segment direction, converted to degrees in the range -180 to
                // 180.
                var angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / Math.PI;
                _labels.Add(new ContourLabel
                {
                    Elevation = GetVertexValue(PolylineIndices[i]) ?? 0,
                    LabelPoint = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2),
                    LabelAngle = angle
                });
            }
        }

        /// <summary>
        /// Marching squares over the cell centres of a grid (indexed [column, row], row 0 at the top
        /// of the envelope): for each level, the crossing of every cell edge is interpolated and the
        /// pieces are joined into polylines. Cells with a null corner are left out, so contours stop
        /// at data gaps and edges.
        /// </summary>
        public static List<(double Level, List<Point> Points)> TraceContours(double[,] grid, Rect envelope, double nullValue,
            double startElevation, double verticalInterval)
        {
            var result = new List<(double, List<Point>)>();
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            // A grid needs at least 2×2 values to form one cell.
            if (columns < 2 || rows < 2 || verticalInterval <= 0)
            {
                return result;
            }
            // Each grid value is treated as the centre of a cell. For example, an envelope 100
            // wide with 50 columns gives cells 2 wide, and the first centre is at X + 1.
            var cellWidth = envelope.Width / columns;
            var cellHeight = envelope.Height / rows;

            var min = double.MaxValue;
            var max = double.MinValue;
            foreach (var v in grid)
            {
                if (v == nullValue || double.IsNaN(v))
                {
                    continue;
                }
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            // min stays above max only when every value is null or NaN.
            if (min > max)
            {
                return result;
            }

            // Levels are start + k × interval, for every k whose level lies within [min, max].
            // With min 12.3, max 17.8, start 10 and interval 2: first = ceil(1.15) = 2 and last =
            // floor(3.9) = 3, giving levels 14 and 16.
            var first = Math.Ceiling((min - startElevation) / verticalInterval);
            var last = Math.Floor((max - startElevation) / verticalInterval);
            if (last - first + 1 > MAX_LEVELS)
            {
                // Only the lowest MAX_LEVELS levels are traced.
                last = first + MAX_LEVELS - 1;
            }

            // Row 0 is at the top of the envelope, so Y falls as r grows. With height 100 and 50
            // rows, row 0 sits at envelope.Y + 99.
            Point position(int c, int r) => new Point(envelope.X + (c + 0.5) * cellWidth, envelope.Y + envelope.Height - (r + 0.5) * cellHeight);
            bool isNull(double v) => v == nullValue || double.IsNaN(v);

            // Each level gets its own edge-point cache, so cells that share an edge get exactly
            // the same crossing point, and their segments chain.
            for (var k = first; k <= last; k++)
            {
                var level = startElevation + k * verticalInterval;
                // An edge is keyed by its first corner and direction: 2 * (r * columns + c) for
                // the edge to the right, + 1 for the edge downwards.
                var edgePoints = new Dictionary<long, Point>();
                var segments = new List<(long A, long B)>();

                // For example, with 10 columns the rightward edge from corner (3,2) has key 2 × 23
                // = 46, and the downward edge has key 47; crossing decodes 46 / 2 = 23 back into c
                // = 3, r = 2.
                long horizontal(int c, int r) => 2L * ((long)r * columns + c);
                long vertical(int c, int r) => 2L * ((long)r * columns + c) + 1;

                Point crossing(long key)
                {
                    if (edgePoints.TryGetValue(key, out var p))
                    {
                        return p;
                    }
                    var corner = key / 2;
                    var c1 = (int)(corner % columns);
                    var r1 = (int)(corner / columns);
                    var c2 = key % 2 == 0 ? c1 + 1 : c1;
                    var r2 = key % 2 == 0 ? r1 : r1 + 1;
                    var v1 = grid[c1, r1];
                    var v2 = grid[c2, r2];
                    // Linear interpolation: with v1 10, v2 14 and level 11, t = 0.25. An edge
                    // whose corners lie on opposite sides of the level gives a t between 0 and 1.
                    // Equal corners fall back to the midpoint.
                    var t = v2 == v1 ? 0.5 : (level - v1) / (v2 - v1);
                    var p1 = position(c1, r1);
                    var p2 = position(c2, r2);
                    p = new Point(p1.X + t * (p2.X - p1.X), p1.Y + t * (p2.Y - p1.Y));
                    edgePoints[key] = p;
                    return p;
                }

                for (var r = 0; r < rows - 1; r++)
                {
                    for (var c = 0; c < columns - 1; c++)
                    {
                        // a is the top-left corner, b top-right, d bottom-left and e bottom-right,
                        // because row r + 1 lies below row r.
                        var a = grid[c, r];
                        var b = grid[c + 1, r];
                        var d = grid[c, r + 1];
                        var e = grid[c + 1, r + 1];
                        // A cell with any null corner adds no segment, so a contour ends at a gap.
                        if (isNull(a) || isNull(b) || isNull(d) || isNull(e))
                        {
                            continue;
                        }
                        // Each corner at or above the level sets a bit: a = 8, b = 4, e = 2, d =
                        // 1. For example, only d above gives 1, a left–bottom segment. 0 and 15
                        // mean all four corners are on one side.
                        var index = (a >= level ? 8 : 0) | (b >= level ? 4 : 0) | (e >= level ? 2 : 0) | (d >= level ? 1 : 0);
                        if (index == 0 || index == 15)
                        {
                            continue;
                        }
                        var top = horizontal(c, r);
                        var bottom = horizontal(c, r + 1);
                        var left = vertical(c, r);
                        var right = vertical(c + 1, r);
                        // Saddle cells (5 and 10) are settled by the mean of the four corners. If
                        // the centre is above, the two above corners are joined through the
                        // middle, and the segments cut off the two below corners.
                        var centreAbove = (a + b + d + e) / 4 >= level;
                        switch (index)
                        {
                            // Complementary cases differ only in which side is above, so they add
                            // the same segment; a segment's direction carries no meaning.
                            case 1: case 14: segments.Add((left, bottom)); break;
                            case 2: case 13: segments.Add((bottom, right)); break;
                            case 3: case 12: segments.Add((left, right)); break;
                            case 4: case 11: segments.Add((top, right)); break;
                            case 6: case 9: segments.Add((top, bottom)); break;
                            case 7: case 8: segments.Add((left, top)); break;
                            case 5:
                                // top-right and bottom-left above
                                if (centreAbove)
                                {
                                    segments.Add((left, top));
                                    segments.Add((bottom, right));
                                }
                                else
                                {
                                    segments.Add((top, right));
                                    segments.Add((left, bottom));
                                }
                                break;
                            case 10:
                                // top-left and bottom-right above
                                if (centreAbove)
                                {
                                    segments.Add((top, right));
                                    segments.Add((left, bottom));
                                }
                                else
                                {
                                    segments.Add((left, top));
                                    segments.Add((bottom, right));
                                }
                                break;
                        }
                    }
                }

                foreach (var chain in joinSegments(segments))
                {
                    // Keys become points through crossing, which reuses the points already cached
                    // for this level.
                    result.Add((level, chain.Select(crossing).ToList()));
                }
            }
            return result;
        }

        /// <summary>
        /// Joins segments that share an edge into chains of edge keys (a closed contour repeats its
        /// first key at the end).
        /// </summary>
        private static IEnumerable<List<long>> joinSegments(List<(long A, long B)> segments)
        {
            // Maps each edge key to the segments that touch it. A key shared by two segments links
            // them, and a key touched by only one segment is the end of an open chain.
            var byEdge = new Dictionary<long, List<int>>();
            for (var i = 0; i < segments.Count; i++)
            {
                foreach (var key in new[] { segments[i].A, segments[i].B })
                {
                    if (!byEdge.TryGetValue(key, out var list))
                    {
                        byEdge[key] = list = new List<int>(2);
                    }
                    list.Add(i);
                }
            }

            // Marks segments already placed, so each segment ends up in exactly one chain.
            var used = new bool[segments.Count];
            // The other end of a segment, given the end it was reached from.
            long next(int segment, long from) => segments[segment].A == from ? segments[segment].B : segments[segment].A;
            int? unusedAt(long key)
            {
                foreach (var s in byEdge[key])
                {
                    if (!used[s])
                    {
                        return s;
                    }
                }
                return null;
            }

            for (var i = 0; i < segments.Count; i++)
            {
                if (used[i])
                {
                    continue;
                }
                used[i] = true;
                var chain = new LinkedList<long>();
                chain.AddLast(segments[i].A);
                chain.AddLast(segments[i].B);
                // forwards from B
                var key = segments[i].B;
                // Walks forwards until no unused segment touches the end. On a closed loop the
                // walk comes back to A and adds it again, and there it stops, because both
                // segments at A are used.
                while (unusedAt(key) is int s)
                {
                    used[s] = true;
                    key = next(s, key);
                    chain.AddLast(key);
                }
                // backwards from A
                key = segments[i].A;
                // Walks backwards from A, adding keys in front, so that the finished chain reads
                // in one direction.
                while (unusedAt(key) is int s)
                {
                    used[s] = true;
                    key = next(s, key);
                    chain.AddFirst(key);
                }
                // Chains are yielded lazily; the used flags carry over from one chain to the next.
                yield return chain.ToList();
            }
        }
    }
}
