using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes the first surface as a binary STL mesh: two triangles for each square of four
    /// neighbouring cell centres that all hold a value. Coordinates are metres from the south-west
    /// corner of the surface and its lowest point (STL holds 32-bit floats, too coarse for UTM
    /// values).
    /// </summary>
    public class STL_Export
    {
        /// <summary>
        /// 1 to 100: the share of the cells' rows and columns kept, in percent of the triangle count
        /// (e.g. 25 keeps every second row and column).
        /// </summary>
        public double TriangulationQuality { get; set; } = 100;

        /// <summary>
        /// Writes at 1:1000, so 1 m of ground is 1 mm (0.001 units) in the file.
        /// </summary>
        public bool MillimeterScale { get; set; }

        /// <summary>
        /// Closes the surface into a solid: walls down from its edges and a flat bottom 1 m below
        /// its lowest point.
        /// </summary>
        public bool CloseSolid { get; set; }

        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Writes the file; false, with Error set, when the surface gives no triangle or writing
        /// fails. Markers and lines are not written (STL holds triangles only).
        /// </summary>
        public bool Export(string filename, RasterStoreFast[] rasters, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> drainLinework = null, IEnumerable<LineworkPath> boundaries = null, int utmZone = 0, string utmNs = null,
            ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            Error = null;
            var raster = ExportHelpers.WithGrid(rasters).FirstOrDefault();
            if (raster == null)
            {
                Error = "There is no surface to export.";
                return false;
            }

            try
            {
                var triangles = triangulate(raster, cancellationToken);
                if (triangles.Count == 0)
                {
                    Error = "The surface has no four neighbouring cells with values to make a triangle from.";
                    return false;
                }
                progressChangedEventHandler.Report(50);

                var minZ = triangles.SelectMany(t => t).Min(v => v.z);
                if (CloseSolid)
                {
                    triangles = closeSolid(triangles, minZ - 1);
                    minZ -= 1;
                }

                var scale = MillimeterScale ? 0.001 : 1.0;
                using (var writer = new BinaryWriter(File.Create(filename)))
                {
                    var header = new byte[80];
                    System.Text.Encoding.ASCII.GetBytes("Surface " + (raster.RasterName ?? string.Empty)).Take(80).ToArray().CopyTo(header, 0);
                    writer.Write(header);
                    writer.Write((uint)triangles.Count);
                    foreach (var triangle in triangles)
                    {
                        var points = triangle.Select(v => ((v.x - raster.Envelope.X) * scale, (v.y - raster.Envelope.Y) * scale, (v.z - minZ) * scale)).ToArray();
                        var normal = unitNormal(points[0], points[1], points[2]);
                        writer.Write((float)normal.x);
                        writer.Write((float)normal.y);
                        writer.Write((float)normal.z);
                        foreach (var (x, y, z) in points)
                        {
                            writer.Write((float)x);
                            writer.Write((float)y);
                            writer.Write((float)z);
                        }
                        writer.Write((ushort)0);
                    }
                }
                progressChangedEventHandler.Report(100);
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

        /// <summary>
        /// Counter-clockwise (seen from above) triangles over the kept cell centres.
        /// </summary>
        private List<(double x, double y, double z)[]> triangulate(RasterStoreFast raster, CancellationToken cancellationToken)
        {
            var grid = raster.GetGrid();
            var quality = Math.Max(1, Math.Min(100, TriangulationQuality));
            var step = Math.Max(1, (int)Math.Round(Math.Sqrt(100 / quality)));
            var columns = Enumerable.Range(0, (raster.ColumnCount + step - 1) / step).Select(i => i * step).ToList();
            var rows = Enumerable.Range(0, (raster.RowCount + step - 1) / step).Select(i => i * step).ToList();

            (double x, double y, double z)? vertex(int column, int row)
            {
                var z = grid[column, row];
                if (z == raster.NullValue || double.IsNaN(z))
                {
                    return null;
                }
                var centre = RasterMorphs.GridPoint2UTM(grid, raster.Envelope, column, row);
                return (centre.X, centre.Y, z);
            }

            var triangles = new List<(double x, double y, double z)[]>();
            for (int j = 0; j + 1 < rows.Count; j++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int i = 0; i + 1 < columns.Count; i++)
                {
                    // Rows run north to south, so (i, j + 1) lies south of (i, j).
                    var northWest = vertex(columns[i], rows[j]);
                    var northEast = vertex(columns[i + 1], rows[j]);
                    var southWest = vertex(columns[i], rows[j + 1]);
                    var southEast = vertex(columns[i + 1], rows[j + 1]);
                    if (northWest == null || northEast == null || southWest == null || southEast == null)
                    {
                        continue;
                    }
                    triangles.Add(new[] { southWest.Value, southEast.Value, northEast.Value });
                    triangles.Add(new[] { southWest.Value, northEast.Value, northWest.Value });
                }
            }
            return triangles;
        }

        /// <summary>
        /// The surface with a flat bottom at baseZ (each top triangle mirrored, facing down) and a
        /// wall down from every edge that only one triangle uses.
        /// </summary>
        private static List<(double x, double y, double z)[]> closeSolid(List<(double x, double y, double z)[]> surface, double baseZ)
        {
            var result = new List<(double x, double y, double z)[]>(surface);
            var edgeUse = new Dictionary<((double, double), (double, double)), int>();
            foreach (var triangle in surface)
            {
                result.Add(new[] { down(triangle[0], baseZ), down(triangle[2], baseZ), down(triangle[1], baseZ) });
                for (int k = 0; k < 3; k++)
                {
                    var key = edgeKey(triangle[k], triangle[(k + 1) % 3]);
                    edgeUse[key] = edgeUse.TryGetValue(key, out var count) ? count + 1 : 1;
                }
            }
            foreach (var triangle in surface)
            {
                for (int k = 0; k < 3; k++)
                {
                    var a = triangle[k];
                    var b = triangle[(k + 1) % 3];
                    if (edgeUse[edgeKey(a, b)] != 1)
                    {
                        continue;
                    }
                    // a to b runs counter-clockwise round the top, so the outside is to its right.
                    result.Add(new[] { b, a, down(a, baseZ) });
                    result.Add(new[] { b, down(a, baseZ), down(b, baseZ) });
                }
            }
            return result;
        }

        private static (double x, double y, double z) down((double x, double y, double z) v, double baseZ)
        {
            return (v.x, v.y, baseZ);
        }

        private static ((double, double), (double, double)) edgeKey((double x, double y, double z) a, (double x, double y, double z) b)
        {
            var p = (a.x, a.y);
            var q = (b.x, b.y);
            return p.CompareTo(q) <= 0 ? (p, q) : (q, p);
        }

        private static (double x, double y, double z) unitNormal((double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) c)
        {
            double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
            double vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            return length > 0 ? (nx / length, ny / length, nz / length) : (0, 0, 0);
        }
    }
}
