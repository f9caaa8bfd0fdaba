using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using g3;

namespace MapLib
{
    /// <summary>
    /// Triangle meshes of elevation grids ([column, row], row 0 north). The grid nodes are spread
    /// over the envelope, the first and last columns and rows on its edges, and vertex
    /// coordinates are relative to an offset (the envelope's south-west corner for ToMesh).
    /// Triangles are turned counter-clockwise seen from above; nodes holding the null value (or
    /// NaN) get no vertex, and no triangle touches them.
    /// </summary>
    public static class MeshHelpers
    {
        // Triangles with a smaller plan area (square metres) draw as slivers.
        private const double MIN_TRIANGLE_AREA = 1e-6;

        /// <summary>
        /// Two triangles per grid cell. Returns the mesh and the offset its coordinates are
        /// relative to (the envelope's south-west corner).
        /// </summary>
        public static (DMesh3 mesh, Point offset) ToMesh(double[,] grid, Rect envelope, double nullValue)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            var mesh = new DMesh3();
            var offset = new Point(envelope.X, envelope.Y);
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            if (columns < 2 || rows < 2)
                return (mesh, offset);

            double stepX = envelope.Width / (columns - 1);
            double stepY = envelope.Height / (rows - 1);
            var vertexIds = new int[columns, rows];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    var z = grid[column, row];
                    vertexIds[column, row] = isNull(z, nullValue)
                        ? -1
                        : mesh.AppendVertex(new Vector3d(column * stepX, envelope.Height - row * stepY, z));
                }
            }

            for (int row = 0; row < rows - 1; row++)
            {
                for (int column = 0; column < columns - 1; column++)
                {
                    int northWest = vertexIds[column, row];
                    int northEast = vertexIds[column + 1, row];
                    int southWest = vertexIds[column, row + 1];
                    int southEast = vertexIds[column + 1, row + 1];
                    if (southWest >= 0 && southEast >= 0 && northEast >= 0)
                        mesh.AppendTriangle(southWest, southEast, northEast);
                    if (southWest >= 0 && northEast >= 0 && northWest >= 0)
                        mesh.AppendTriangle(southWest, northEast, northWest);
                }
            }

            return (mesh, offset);
        }

        /// <summary>
        /// A mesh of the grid with fewer triangles where the surface is smooth (a right-triangulated
        /// irregular network): right triangles are halved along their long side while the height
        /// at its midpoint, or at a midpoint of the halves below, lies more than maxError times
        /// the grid's height range off the straight line; where one is halved its neighbour is
        /// too, so the surface has no cracks. Next to null nodes the triangles stay at full
        /// resolution. Coordinates are relative to offset, like the
        /// mesh ToMesh made of the same grid and envelope; that mesh is returned unchanged when
        /// the grid has fewer than two nodes a side.
        /// </summary>
        public static DMesh3 SimplifyMeshMaxError(
            DMesh3 mesh,
            double maxError,
            Point offset,
            double[,] grid,
            Rect envelope,
            double nullValue,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken cancellationToken = default)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            if (columns < 2 || rows < 2)
                return mesh;

            // The grid is laid into a square lattice of 2^k + 1 nodes a side; nodes beyond the
            // grid count as null.
            int tileSize = 1;
            while (tileSize < Math.Max(columns - 1, rows - 1))
                tileSize *= 2;
            int size = tileSize + 1;

            var heights = new double[size * size];
            double zMin = double.MaxValue, zMax = double.MinValue;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double z = x < columns && y < rows ? grid[x, y] : double.NaN;
                    if (isNull(z, nullValue))
                    {
                        z = double.NaN;
                    }
                    else
                    {
                        zMin = Math.Min(zMin, z);
                        zMax = Math.Max(zMax, z);
                    }
                    heights[y * size + x] = z;
                }
            }

            double tolerance = zMax >= zMin ? maxError * (zMax - zMin) : 0;

            // Errors at each midpoint, the finest triangles first. A triangle's error includes
            // its children's, so a split forces the splits it depends on.
            var errors = new double[size * size];
            int numTriangles = tileSize * tileSize * 2 - 2;
            int numParentTriangles = numTriangles - tileSize * tileSize;
            int reportEvery = Math.Max(1, numTriangles / 100);
            for (int i = numTriangles - 1; i >= 0; i--)
            {
                if (i % reportEvery == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs((int)(90.0 * (numTriangles - i) / numTriangles), null));
                }

                getTriangle(i + 2, tileSize, out int ax, out int ay, out int bx, out int by);
                int mx = (ax + bx) >> 1;
                int my = (ay + by) >> 1;
                int middle = my * size + mx;
                double ha = heights[ay * size + ax];
                double hb = heights[by * size + bx];
                double hm = heights[middle];
                double error = double.IsNaN(ha) || double.IsNaN(hb) || double.IsNaN(hm)
                    ? double.PositiveInfinity
                    : Math.Abs((ha + hb) / 2 - hm);
                errors[middle] = Math.Max(errors[middle], error);

                if (i < numParentTriangles)
                {
                    int cx = mx + my - ay;
                    int cy = my + ax - mx;
                    int leftChild = ((ay + cy) >> 1) * size + ((ax + cx) >> 1);
                    int rightChild = ((by + cy) >> 1) * size + ((bx + cx) >> 1);
                    errors[middle] = Math.Max(errors[middle], Math.Max(errors[leftChild], errors[rightChild]));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            var result = new DMesh3();
            var vertexIds = new int[size * size];
            for (int i = 0; i < vertexIds.Length; i++)
                vertexIds[i] = -1;
            double stepX = envelope.Width / (columns - 1);
            double stepY = envelope.Height / (rows - 1);
            double originX = envelope.X - offset.X;
            double originY = envelope.Y - offset.Y + envelope.Height;

            int vertexId(int x, int y)
            {
                int index = y * size + x;
                if (vertexIds[index] < 0)
                    vertexIds[index] = result.AppendVertex(new Vector3d(originX + x * stepX, originY - y * stepY, heights[index]));
                return vertexIds[index];
            }

            void addTriangle(int ax, int ay, int bx, int by, int cx, int cy)
            {
                if (double.IsNaN(heights[ay * size + ax]) || double.IsNaN(heights[by * size + bx]) || double.IsNaN(heights[cy * size + cx]))
                    return;

                // Lattice rows run south, so the turn is checked on the lattice with y flipped.
                long turn = (long)(bx - ax) * (ay - cy) - (long)(ay - by) * (cx - ax);
                if (turn > 0)
                    result.AppendTriangle(vertexId(ax, ay), vertexId(bx, by), vertexId(cx, cy));
                else
                    result.AppendTriangle(vertexId(ax, ay), vertexId(cx, cy), vertexId(bx, by));
            }

            void processTriangle(int ax, int ay, int bx, int by, int cx, int cy)
            {
                int mx = (ax + bx) >> 1;
                int my = (ay + by) >> 1;
                if (Math.Abs(ax - cx) + Math.Abs(ay - cy) > 1 && errors[my * size + mx] > tolerance)
                {
                    processTriangle(cx, cy, ax, ay, mx, my);
                    processTriangle(bx, by, cx, cy, mx, my);
                }
                else
                {
                    addTriangle(ax, ay, bx, by, cx, cy);
                }
            }

            processTriangle(0, 0, tileSize, tileSize, tileSize, 0);
            processTriangle(tileSize, tileSize, 0, 0, 0, tileSize);

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));
            return result;
        }

        /// <summary>
        /// Removes the triangles whose plan area is below a millionth of a square metre, and the
        /// vertices left without a triangle.
        /// </summary>
        public static void RemoveVerySmallTriangles(DMesh3 mesh, CancellationToken cancellationToken = default)
        {
            if (mesh == null)
                return;

            var toRemove = new List<int>();
            foreach (var tID in mesh.TriangleIndices())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var t = mesh.GetTriangle(tID);
                var a = mesh.GetVertex(t.a);
                var b = mesh.GetVertex(t.b);
                var c = mesh.GetVertex(t.c);
                var area = Math.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) / 2;
                if (area < MIN_TRIANGLE_AREA)
                    toRemove.Add(tID);
            }

            foreach (var tID in toRemove)
                mesh.RemoveTriangle(tID, true);
        }

        /// <summary>
        /// The WPF geometry of the mesh, its vertices moved by offset and held within the tile
        /// (0, 0) to (width, height), with texture coordinates from 0 at the tile's west and north
        /// edges to 1 at its east and south edges. With relativeZ the heights are given above
        /// minZ, otherwise as they are.
        /// </summary>
        public static MeshGeometry3D CreateMeshGeometry3DFromDMesh(DMesh3 mesh, Point offset, double width, double height, double minZ, bool relativeZ)
        {
            var geometry = new MeshGeometry3D();
            if (mesh == null)
                return geometry;

            var positions = new Point3DCollection(mesh.VertexCount);
            var textureCoordinates = new PointCollection(mesh.VertexCount);
            var indices = new Int32Collection(mesh.TriangleCount * 3);
            var newIds = new Dictionary<int, int>(mesh.VertexCount);

            foreach (var vID in mesh.VertexIndices())
            {
                var v = mesh.GetVertex(vID);
                double x = Math.Min(width, Math.Max(0, v.x + offset.X));
                double y = Math.Min(height, Math.Max(0, v.y + offset.Y));
                double z = relativeZ ? v.z - minZ : v.z;
                newIds[vID] = positions.Count;
                positions.Add(new Point3D(x, y, z));
                textureCoordinates.Add(new Point(width > 0 ? x / width : 0, height > 0 ? 1 - y / height : 0));
            }

            foreach (var t in mesh.Triangles())
            {
                indices.Add(newIds[t.a]);
                indices.Add(newIds[t.b]);
                indices.Add(newIds[t.c]);
            }

            geometry.Positions = positions;
            geometry.TextureCoordinates = textureCoordinates;
            geometry.TriangleIndices = indices;
            return geometry;
        }

        /// <summary>
        /// The raster as a triangle mesh with a vertex at the centre of each non-null cell (see
        /// ToMesh); the vertices are relative to the returned offset, the centre of the south-west
        /// cell.
        /// </summary>
        public static (DMesh3 mesh, Point offset) ToMesh(this RasterStore raster)
        {
            var envelope = raster.Envelope;
            var cellWidth = raster.CellWidth;
            var cellHeight = raster.CellHeight;
            var cellCentres = new Rect(envelope.X + cellWidth / 2, envelope.Y + cellHeight / 2,
                Math.Max(0, envelope.Width - cellWidth), Math.Max(0, envelope.Height - cellHeight));
            return ToMesh(raster.GetGrid(), cellCentres, raster.NullValue);
        }

        /// <summary>
        /// The mean vertical distance (metres, that is cubic metres of earth per square metre)
        /// between the mesh, its vertices relative to offset, and the raster, over the raster's
        /// non-null cells whose centre lies under a triangle; 0 where there is none.
        /// </summary>
        public static double AverageDiffFromGridLayer(this DMesh3 mesh, Point offset, RasterStore raster,
            ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            var grid = raster?.GetGrid();
            if (mesh == null || grid == null || mesh.TriangleCount == 0)
                return 0;

            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            var envelope = raster.Envelope;
            double cellWidth = raster.CellWidth;
            double cellHeight = raster.CellHeight;
            double north = envelope.Y + envelope.Height;
            var counted = new bool[columns, rows];
            double sum = 0;
            long count = 0;
            int done = 0;
            int total = mesh.TriangleCount;
            int reportEvery = Math.Max(1, total / 100);

            foreach (var t in mesh.Triangles())
            {
                if (done++ % reportEvery == 0)
                {
                    canceller.ThrowIfCancellationRequested();
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs(done * 100 / total, null));
                }

                var a = mesh.GetVertex(t.a);
                var b = mesh.GetVertex(t.b);
                var c = mesh.GetVertex(t.c);
                double ax = a.x + offset.X, ay = a.y + offset.Y;
                double bx = b.x + offset.X, by = b.y + offset.Y;
                double cx = c.x + offset.X, cy = c.y + offset.Y;
                double det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (Math.Abs(det) < 1e-12)
                    continue;

                int firstColumn = Math.Max(0, (int)Math.Ceiling((Math.Min(ax, Math.Min(bx, cx)) - envelope.X) / cellWidth - 0.5));
                int lastColumn = Math.Min(columns - 1, (int)Math.Floor((Math.Max(ax, Math.Max(bx, cx)) - envelope.X) / cellWidth - 0.5));
                int firstRow = Math.Max(0, (int)Math.Ceiling((north - Math.Max(ay, Math.Max(by, cy))) / cellHeight - 0.5));
                int lastRow = Math.Min(rows - 1, (int)Math.Floor((north - Math.Min(ay, Math.Min(by, cy))) / cellHeight - 0.5));
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    double x = envelope.X + (column + 0.5) * cellWidth;
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        if (counted[column, row] || isNull(grid[column, row], raster.NullValue))
                            continue;

                        double y = north - (row + 0.5) * cellHeight;
                        double wa = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / det;
                        double wb = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / det;
                        double wc = 1 - wa - wb;
                        if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9)
                            continue;

                        counted[column, row] = true;
                        sum += Math.Abs(wa * a.z + wb * b.z + wc * c.z - grid[column, row]);
                        count++;
                    }
                }
            }

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));
            return count == 0 ? 0 : sum / count;
        }

        /// <summary>
        /// AverageDiffFromGridLayer over the grid layer's cells.
        /// </summary>
        public static double AverageDiffFromGridLayer(this DMesh3 mesh, Point offset, SerializableGridLayer gridLayer,
            ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            return mesh.AverageDiffFromGridLayer(offset, gridLayer?.ToRasterStore(), progressChanged, canceller);
        }

        /// <summary>
        /// Drapes the mesh, its vertices relative to offset, over a surface: each vertex takes the
        /// elevation getElevation gives at its UTM position. Vertices where it gives none are
        /// removed with their triangles. Returns the mesh, changed in place.
        /// </summary>
        public static DMesh3 SetMeshElevationsFrom(DMesh3 mesh, Point offset, Func<Point, double?> getElevation,
            ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            if (mesh == null)
                return null;

            var offSurface = new HashSet<int>();
            int done = 0;
            int total = Math.Max(1, mesh.VertexCount);
            int reportEvery = Math.Max(1, total / 100);
            foreach (var vID in mesh.VertexIndices().ToList())
            {
                if (done++ % reportEvery == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs(done * 100 / total, null));
                }

                var v = mesh.GetVertex(vID);
                var z = getElevation(new Point(offset.X + v.x, offset.Y + v.y));
                if (z.HasValue && !double.IsNaN(z.Value))
                    mesh.SetVertex(vID, new Vector3d(v.x, v.y, z.Value));
                else
                    offSurface.Add(vID);
            }

            if (offSurface.Count > 0)
            {
                foreach (var tID in mesh.TriangleIndices().ToList())
                {
                    var t = mesh.GetTriangle(tID);
                    if (offSurface.Contains(t.a) || offSurface.Contains(t.b) || offSurface.Contains(t.c))
                        mesh.RemoveTriangle(tID, false);
                }
                foreach (var vID in offSurface)
                    mesh.RemoveVertex(vID);
            }

            progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));
            return mesh;
        }

        private static bool isNull(double value, double nullValue) => double.IsNaN(value) || value == nullValue;

        /// <summary>
        /// The hypotenuse ends a and b of triangle id (2 and 3 are the two halves of the square;
        /// each further bit picks one half of the triangle before).
        /// </summary>
        private static void getTriangle(int id, int tileSize, out int ax, out int ay, out int bx, out int by)
        {
            int cx, cy;
            if ((id & 1) != 0)
            {
                ax = 0; ay = 0;
                bx = tileSize; by = tileSize;
                cx = tileSize; cy = 0;
            }
            else
            {
                ax = tileSize; ay = tileSize;
                bx = 0; by = 0;
                cx = 0; cy = tileSize;
            }

            while ((id >>= 1) > 1)
            {
                int mx = (ax + bx) >> 1;
                int my = (ay + by) >> 1;
                if ((id & 1) != 0)
                {
                    bx = ax; by = ay;
                    ax = cx; ay = cy;
                }
                else
                {
                    ax = bx; ay = by;
                    bx = cx; by = cy;
                }
                cx = mx; cy = my;
            }
        }
    }
}
