using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ThreeD
{
    /// <summary>
    /// A textured terrain mesh made from an elevation grid ([column, row], row 0 north). The grid
    /// nodes are spread over the whole extent, so the first and last columns and rows lie on its
    /// edges; cells holding the null value (or NaN) leave holes. Over the main texture lie
    /// secondary textures, drawn in the order of their index. Texture placement is given in
    /// fractions of the extent, measured from its west and north edges.
    /// </summary>
    public class Grid3d
    {
        private readonly double _nullValue;
        private readonly ScaleTransform3D _zScaleTransform = new ScaleTransform3D();
        private readonly MaterialGroup _material = new MaterialGroup();
        private readonly DiffuseMaterial _backgroundMaterial;
        private readonly SortedDictionary<int, TextureLayer> _secondaryTextures = new SortedDictionary<int, TextureLayer>();
        private TextureLayer _mainTexture;
        private double _mainTextureOpacity = 1;
        private Color _backgroundColor = Colors.White;
        private double _zScale = 1;

        // Heights are scaled about this level; the grid's ZMin until ReplaceMesh names another.
        private double _meshBaseZ;

        private sealed class TextureLayer
        {
            public BitmapSource Bitmap;
            public ImageBrush Brush;
            public DiffuseMaterial Material;
        }

        /// <param name="grid">Heights, [column, row] with row 0 at the north edge.</param>
        /// <param name="origin">The south-west corner in the scene.</param>
        /// <param name="size">Width and height of the extent in the scene.</param>
        /// <param name="nullValue">Cells holding this value have no height.</param>
        /// <param name="texture">The main texture over the whole extent, or null.</param>
        public Grid3d(double[,] grid, Point origin, Size size, double nullValue, BitmapSource texture)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            _nullValue = nullValue;
            GridSize = new Size(grid.GetLength(0), grid.GetLength(1));

            getZRange(grid, out var zMin, out var zMax);
            Extent = new Extent3d(origin.X, origin.X + size.Width, origin.Y, origin.Y + size.Height, zMin, zMax);
            _meshBaseZ = zMin;
            updateZScaleTransform();

            _backgroundMaterial = new DiffuseMaterial(new SolidColorBrush(_backgroundColor));
            Model = new GeometryModel3D
            {
                Geometry = createMesh(grid),
                Material = _material,
                Transform = _zScaleTransform
            };

            if (texture != null)
            {
                SetTexture(texture, 1, 1, 0, 0, 1);
            }
            else
            {
                rebuildMaterial();
            }
        }

        /// <summary>
        /// The model the viewer shows.
        /// </summary>
        public GeometryModel3D Model { get; }

        /// <summary>
        /// Where the scene's origin lies in the world (UTM), so scene coordinates stay small.
        /// </summary>
        public Point SceneOrigin { get; set; }

        public Extent3d Extent { get; private set; }

        public double ZMin => Extent.MinZ;

        public double ZMax => Extent.MaxZ;

        /// <summary>
        /// Columns and rows of the grid the mesh was made from.
        /// </summary>
        public Size GridSize { get; private set; }

        /// <summary>
        /// Vertical exaggeration; heights are stretched from the mesh's base level.
        /// </summary>
        public double ZScale
        {
            get => _zScale;
            set
            {
                _zScale = value;
                updateZScaleTransform();
            }
        }

        /// <summary>
        /// How far the shown surface lies above a surface scaled from ZMin. It is 0 unless
        /// ReplaceMesh gave a mesh with another base level: a height h is shown at
        /// (h - ZMin) * ZScale + ZMin + ZOffset.
        /// </summary>
        public double ZOffset => (_meshBaseZ - ZMin) * (1 - ZScale);

        /// <summary>
        /// The colour under the textures.
        /// </summary>
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                _backgroundColor = value;
                _backgroundMaterial.Brush = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// Sets the main texture. width and height are its size as fractions of the extent,
        /// offsetX and offsetY its distance from the west and north edges in the same fractions.
        /// An opacity below 0 keeps the opacity set before. A null bitmap removes the texture.
        /// </summary>
        public void SetTexture(BitmapSource bitmap, double width, double height, double offsetX, double offsetY, double opacity)
        {
            if (opacity >= 0)
                _mainTextureOpacity = opacity;

            _mainTexture = bitmap == null
                ? null
                : createLayer(bitmap, width, height, offsetX, offsetY, _mainTextureOpacity);
            rebuildMaterial();
        }

        /// <summary>
        /// Sets the secondary texture of the index, placed as in SetTexture. An opacity below 0
        /// keeps the layer's opacity (1 for a new layer). A null bitmap removes the layer.
        /// </summary>
        public void SetSecondaryTexture(int index, BitmapSource bitmap, double width, double height, double offsetX, double offsetY, double opacity)
        {
            if (bitmap == null)
            {
                if (_secondaryTextures.Remove(index))
                    rebuildMaterial();
                return;
            }

            if (opacity < 0)
            {
                opacity = _secondaryTextures.TryGetValue(index, out var old) ? old.Brush.Opacity : 1;
            }

            _secondaryTextures[index] = createLayer(bitmap, width, height, offsetX, offsetY, opacity);
            rebuildMaterial();
        }

        public void SetTextureOpacity(double opacity)
        {
            _mainTextureOpacity = opacity;
            if (_mainTexture != null)
                _mainTexture.Brush.Opacity = opacity;
        }

        /// <summary>
        /// Changes the opacity of an existing secondary texture; an index without one is ignored.
        /// </summary>
        public void SetSecondaryTextureOpacity(int index, double opacity)
        {
            if (_secondaryTextures.TryGetValue(index, out var layer))
                layer.Brush.Opacity = opacity;
        }

        /// <summary>
        /// Index and opacity of each secondary texture, by index.
        /// </summary>
        public List<(int index, double opacity)> GetSecondaryTextureOpacities()
        {
            return _secondaryTextures.Select(t => (t.Key, t.Value.Brush.Opacity)).ToList();
        }

        /// <summary>
        /// The textures by texture index: 0 is the main texture and n the secondary texture n - 1.
        /// </summary>
        public Dictionary<int, BitmapSource> GetTextures()
        {
            var textures = new Dictionary<int, BitmapSource>();
            if (_mainTexture != null)
                textures[0] = _mainTexture.Bitmap;
            foreach (var layer in _secondaryTextures)
                textures[layer.Key + 1] = layer.Value.Bitmap;
            return textures;
        }

        /// <summary>
        /// Shows a mesh made from grid over the same extent, keeping the textures. Its heights are
        /// scaled from zMin. ZMax grows to the highest height of fullGrid (the grid at full
        /// resolution), so views placed above the surface stay above it.
        /// </summary>
        public void ReplaceMesh(double[,] grid, double[,] fullGrid, double zMin)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            GridSize = new Size(grid.GetLength(0), grid.GetLength(1));
            Model.Geometry = createMesh(grid);
            _meshBaseZ = zMin;

            if (fullGrid != null)
            {
                getZRange(fullGrid, out _, out var fullZMax);
                if (fullZMax > Extent.MaxZ)
                    Extent = new Extent3d(Extent.MinX, Extent.MaxX, Extent.MinY, Extent.MaxY, Extent.MinZ, fullZMax);
            }

            updateZScaleTransform();
        }

        /// <summary>
        /// Shows the given mesh, made elsewhere in the coordinates of this grid, in place of the
        /// current one.
        /// </summary>
        public void SetMeshGeometryDirect(MeshGeometry3D meshGeometry)
        {
            Model.Geometry = meshGeometry;
        }

        private bool isNull(double value) => double.IsNaN(value) || value == _nullValue;

        private void getZRange(double[,] grid, out double zMin, out double zMax)
        {
            zMin = double.MaxValue;
            zMax = double.MinValue;
            foreach (var value in grid)
            {
                if (isNull(value))
                    continue;
                if (value < zMin)
                    zMin = value;
                if (value > zMax)
                    zMax = value;
            }

            if (zMin > zMax)
            {
                zMin = 0;
                zMax = 0;
            }
        }

        private void updateZScaleTransform()
        {
            _zScaleTransform.ScaleZ = _zScale;
            _zScaleTransform.CenterZ = _meshBaseZ;
        }

        /// <summary>
        /// Two triangles per cell between four grid nodes that all have heights, turned
        /// counter-clockwise seen from above. Texture coordinates run from 0 at the west and north
        /// edges to 1 at the east and south edges.
        /// </summary>
        private MeshGeometry3D createMesh(double[,] grid)
        {
            var mesh = new MeshGeometry3D();
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            if (columns < 2 || rows < 2)
                return mesh;

            var width = Extent.MaxX - Extent.MinX;
            var height = Extent.MaxY - Extent.MinY;
            var stepX = width / (columns - 1);
            var stepY = height / (rows - 1);

            var positions = new Point3DCollection();
            var textureCoordinates = new PointCollection();
            var indices = new Int32Collection();
            var vertexIds = new int[columns, rows];

            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    var z = grid[column, row];
                    if (isNull(z))
                    {
                        vertexIds[column, row] = -1;
                        continue;
                    }

                    vertexIds[column, row] = positions.Count;
                    positions.Add(new Point3D(Extent.MinX + column * stepX, Extent.MaxY - row * stepY, z));
                    textureCoordinates.Add(new Point((double)column / (columns - 1), (double)row / (rows - 1)));
                }
            }

            for (var row = 0; row < rows - 1; row++)
            {
                for (var column = 0; column < columns - 1; column++)
                {
                    var northWest = vertexIds[column, row];
                    var northEast = vertexIds[column + 1, row];
                    var southWest = vertexIds[column, row + 1];
                    var southEast = vertexIds[column + 1, row + 1];

                    if (southWest >= 0 && southEast >= 0 && northEast >= 0)
                    {
                        indices.Add(southWest);
                        indices.Add(southEast);
                        indices.Add(northEast);
                    }

                    if (southWest >= 0 && northEast >= 0 && northWest >= 0)
                    {
                        indices.Add(southWest);
                        indices.Add(northEast);
                        indices.Add(northWest);
                    }
                }
            }

            mesh.Positions = positions;
            mesh.TextureCoordinates = textureCoordinates;
            mesh.TriangleIndices = indices;
            return mesh;
        }

        /// <summary>
        /// The brush maps the texture coordinates as they are (absolute units), so a mesh with
        /// holes does not shift its textures.
        /// </summary>
        private static TextureLayer createLayer(BitmapSource bitmap, double width, double height, double offsetX, double offsetY, double opacity)
        {
            var brush = new ImageBrush(bitmap)
            {
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(offsetX, offsetY, Math.Max(0, width), Math.Max(0, height)),
                TileMode = TileMode.None,
                Stretch = Stretch.Fill,
                Opacity = opacity
            };

            return new TextureLayer
            {
                Bitmap = bitmap,
                Brush = brush,
                Material = new DiffuseMaterial(brush)
            };
        }

        private void rebuildMaterial()
        {
            _material.Children.Clear();
            _material.Children.Add(_backgroundMaterial);
            if (_mainTexture != null)
                _material.Children.Add(_mainTexture.Material);
            foreach (var layer in _secondaryTextures.Values)
                _material.Children.Add(layer.Material);
        }
    }
}
