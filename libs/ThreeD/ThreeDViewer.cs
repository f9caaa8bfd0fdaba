using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace ThreeD
{
    /// <summary>
    /// A 3-D view of terrain grids, flat planes and small models. Scene coordinates are world
    /// (UTM) coordinates less SceneOrigin. The camera is set from outside; the viewer turns screen
    /// points into world points (picking) and works out grid line spacing for the view width.
    /// </summary>
    public class ThreeDViewer : UserControl
    {
        public enum CameraTypes
        {
            Orthographic,
            Perspective
        }

        private const double PERSPECTIVE_FIELD_OF_VIEW = 45;
        private const int REFERENCE_GRID_LINES_PER_VIEW = 10;

        public static readonly DependencyProperty CameraTypeProperty =
            DependencyProperty.Register(nameof(CameraType), typeof(CameraTypes), typeof(ThreeDViewer),
                new PropertyMetadata(CameraTypes.Perspective, (d, e) => ((ThreeDViewer)d).onCameraTypeChanged()));

        // The name a model was added under, kept on the model itself.
        private static readonly DependencyProperty ModelNameProperty =
            DependencyProperty.RegisterAttached("ModelName", typeof(string), typeof(ThreeDViewer));

        private readonly HelixViewport3D _viewport;
        private readonly Model3DGroup _planes = new Model3DGroup();
        private readonly Model3DGroup _referenceGrid = new Model3DGroup();
        private readonly Model3DGroup _grids = new Model3DGroup();
        private readonly Model3DGroup _models = new Model3DGroup();
        private readonly List<Grid3d> _gridList = new List<Grid3d>();

        private double _cameraViewWidth = 100;
        private double _zScale = 1;
        private bool _referenceGridLines3d = true;
        private Color _referenceGridLinesColor = Colors.Gray;
        private Color _referenceGridTextColor = Colors.Black;
        private bool _mouseInteractionIsEnabled = true;
        private double _referenceGridSpacing;

        public ThreeDViewer()
        {
            _viewport = new HelixViewport3D();
            Content = _viewport;

            var scene = new Model3DGroup();
            scene.Children.Add(new AmbientLight(Color.FromRgb(160, 160, 160)));
            scene.Children.Add(new DirectionalLight(Color.FromRgb(110, 110, 110), new Vector3D(-0.3, -0.4, -1)));
            // Drawn in this order: the flat planes lie under everything else.
            scene.Children.Add(_planes);
            scene.Children.Add(_referenceGrid);
            scene.Children.Add(_grids);
            scene.Children.Add(_models);
            _viewport.Children.Add(new ModelVisual3D { Content = scene });

            _viewport.Camera = createCamera(CameraType, new Point3D(0, 0, 100), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0));
        }

        #region camera

        public CameraTypes CameraType
        {
            get => (CameraTypes)GetValue(CameraTypeProperty);
            set => SetValue(CameraTypeProperty, value);
        }

        /// <summary>
        /// The renderer's viewport the scene is shown in.
        /// </summary>
        public HelixViewport3D Viewport => _viewport;

        public Point3D CameraPosition
        {
            get => _viewport.Camera.Position;
            set => _viewport.Camera.Position = value;
        }

        public Vector3D CameraLookDirection
        {
            get => _viewport.Camera.LookDirection;
            set => _viewport.Camera.LookDirection = value;
        }

        public Vector3D CameraUpDirection
        {
            get => _viewport.Camera.UpDirection;
            set => _viewport.Camera.UpDirection = value;
        }

        /// <summary>
        /// Width of the view in scene units; the orthographic camera shows exactly this width. It
        /// also sets the grid line spacing.
        /// </summary>
        public double CameraViewWidth
        {
            get => _cameraViewWidth;
            set
            {
                _cameraViewWidth = value;
                if (_viewport.Camera is OrthographicCamera orthographicCamera)
                    orthographicCamera.Width = value;
                updateReferenceGrid();
            }
        }

        /// <summary>
        /// When off, the renderer moves no camera with the mouse; the owner does.
        /// </summary>
        public bool MouseInteractionIsEnabled
        {
            get => _mouseInteractionIsEnabled;
            set
            {
                _mouseInteractionIsEnabled = value;
            }
        }

        private void onCameraTypeChanged()
        {
            var camera = _viewport.Camera;
            _viewport.Camera = createCamera(CameraType, camera.Position, camera.LookDirection, camera.UpDirection);
        }

        private ProjectionCamera createCamera(CameraTypes cameraType, Point3D position, Vector3D lookDirection, Vector3D upDirection)
        {
            if (cameraType == CameraTypes.Orthographic)
            {
                return new OrthographicCamera(position, lookDirection, upDirection, _cameraViewWidth);
            }

            return new PerspectiveCamera(position, lookDirection, upDirection, PERSPECTIVE_FIELD_OF_VIEW);
        }

        #endregion

        #region scene

        /// <summary>
        /// The world (UTM) point at the scene's origin.
        /// </summary>
        public Point SceneOrigin { get; set; }

        /// <summary>
        /// Vertical exaggeration of the grids.
        /// </summary>
        public double ZScale
        {
            get => _zScale;
            set
            {
                _zScale = value;
                foreach (var grid in _gridList)
                    grid.ZScale = value;
                updateReferenceGrid(true);
            }
        }

        /// <summary>
        /// Shows the given grids in place of the ones shown before.
        /// </summary>
        public void AddGrids(params Grid3d[] grids)
        {
            _grids.Children.Clear();
            _gridList.Clear();
            foreach (var grid in grids.Where(g => g != null))
            {
                grid.ZScale = _zScale;
                _gridList.Add(grid);
                _grids.Children.Add(grid.Model);
            }

            updateReferenceGrid(true);
        }

        /// <summary>
        /// Removes every grid, plane and model.
        /// </summary>
        public void ClearScene()
        {
            _planes.Children.Clear();
            _grids.Children.Clear();
            _models.Children.Clear();
            _gridList.Clear();
            updateReferenceGrid(true);
        }

        /// <summary>
        /// Adds a model of the triangles given by indices into positions (scene coordinates),
        /// with brush on the front faces and backBrush, when given, on the back faces. A model
        /// added before under the same name is removed.
        /// </summary>
        public GeometryModel3D AddModel(Point3D[] positions, int[] indices, Brush brush, Brush backBrush, string name)
        {
            var model = new GeometryModel3D
            {
                Geometry = new MeshGeometry3D
                {
                    Positions = new Point3DCollection(positions ?? new Point3D[0]),
                    TriangleIndices = new Int32Collection(indices ?? new int[0])
                },
                Material = brush != null ? new DiffuseMaterial(brush) : null,
                BackMaterial = backBrush != null ? new DiffuseMaterial(backBrush) : null
            };

            addNamed(_models, model, name);
            return model;
        }

        /// <summary>
        /// Moves the model's vertices to positions, keeping its triangles; a brush, when given,
        /// replaces its front material. A model not in the scene is added.
        /// </summary>
        public GeometryModel3D UpdateModel(GeometryModel3D model, Point3D[] positions, Brush brush)
        {
            if (model == null)
                return null;

            if (!(model.Geometry is MeshGeometry3D mesh))
            {
                mesh = new MeshGeometry3D();
                model.Geometry = mesh;
            }

            mesh.Positions = new Point3DCollection(positions ?? new Point3D[0]);
            if (brush != null)
                model.Material = new DiffuseMaterial(brush);

            if (!isInScene(model))
                _models.Children.Add(model);

            return model;
        }

        /// <summary>
        /// Gives the model's front faces the brush.
        /// </summary>
        public GeometryModel3D UpdateModel(GeometryModel3D model, Brush brush)
        {
            if (model != null)
                model.Material = brush != null ? new DiffuseMaterial(brush) : null;
            return model;
        }

        /// <summary>
        /// Takes the model out of the scene; null or a model not shown does nothing.
        /// </summary>
        public void RemoveModel(GeometryModel3D model)
        {
            if (model == null)
                return;

            _models.Children.Remove(model);
            _planes.Children.Remove(model);
        }

        /// <summary>
        /// Same as RemoveModel.
        /// </summary>
        public void DeleteModel(GeometryModel3D model)
        {
            RemoveModel(model);
        }

        /// <summary>
        /// Creates a level rectangle (scene coordinates) at height z and adds it under the grids.
        /// See CreateFlatPlane.
        /// </summary>
        public GeometryModel3D AddFlatPlane(Rect rect, double z, Brush brush, string name)
        {
            var plane = CreateFlatPlane(rect, z, brush, name);
            addNamed(_planes, plane, name);
            return plane;
        }

        /// <summary>
        /// A level rectangle (scene coordinates) at height z, facing up, without adding it. Its
        /// material is a MaterialGroup holding the brush, so more layers can be added to it; its
        /// texture coordinates run from the north-west corner (0, 0) to the south-east (1, 1).
        /// </summary>
        public GeometryModel3D CreateFlatPlane(Rect rect, double z, Brush brush, string name)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection
                {
                    new Point3D(rect.Left, rect.Top, z),
                    new Point3D(rect.Right, rect.Top, z),
                    new Point3D(rect.Right, rect.Bottom, z),
                    new Point3D(rect.Left, rect.Bottom, z)
                },
                TextureCoordinates = new PointCollection
                {
                    new Point(0, 1),
                    new Point(1, 1),
                    new Point(1, 0),
                    new Point(0, 0)
                },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            };

            var material = new MaterialGroup();
            if (brush != null)
                material.Children.Add(new DiffuseMaterial(brush));

            var plane = new GeometryModel3D { Geometry = mesh, Material = material };
            plane.SetValue(ModelNameProperty, name);
            return plane;
        }

        public void ForceRedraw()
        {
            InvalidateVisual();
            _viewport.Viewport.InvalidateVisual();
        }

        private void addNamed(Model3DGroup group, GeometryModel3D model, string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                if (!model.IsFrozen)
                    model.SetValue(ModelNameProperty, name);

                foreach (var sameName in _models.Children.Concat(_planes.Children)
                             .Where(m => m != model && (string)m.GetValue(ModelNameProperty) == name).ToList())
                {
                    _models.Children.Remove(sameName);
                    _planes.Children.Remove(sameName);
                }
            }

            group.Children.Add(model);
        }

        private bool isInScene(Model3D model)
        {
            return _models.Children.Contains(model) || _planes.Children.Contains(model) || _grids.Children.Contains(model);
        }

        #endregion

        #region picking

        /// <summary>
        /// The world point of the terrain (or, where there is none, of a flat plane) under the
        /// screen point, with its true height; null when the point hits neither.
        /// </summary>
        public Point3D? Get3dPoint(Point screenPoint)
        {
            var viewportPoint = TranslatePoint(screenPoint, _viewport.Viewport);
            var gridModels = new HashSet<Model3D>(_gridList.Select(g => g.Model));
            Point3D? gridHit = null;
            Point3D? planeHit = null;

            VisualTreeHelper.HitTest(_viewport.Viewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult meshResult)
                {
                    var isGrid = gridModels.Contains(meshResult.ModelHit);
                    if (isGrid || (planeHit == null && _planes.Children.Contains(meshResult.ModelHit)))
                    {
                        var positions = meshResult.MeshHit.Positions;
                        var p1 = positions[meshResult.VertexIndex1];
                        var p2 = positions[meshResult.VertexIndex2];
                        var p3 = positions[meshResult.VertexIndex3];
                        var hit = new Point3D(
                            (p1.X * meshResult.VertexWeight1) + (p2.X * meshResult.VertexWeight2) + (p3.X * meshResult.VertexWeight3),
                            (p1.Y * meshResult.VertexWeight1) + (p2.Y * meshResult.VertexWeight2) + (p3.Y * meshResult.VertexWeight3),
                            (p1.Z * meshResult.VertexWeight1) + (p2.Z * meshResult.VertexWeight2) + (p3.Z * meshResult.VertexWeight3));

                        if (isGrid)
                        {
                            gridHit = hit;
                            return HitTestResultBehavior.Stop;
                        }

                        planeHit = hit;
                    }
                }

                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(viewportPoint));

            var scenePoint = gridHit ?? planeHit;
            if (scenePoint == null)
                return null;

            return new Point3D(scenePoint.Value.X + SceneOrigin.X, scenePoint.Value.Y + SceneOrigin.Y, scenePoint.Value.Z);
        }

        /// <summary>
        /// The world position (X, Y) under the screen point: on the terrain where it is hit,
        /// otherwise where the view ray meets the level of the lowest grid. A ray that never
        /// comes down to that level gives the camera's own position.
        /// </summary>
        public Point Get2dPointIn3D(Point screenPoint)
        {
            var hit = Get3dPoint(screenPoint);
            if (hit.HasValue)
                return new Point(hit.Value.X, hit.Value.Y);

            var level = _gridList.Count > 0 ? _gridList.Min(g => g.ZMin) : 0;
            getRay(screenPoint, out var origin, out var direction);

            if (Math.Abs(direction.Z) > 1e-12)
            {
                var t = (level - origin.Z) / direction.Z;
                if (t >= 0)
                {
                    var point = origin + (direction * t);
                    return new Point(point.X + SceneOrigin.X, point.Y + SceneOrigin.Y);
                }
            }

            return new Point(CameraPosition.X + SceneOrigin.X, CameraPosition.Y + SceneOrigin.Y);
        }

        /// <summary>
        /// The view ray through a screen point, in scene coordinates.
        /// </summary>
        private void getRay(Point screenPoint, out Point3D origin, out Vector3D direction)
        {
            var camera = _viewport.Camera;
            var width = Math.Max(1, ActualWidth);
            var height = Math.Max(1, ActualHeight);
            var x = (2 * screenPoint.X / width) - 1;
            var y = 1 - (2 * screenPoint.Y / height);

            var look = camera.LookDirection;
            look.Normalize();
            var right = Vector3D.CrossProduct(look, camera.UpDirection);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, look);
            up.Normalize();

            if (camera is OrthographicCamera orthographicCamera)
            {
                var halfWidth = orthographicCamera.Width / 2;
                var halfHeight = halfWidth * height / width;
                origin = camera.Position + (right * (x * halfWidth)) + (up * (y * halfHeight));
                direction = look;
                return;
            }

            var fieldOfView = camera is PerspectiveCamera perspectiveCamera ? perspectiveCamera.FieldOfView : PERSPECTIVE_FIELD_OF_VIEW;
            var halfViewWidth = Math.Tan(fieldOfView * Math.PI / 360);
            var halfViewHeight = halfViewWidth * height / width;
            origin = camera.Position;
            direction = look + (right * (x * halfViewWidth)) + (up * (y * halfViewHeight));
            direction.Normalize();
        }

        #endregion

        #region grid lines

        /// <summary>
        /// Distance between grid lines for the view width: 1, 2 or 5 times a power of ten, about
        /// a tenth of the width (10 for a view 100 wide).
        /// </summary>
        public double GridLinesSpacing
        {
            get
            {
                var raw = _cameraViewWidth / REFERENCE_GRID_LINES_PER_VIEW;
                if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0)
                    return 100;

                var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
                var fraction = raw / magnitude;
                var nice = fraction < 1.5 ? 1 : fraction < 3.5 ? 2 : fraction < 7.5 ? 5 : 10;
                return nice * magnitude;
            }
        }

        /// <summary>
        /// The world (UTM) area the grids cover, widened to whole multiples of GridLinesSpacing so
        /// lines fall on round coordinates; empty without grids.
        /// </summary>
        public Rect GridLinesExtent
        {
            get
            {
                if (_gridList.Count == 0)
                    return Rect.Empty;

                var extent = Rect.Empty;
                foreach (var grid in _gridList)
                {
                    extent.Union(new Rect(
                        new Point(grid.Extent.MinX + SceneOrigin.X, grid.Extent.MinY + SceneOrigin.Y),
                        new Point(grid.Extent.MaxX + SceneOrigin.X, grid.Extent.MaxY + SceneOrigin.Y)));
                }

                var spacing = GridLinesSpacing;
                var minX = Math.Floor(extent.Left / spacing) * spacing;
                var minY = Math.Floor(extent.Top / spacing) * spacing;
                var maxX = Math.Ceiling(extent.Right / spacing) * spacing;
                var maxY = Math.Ceiling(extent.Bottom / spacing) * spacing;
                return new Rect(new Point(minX, minY), new Point(maxX, maxY));
            }
        }

        /// <summary>
        /// Whether the viewer draws the grid lines into the scene itself, level with the top of
        /// the highest grid as shown and labelled with their world coordinates. Off, the owner
        /// draws them.
        /// </summary>
        public bool ReferenceGridLines3d
        {
            get => _referenceGridLines3d;
            set
            {
                _referenceGridLines3d = value;
                updateReferenceGrid(true);
            }
        }

        public Color ReferenceGridLinesColor
        {
            get => _referenceGridLinesColor;
            set
            {
                _referenceGridLinesColor = value;
                updateReferenceGrid(true);
            }
        }

        public Color ReferenceGridTextColor
        {
            get => _referenceGridTextColor;
            set
            {
                _referenceGridTextColor = value;
                updateReferenceGrid(true);
            }
        }

        /// <summary>
        /// Redraws the scene's grid lines when they are on and the spacing (or, with force, the
        /// scene) changed.
        /// </summary>
        private void updateReferenceGrid(bool force = false)
        {
            var spacing = GridLinesSpacing;
            if (!force && spacing == _referenceGridSpacing)
                return;

            _referenceGridSpacing = spacing;
            _referenceGrid.Children.Clear();
            if (!_referenceGridLines3d || _gridList.Count == 0)
                return;

            var extent = GridLinesExtent;
            var z = _gridList.Max(g => ((g.ZMax - g.ZMin) * g.ZScale) + g.ZMin + g.ZOffset);
            var halfWidth = spacing / 100;
            var lineBrush = new SolidColorBrush(_referenceGridLinesColor);
            var lines = new MeshGeometry3D();

            // Each line is a thin level strip; labels are written at the south and west ends.
            for (var x = extent.Left; x <= extent.Right + (spacing / 2); x += spacing)
            {
                addStrip(lines, new Point(x - halfWidth - SceneOrigin.X, extent.Top - SceneOrigin.Y), new Point(x + halfWidth - SceneOrigin.X, extent.Bottom - SceneOrigin.Y), z);
                _referenceGrid.Children.Add(createLabel(x, new Point(x - SceneOrigin.X, extent.Top - SceneOrigin.Y - (spacing / 4)), z, spacing));
            }

            for (var y = extent.Top; y <= extent.Bottom + (spacing / 2); y += spacing)
            {
                addStrip(lines, new Point(extent.Left - SceneOrigin.X, y - halfWidth - SceneOrigin.Y), new Point(extent.Right - SceneOrigin.X, y + halfWidth - SceneOrigin.Y), z);
                _referenceGrid.Children.Add(createLabel(y, new Point(extent.Left - SceneOrigin.X - (spacing / 2), y - SceneOrigin.Y), z, spacing));
            }

            _referenceGrid.Children.Add(new GeometryModel3D(lines, new DiffuseMaterial(lineBrush)));
        }

        private static void addStrip(MeshGeometry3D mesh, Point min, Point max, double z)
        {
            var start = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(min.X, min.Y, z));
            mesh.Positions.Add(new Point3D(max.X, min.Y, z));
            mesh.Positions.Add(new Point3D(max.X, max.Y, z));
            mesh.Positions.Add(new Point3D(min.X, max.Y, z));
            foreach (var index in new[] { 0, 1, 2, 0, 2, 3 })
                mesh.TriangleIndices.Add(start + index);
        }

        /// <summary>
        /// A level label of the coordinate value, centred on the point, a quarter spacing high.
        /// </summary>
        private GeometryModel3D createLabel(double value, Point center, double z, double spacing)
        {
            var text = new FormattedText(value.ToString("0.##", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, new SolidColorBrush(_referenceGridTextColor), 1.0);
            var drawing = new GeometryDrawing(new SolidColorBrush(_referenceGridTextColor), null,
                text.BuildGeometry(new Point(0, 0)));
            var height = spacing / 4;
            var width = text.Height > 0 ? height * text.Width / text.Height : height;

            var plane = CreateFlatPlane(new Rect(center.X - (width / 2), center.Y - (height / 2), width, height), z,
                new DrawingBrush(drawing) { Stretch = Stretch.Uniform }, null);
            return plane;
        }

        #endregion
    }
}
