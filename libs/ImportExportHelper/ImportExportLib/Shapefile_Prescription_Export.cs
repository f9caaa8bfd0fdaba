using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using ImportExportLib.DotSpatial;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes a prescription map: a polygon shapefile (with its .prj) of a surface classified into
    /// zones, one feature per zone with the columns "Zone", "Rate", "From", "To" and "Area" (m²).
    /// A zone's polygon is made of the rectangles of its cells, joined row by row.
    /// </summary>
    public class Shapefile_Prescription_Export
    {
        /// <summary>
        /// One class of the surface's values: the cells from From up to (not including) To, the
        /// last zone including its To; the rate the display applies there.
        /// </summary>
        public class ZoneInfo
        {
            public int Zone { get; set; }

            public double From { get; set; }

            public double To { get; set; }

            /// <summary>
            /// Square metres.
            /// </summary>
            public double Area { get; set; }

            public double Rate { get; set; }
        }

        public static string DefaultExtension => "shp";

        public static string DefaultFileDialogFilter => "Prescription shapefiles (*.shp)|*.shp";

        public List<ZoneInfo> Zones { get; set; }

        /// <summary>
        /// Joins each connected area smaller than minimumZoneSize to the neighbouring zone it shares
        /// most of its edge with.
        /// </summary>
        public bool removeSmallZones { get; set; }

        /// <summary>
        /// Square metres.
        /// </summary>
        public double minimumZoneSize { get; set; }

        /// <summary>
        /// What the last Export left out; the file was written.
        /// </summary>
        public string Warning { get; private set; }

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// The breaks between classes, within the surface's value range and in ascending order.
        /// Manual breaks can't be worked out, so they start as equal intervals.
        /// </summary>
        public static List<double> FindClassBreaks(RasterStoreFast raster, ClassificationMethods method, double intervalForStdDev,
            int numClassesForEqualInterval, int numClassesForEqualArea)
        {
            var breaks = new List<double>();
            var statistics = raster?.ZStatistics;
            if (statistics == null || statistics.Count == 0 || !(statistics.Range > 0))
            {
                return breaks;
            }

            switch (method)
            {
                case ClassificationMethods.StandardDeviation:
                    {
                        // E.g. mean 10, deviation 2, interval 1: breaks at 6, 8, 10, 12, 14 within the range.
                        var step = intervalForStdDev * statistics.StandardDeviation;
                        if (!(step > 0))
                        {
                            break;
                        }
                        var first = Math.Ceiling((statistics.Minimum - statistics.Mean) / step);
                        for (var k = first; statistics.Mean + k * step < statistics.Maximum; k++)
                        {
                            var value = statistics.Mean + k * step;
                            if (value > statistics.Minimum)
                            {
                                breaks.Add(value);
                            }
                        }
                        break;
                    }
                case ClassificationMethods.EqualArea:
                    {
                        var sorted = values(raster).OrderBy(v => v).ToList();
                        for (int i = 1; i < numClassesForEqualArea; i++)
                        {
                            var value = sorted[(int)((long)sorted.Count * i / numClassesForEqualArea)];
                            if (value > statistics.Minimum && (breaks.Count == 0 || value > breaks[breaks.Count - 1]))
                            {
                                breaks.Add(value);
                            }
                        }
                        break;
                    }
                default:
                    {
                        // E.g. 0 to 10 in 4 classes: breaks at 2.5, 5 and 7.5.
                        for (int i = 1; i < numClassesForEqualInterval; i++)
                        {
                            breaks.Add(statistics.Minimum + statistics.Range * i / numClassesForEqualInterval);
                        }
                        break;
                    }
            }
            return breaks;
        }

        /// <summary>
        /// The zones between the surface's minimum, the breaks and its maximum, numbered from 1, each
        /// with its area and, as its rate, the mean of its values (0 where it holds no cell).
        /// </summary>
        public static ObservableCollection<ZoneInfo> CreateZones(RasterStoreFast raster, ObservableCollection<double> breaks)
        {
            var zones = new ObservableCollection<ZoneInfo>();
            var statistics = raster?.ZStatistics;
            if (statistics == null || statistics.Count == 0)
            {
                return zones;
            }

            var limits = new List<double> { statistics.Minimum };
            limits.AddRange((breaks ?? new ObservableCollection<double>()).Where(b => b > statistics.Minimum && b < statistics.Maximum).OrderBy(b => b));
            limits.Add(statistics.Maximum);
            for (int i = 0; i + 1 < limits.Count; i++)
            {
                zones.Add(new ZoneInfo { Zone = i + 1, From = limits[i], To = limits[i + 1] });
            }

            var sums = new double[zones.Count];
            var counts = new int[zones.Count];
            foreach (var value in values(raster))
            {
                var zone = zoneOf(zones, value);
                sums[zone] += value;
                counts[zone]++;
            }
            for (int i = 0; i < zones.Count; i++)
            {
                zones[i].Area = counts[i] * raster.CellArea;
                zones[i].Rate = counts[i] > 0 ? sums[i] / counts[i] : 0;
            }
            return zones;
        }

        /// <summary>
        /// Writes the zones of the first surface; false, with Error set, when there is no surface or
        /// zone, no cell falls in a zone, or writing fails.
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            Warning = null;
            Error = null;
            var raster = ExportHelpers.WithGrid(rasters).FirstOrDefault();
            if (raster == null)
            {
                Error = "There is no surface to export.";
                return false;
            }
            if (Zones == null || !Zones.Any())
            {
                Error = "There are no zones to export.";
                return false;
            }

            try
            {
                var classes = classify(raster);
                progressChangedEventHandler.Report(20);
                if (removeSmallZones && minimumZoneSize > 0)
                {
                    joinSmallAreas(classes, raster.CellArea, minimumZoneSize, cancellationToken);
                }
                progressChangedEventHandler.Report(60);

                var set = new FeatureSet(FeatureType.Polygon);
                set.DataTable.Columns.Add("Zone", typeof(int));
                set.DataTable.Columns.Add("Rate", typeof(double));
                set.DataTable.Columns.Add("From", typeof(double));
                set.DataTable.Columns.Add("To", typeof(double));
                set.DataTable.Columns.Add("Area", typeof(double));
                var rectangles = rectanglesOf(classes, Zones.Count);
                var leftOut = new List<int>();
                for (int i = 0; i < Zones.Count; i++)
                {
                    if (!rectangles[i].Any())
                    {
                        leftOut.Add(Zones[i].Zone);
                        continue;
                    }
                    var polygons = rectangles[i].Select(r => new Polygon(corners(raster, r))).ToArray();
                    var feature = set.AddFeature(new MultiPolygon(polygons));
                    feature.DataRow["Zone"] = Zones[i].Zone;
                    feature.DataRow["Rate"] = Zones[i].Rate;
                    feature.DataRow["From"] = Zones[i].From;
                    feature.DataRow["To"] = Zones[i].To;
                    feature.DataRow["Area"] = rectangles[i].Sum(r => (r.x1 - r.x0) * (r.y1 - r.y0)) * raster.CellArea;
                }
                if (set.DataTable.Rows.Count == 0)
                {
                    Error = "No cell of the surface falls in a zone.";
                    return false;
                }

                (utmZone, utmNs) = ExportHelpers.Zone(utmZone, utmNs, new[] { raster });
                set.Projection = utmZone.IsUtmZone() ? DotSpatialHelpers.GetUTMProjectionInfo(utmZone, utmNs) : null;
                set.SaveAs(filename, true);
                progressChangedEventHandler.Report(100);
                if (leftOut.Any())
                {
                    Warning = "The file holds no area of zone " + string.Join(", ", leftOut) + ".";
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                Error = "The export was cancelled.";
                return false;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }

        private static IEnumerable<double> values(RasterStore raster)
        {
            var grid = raster.GetGrid();
            foreach (var value in grid)
            {
                if (value != raster.NullValue && !double.IsNaN(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// The index of the zone holding the value: the first whose To is above it, else the last.
        /// </summary>
        private static int zoneOf(IList<ZoneInfo> zones, double value)
        {
            for (int i = 0; i < zones.Count - 1; i++)
            {
                if (value < zones[i].To)
                {
                    return i;
                }
            }
            return zones.Count - 1;
        }

        /// <summary>
        /// The zone index of every cell, -1 where it holds no value or lies outside every zone.
        /// </summary>
        private int[,] classify(RasterStoreFast raster)
        {
            var grid = raster.GetGrid();
            var classes = new int[raster.ColumnCount, raster.RowCount];
            var low = Zones.Min(z => z.From);
            var high = Zones.Max(z => z.To);
            for (int x = 0; x < raster.ColumnCount; x++)
            {
                for (int y = 0; y < raster.RowCount; y++)
                {
                    var value = grid[x, y];
                    classes[x, y] = value == raster.NullValue || double.IsNaN(value) || value < low || value > high ? -1 : zoneOf(Zones, value);
                }
            }
            return classes;
        }

        /// <summary>
        /// Gives every connected area (cells of one zone touching by a side) smaller than minimumArea
        /// the zone it shares most cell sides with, smallest area first, until no such area has a
        /// neighbouring zone. Areas of one zone that come to touch count as one from then on.
        /// </summary>
        private static void joinSmallAreas(int[,] classes, double cellArea, double minimumArea, CancellationToken cancellationToken)
        {
            int columns = classes.GetLength(0), rows = classes.GetLength(1);
            var steps = new[] { (1, 0), (0, 1), (-1, 0), (0, -1) };

            // Label the connected areas.
            var label = new int[columns, rows];
            var zoneOfArea = new List<int>();
            var cells = new List<long>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    label[x, y] = -1;
                }
            }
            for (int startX = 0; startX < columns; startX++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int startY = 0; startY < rows; startY++)
                {
                    if (classes[startX, startY] < 0 || label[startX, startY] >= 0)
                    {
                        continue;
                    }
                    int id = zoneOfArea.Count, zone = classes[startX, startY];
                    zoneOfArea.Add(zone);
                    cells.Add(0);
                    var queue = new Queue<(int x, int y)>();
                    queue.Enqueue((startX, startY));
                    label[startX, startY] = id;
                    while (queue.Count > 0)
                    {
                        var (x, y) = queue.Dequeue();
                        cells[id]++;
                        foreach (var (dx, dy) in steps)
                        {
                            int nx = x + dx, ny = y + dy;
                            if (nx >= 0 && ny >= 0 && nx < columns && ny < rows && label[nx, ny] < 0 && classes[nx, ny] == zone)
                            {
                                label[nx, ny] = id;
                                queue.Enqueue((nx, ny));
                            }
                        }
                    }
                }
            }

            // Cell sides shared between neighbouring areas.
            var shared = Enumerable.Range(0, zoneOfArea.Count).Select(_ => new Dictionary<int, int>()).ToList();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (label[x, y] < 0)
                    {
                        continue;
                    }
                    foreach (var (dx, dy) in steps.Take(2))
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx < columns && ny < rows && label[nx, ny] >= 0 && label[nx, ny] != label[x, y])
                        {
                            addShared(shared, label[x, y], label[nx, ny], 1);
                        }
                    }
                }
            }

            var into = Enumerable.Range(0, zoneOfArea.Count).ToArray();
            var bySize = new SortedSet<(long cells, int id)>(Enumerable.Range(0, zoneOfArea.Count).Select(i => (cells[i], i)));
            while (bySize.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (size, small) = bySize.Min;
                if (size * cellArea >= minimumArea)
                {
                    break;
                }
                bySize.Remove(bySize.Min);
                if (shared[small].Count == 0)
                {
                    continue;
                }
                var target = shared[small].OrderByDescending(n => n.Value).ThenBy(n => n.Key).First().Key;
                bySize.Remove((cells[target], target));
                absorb(shared, cells, into, target, small);
                // Areas of the target's zone now touching it are the same area.
                foreach (var same in shared[target].Keys.Where(k => zoneOfArea[k] == zoneOfArea[target]).ToList())
                {
                    bySize.Remove((cells[same], same));
                    absorb(shared, cells, into, target, same);
                }
                bySize.Add((cells[target], target));
            }

            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (label[x, y] >= 0)
                    {
                        var id = label[x, y];
                        while (into[id] != id)
                        {
                            id = into[id];
                        }
                        classes[x, y] = zoneOfArea[id];
                    }
                }
            }
        }

        private static void addShared(List<Dictionary<int, int>> shared, int a, int b, int sides)
        {
            shared[a][b] = shared[a].TryGetValue(b, out var ab) ? ab + sides : sides;
            shared[b][a] = shared[b].TryGetValue(a, out var ba) ? ba + sides : sides;
        }

        /// <summary>
        /// Makes area source part of area target.
        /// </summary>
        private static void absorb(List<Dictionary<int, int>> shared, List<long> cells, int[] into, int target, int source)
        {
            into[source] = target;
            cells[target] += cells[source];
            foreach (var (neighbour, sides) in shared[source].ToList())
            {
                shared[neighbour].Remove(source);
                if (neighbour != target)
                {
                    addShared(shared, target, neighbour, sides);
                }
            }
            shared[target].Remove(source);
            shared[source].Clear();
        }

        /// <summary>
        /// Per zone, rectangles of cells [x0, x1) x [y0, y1) covering its cells: runs along each row,
        /// a run joined to the one above when both span the same columns.
        /// </summary>
        private static List<(int x0, int x1, int y0, int y1)>[] rectanglesOf(int[,] classes, int zoneCount)
        {
            int columns = classes.GetLength(0), rows = classes.GetLength(1);
            var result = Enumerable.Range(0, zoneCount).Select(_ => new List<(int x0, int x1, int y0, int y1)>()).ToArray();
            var open = new Dictionary<(int x0, int x1, int zone), int>();
            for (int y = 0; y <= rows; y++)
            {
                var runs = new HashSet<(int x0, int x1, int zone)>();
                for (int x = 0; y < rows && x < columns;)
                {
                    var zone = classes[x, y];
                    int end = x + 1;
                    while (end < columns && classes[end, y] == zone)
                    {
                        end++;
                    }
                    if (zone >= 0)
                    {
                        runs.Add((x, end, zone));
                    }
                    x = end;
                }
                foreach (var run in open.Keys.Where(k => !runs.Contains(k)).ToList())
                {
                    result[run.zone].Add((run.x0, run.x1, open[run], y));
                    open.Remove(run);
                }
                foreach (var run in runs.Where(r => !open.ContainsKey(r)))
                {
                    open[run] = y;
                }
            }
            return result;
        }

        private static IEnumerable<Coordinate> corners(RasterStoreFast raster, (int x0, int x1, int y0, int y1) cells)
        {
            double west = raster.Envelope.X, north = raster.Envelope.Y + raster.Envelope.Height;
            double left = west + cells.x0 * raster.CellWidth, right = west + cells.x1 * raster.CellWidth;
            double top = north - cells.y0 * raster.CellHeight, bottom = north - cells.y1 * raster.CellHeight;
            return new[] { new Coordinate(left, top), new Coordinate(right, top), new Coordinate(right, bottom), new Coordinate(left, bottom) };
        }
    }
}
