using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using Mapper;
using Shapes;

namespace ControlOverlays
{
    /// <summary>
    /// Base of every map tool: binds a layer (a LayerVariables subclass) to the MapControl and
    /// routes the map's mouse and node events to the subclass while it is being edited or created.
    /// The tool's window comes from CreateControlWindow; whoever shows it hands it back through
    /// ControlWindow. Tool windows can bind to the editor's own properties.
    /// </summary>
    public abstract class OverlayEditor : NotifyPropertyChanged
    {
        #region Constants

        public const string START_NODE_NAME = "StartNode";
        public const string CENTER_NODE_NAME = "CenterNode";
        public const string ROTATION_NODE_NAME = "RotationNode";
        public const string WIDTH_NODE_NAME = "WidthNode";
        public const string RADIUS_NODE_NAME = "RadiusNode";

        public static readonly Color NODE_COLOR = Colors.Yellow;
        public static readonly Color NODE_COLOR_INACTIVE = Colors.LightGray;

        /// <summary>
        /// How close (in screen pixels) the cursor must come to a candidate point before the
        /// "insert node here" marker is shown.
        /// </summary>
        public const double POTENTIAL_NODE_VISIBILITY_DISTANCE = 20;

        /// <summary>
        /// The line thicknesses (pixels) offered for guides, thinnest first.
        /// </summary>
        public static readonly IReadOnlyList<double> LineThicknesses = new List<double> { 0.5, 1, 1.5, 2, 3, 4, 5, 6, 8, 10 };

        private static readonly SolidColorBrush _transparentBrush = createFrozenBrush(Color.FromArgb(0, 0, 0, 0));

        #endregion

        #region Fields

        /// <summary>
        /// Last edited value of each property, per data type, so a new tool starts with the values
        /// the user chose last time.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, object>> _lastEditedValues = new Dictionary<Type, Dictionary<string, object>>();
        private static readonly Dictionary<Type, HashSet<string>> _trackedProperties = new Dictionary<Type, HashSet<string>>();
        private static readonly object _cacheLock = new object();

        private readonly LayerVariables _layer;
        private OverlayEditMode _editMode = OverlayEditMode.None;
        private int _zIndex;

        /// <summary>
        /// True while the map events are routed to this editor.
        /// </summary>
        protected bool _active;

        /// <summary>
        /// True for an editor that only draws the layer (a print or thumbnail copy): the layer
        /// already had an editor, so this one neither takes the layer's Editor slot nor listens
        /// to its changes.
        /// </summary>
        protected bool _isPrintEditor;

        /// <summary>
        /// The control window while it is open (see <see cref="ControlWindow"/>).
        /// </summary>
        protected Window wx;

        #endregion

        #region Constructors

        protected OverlayEditor(MapControl mapper, LayerVariables layer)
            : this(mapper, layer, null)
        {
        }

        protected OverlayEditor(MapControl mapper, LayerVariables layer, OverlayEditor parentEditor)
        {
            MapControl = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _layer = layer;
            ParentEditor = parentEditor;
            if (layer == null)
            {
                return;
            }

            _isPrintEditor = layer.Editor != null && !ReferenceEquals(layer.Editor, this);
            if (!_isPrintEditor)
            {
                layer.Editor = this;
                layer.PropertyChanged += OnLayerPropertyChanged;
            }
        }

        #endregion

        #region Properties

        public static bool IsInUnitTest { get; } = AppDomain.CurrentDomain.GetAssemblies()
            .Any(a => a.FullName != null && (a.FullName.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || a.FullName.StartsWith("Microsoft.VisualStudio.TestPlatform", StringComparison.OrdinalIgnoreCase)));

        public LayerVariables Layer => _layer;

        /// <summary>
        /// The same layer as <see cref="Layer"/>, for editors that redeclare Layer with their own
        /// type.
        /// </summary>
        public LayerVariables Overlay => _layer;

        public MapControl MapControl { get; }

        /// <summary>
        /// The editor this one draws a copy for (thumbnails); null for the layer's own editor.
        /// </summary>
        public OverlayEditor ParentEditor { get; }

        public bool IsThumbviewEditor => ParentEditor != null;

        public Window ParentWindow => Window.GetWindow(MapControl) ?? Application.Current?.MainWindow;

        /// <summary>
        /// The shown control window of this editor (made by CreateControlWindow); it is let go when
        /// it closes.
        /// </summary>
        public Window ControlWindow
        {
            get => wx;
            set
            {
                if (ReferenceEquals(wx, value))
                {
                    return;
                }
                if (wx != null)
                {
                    wx.Closed -= onControlWindowClosed;
                }
                wx = value;
                if (wx != null)
                {
                    wx.Closed += onControlWindowClosed;
                }
            }
        }

        /// <summary>
        /// Where the user opened the editor on the map (for instance by a right-click), if anywhere.
        /// </summary>
        public Point? OpenFocusLocation { get; set; }

        /// <summary>
        /// Step of a multi-click creation (0 = waiting for the first click).
        /// </summary>
        public int CreateState { get; set; }

        private bool _isDraggingNode;
        public bool IsDraggingNode { get => _isDraggingNode; protected set => setValue(ref _isDraggingNode, value); }

        /// <summary>
        /// True once the node pressed last has actually moved.
        /// </summary>
        public bool WasNodeDragged { get; protected set; }

        /// <summary>
        /// Where the dragged vertex was before the drag, for the undo of the move.
        /// </summary>
        public Point? DragUndoPoint { get; set; }

        public virtual MappingCursorType CreateCursor => MappingCursorType.Default;

        public virtual MappingCursorType EditCursor => MappingCursorType.Default;

        public OverlayEditMode EditMode
        {
            get => _editMode;
            set
            {
                if (_editMode == value)
                {
                    return;
                }
                var previous = _editMode;
                _editMode = value;
                switch (value)
                {
                    case OverlayEditMode.None:
                        MapControl.TypeOfCursor = MappingCursorType.Default;
                        Deactivate();
                        break;
                    case OverlayEditMode.Edit:
                        MapControl.TypeOfCursor = EditCursor;
                        Activate();
                        break;
                    case OverlayEditMode.Create:
                        CreateState = 0;
                        MapControl.TypeOfCursor = CreateCursor;
                        Activate();
                        break;
                }
                ShowNodes(value == OverlayEditMode.Edit);
                OnEditModeChange(previous, value);
                onPropertyChanged(nameof(EditMode));
            }
        }

        public int ZIndex
        {
            get => _zIndex;
            set
            {
                if (_zIndex == value)
                {
                    return;
                }
                _zIndex = value;
                SetZIndex(_zIndex);
            }
        }

        #region Map layer names

        private string _layerKey => (_layer?.MapperId ?? GetType().Name) + (IsThumbviewEditor ? "_thumb" : string.Empty);

        public string MapperLayerNameNodes => _layerKey + "_Nodes";
        public string MapperLayerNameNodes2 => _layerKey + "_Nodes2";
        public string MapperLayerNameNodes3 => _layerKey + "_Nodes3";
        public string MapperLayerNameShapes => _layerKey + "_Shapes";
        public string MapperLayerNameShapes2 => _layerKey + "_Shapes2";
        public string MapperLayerNameShapes3 => _layerKey + "_Shapes3";
        public string MapperLayerNameShapes4 => _layerKey + "_Shapes4";
        public string MapperLayerNameShapes5 => _layerKey + "_Shapes5";
        public string MapperLayerNameShapes6 => _layerKey + "_Shapes6";

        private IEnumerable<string> _nodeLayerNames => new[] { MapperLayerNameNodes, MapperLayerNameNodes2, MapperLayerNameNodes3 };

        private IEnumerable<string> _shapeLayerNames => new[]
        {
            MapperLayerNameShapes, MapperLayerNameShapes2, MapperLayerNameShapes3,
            MapperLayerNameShapes4, MapperLayerNameShapes5, MapperLayerNameShapes6
        };

        #endregion

        #region Drawing style

        public static SolidColorBrush TransparentBrush => _transparentBrush;

        public Color MeasurementColor { get; set; } = Colors.Black;
        public double MeasurementThickness { get; set; } = 1;
        public DashStyle MeasurementDashStyle { get; set; } = DashStyles.Dash;
        public double MeasurementTextSize { get; set; } = 12;
        public Color MeasurementTextColor { get; set; } = Colors.Black;

        #endregion

        #endregion

        #region Abstract and virtual members

        /// <summary>
        /// Removes everything this editor drew from the map.
        /// </summary>
        public abstract void Clear();

        /// <summary>
        /// Draws (or redraws) the layer on the map.
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// Creates the tool window that edits the layer.
        /// </summary>
        public abstract Window CreateControlWindow();

        protected virtual void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(LayerVariables.IsActive):
                    if (Layer.IsActive)
                    {
                        Update();
                        UpdateOpacity();
                    }
                    else
                    {
                        Clear();
                    }
                    break;
                case nameof(LayerVariables.Opacity):
                    UpdateOpacity();
                    break;
            }
            cacheIfTracked(sender, args.PropertyName);
        }

        protected virtual void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
        }

        protected virtual void SetZIndex(int zIndex)
        {
            foreach (var name in _shapeLayerNames)
            {
                MapControl.SetLayerZIndex(name, zIndex);
            }
            foreach (var name in _nodeLayerNames)
            {
                MapControl.SetLayerZIndex(name, zIndex + 1);
            }
        }

        public virtual void ShowNodes(bool show)
        {
            MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, show ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Called when the layer is removed from the project.
        /// </summary>
        public virtual void OnDeleted()
        {
            EditMode = OverlayEditMode.None;
            Clear();
        }

        protected virtual void UpdateOpacity()
        {
            var opacity = Layer.Opacity / 100.0;
            foreach (var name in _shapeLayerNames.Concat(_nodeLayerNames))
            {
                MapControl.SetLayerOpacity(name, opacity);
            }
        }

        /// <summary>
        /// Routes the map's events to this editor; safe to call more than once.
        /// </summary>
        protected virtual void Activate()
        {
            if (_active)
            {
                return;
            }
            MapControl.OnMouseDownEvent += MapControl_MouseDownEvent;
            MapControl.OnMouseMoveEvent += MapControl_MouseMoveEvent;
            MapControl.OnMouseLeaveEvent += MapControl_OnMouseLeaveEvent;
            MapControl.ShapeMouseDown += MapControl_ShapeMouseDownEvent;
            MapControl.DraggablePointMouseDownEvent += MapControl_DraggablePointMouseDown;
            MapControl.DraggablePointDraggedEvent += MapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent += MapControl_DraggablePointMouseUpEvent;
            _active = true;
        }

        protected virtual void Deactivate()
        {
            if (!_active)
            {
                return;
            }
            MapControl.OnMouseDownEvent -= MapControl_MouseDownEvent;
            MapControl.OnMouseMoveEvent -= MapControl_MouseMoveEvent;
            MapControl.OnMouseLeaveEvent -= MapControl_OnMouseLeaveEvent;
            MapControl.ShapeMouseDown -= MapControl_ShapeMouseDownEvent;
            MapControl.DraggablePointMouseDownEvent -= MapControl_DraggablePointMouseDown;
            MapControl.DraggablePointDraggedEvent -= MapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent -= MapControl_DraggablePointMouseUpEvent;
            IsDraggingNode = false;
            _active = false;
        }

        #endregion

        #region Map event hooks

        protected virtual void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
        }

        protected virtual void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
        }

        protected virtual void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e)
        {
        }

        protected virtual void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
        }

        protected virtual void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            IsDraggingNode = true;
            WasNodeDragged = false;
        }

        protected virtual void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            WasNodeDragged = true;
        }

        protected virtual void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            IsDraggingNode = false;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Moves a vertex of the layer. While a node is being dragged (<paramref name="doLiteMove"/>)
        /// the layer is moved directly; the final move goes through the undoable
        /// <see cref="Commands.MoveVertex"/> command with the parameter
        /// (layer, vertex, feature 0, new point, false, point before the drag).
        /// </summary>
        public void MoveVertex(int index, double x, double y, bool doLiteMove = false)
        {
            if (index < 0 || !(Layer is IGeometryLayer geometryLayer))
            {
                return;
            }
            var point = new Point(x, y);
            if (!doLiteMove)
            {
                var parameters = Tuple.Create(Layer, index, 0, point, false, DragUndoPoint ?? point);
                if (Commands.MoveVertex.CanExecute(parameters, MapControl))
                {
                    Commands.MoveVertex.Execute(parameters, MapControl);
                    return;
                }
            }
            geometryLayer.MoveVertex(index, 0, point);
        }

        /// <summary>
        /// Map units (metres) covered by one screen pixel.
        /// </summary>
        public float GetPixelWidth() => GetPixelWidth(MapControl);

        public static float GetPixelWidth(MapControl mapControl)
        {
            var width = mapControl?.PixelSize.Width ?? 1.0;
            return double.IsNaN(width) || double.IsInfinity(width) || width <= 0 ? 1f : (float)width;
        }

        /// <summary>
        /// Converts a size in typographic points (1/72 inch) to device-independent units (1/96 inch).
        /// </summary>
        public static double PointsToUnits(double points) => points * 96.0 / 72.0;

        /// <summary>
        /// Index of the point nearest to <paramref name="location"/>, or -1 for no points; the
        /// distance is given in screen pixels.
        /// </summary>
        public int GetClosestPoint(Point location, IEnumerable<Point> points, out double distance)
        {
            distance = double.MaxValue;
            var result = -1;
            if (points == null)
            {
                return result;
            }
            var index = 0;
            foreach (var p in points)
            {
                var d = (p - location).Length;
                if (d < distance)
                {
                    distance = d;
                    result = index;
                }
                index++;
            }
            if (result >= 0)
            {
                distance /= GetPixelWidth();
            }
            return result;
        }

        /// <summary>
        /// Sets the named properties of <paramref name="data"/> to the values last edited on an
        /// object of the same type, and from now on remembers their changes.
        /// </summary>
        public static void InitializeProperties(object data, params string[] propertyNames)
        {
            if (data == null || propertyNames == null)
            {
                return;
            }
            var type = data.GetType();
            lock (_cacheLock)
            {
                if (!_trackedProperties.TryGetValue(type, out var tracked))
                {
                    _trackedProperties[type] = tracked = new HashSet<string>();
                }
                _lastEditedValues.TryGetValue(type, out var values);
                foreach (var name in propertyNames)
                {
                    tracked.Add(name);
                    if (values == null || !values.TryGetValue(name, out var value))
                    {
                        continue;
                    }
                    var property = findProperty(type, name);
                    if (property == null || !property.CanWrite)
                    {
                        continue;
                    }
                    try
                    {
                        property.SetValue(data, value);
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is TargetInvocationException)
                    {
                        values.Remove(name);
                    }
                }
            }
        }

        public static void CacheLastEditedPropertyValue(Type type, string propertyName, object value)
        {
            if (type == null || string.IsNullOrEmpty(propertyName))
            {
                return;
            }
            lock (_cacheLock)
            {
                if (!_lastEditedValues.TryGetValue(type, out var values))
                {
                    _lastEditedValues[type] = values = new Dictionary<string, object>();
                }
                values[propertyName] = value;
            }
        }

        private static void cacheIfTracked(object data, string propertyName)
        {
            if (data == null || string.IsNullOrEmpty(propertyName))
            {
                return;
            }
            var type = data.GetType();
            lock (_cacheLock)
            {
                if (!_trackedProperties.TryGetValue(type, out var tracked) || !tracked.Contains(propertyName))
                {
                    return;
                }
            }
            var property = findProperty(type, propertyName);
            if (property != null && property.CanRead)
            {
                CacheLastEditedPropertyValue(type, propertyName, property.GetValue(data));
            }
        }

        /// <summary>
        /// The public instance property of that name, the most derived one where a subclass hides
        /// another.
        /// </summary>
        private static PropertyInfo findProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }

        private void onControlWindowClosed(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                window.Closed -= onControlWindowClosed;
            }
            if (ReferenceEquals(sender, wx))
            {
                wx = null;
            }
        }

        /// <summary>
        /// Draws the layer of a copy editor (one made on its own, unshown map) and renders that map
        /// into a thumbnail of the given pixel size.
        /// </summary>
        public static BitmapSource RenderThumbview(OverlayEditor editor, int width, int height)
        {
            if (editor == null || width <= 0 || height <= 0)
            {
                return null;
            }
            var mapControl = editor.MapControl;
            var size = new Size(width, height);
            mapControl.Measure(size);
            mapControl.Arrange(new Rect(size));
            mapControl.UpdateLayout();
            editor.Clear();
            editor.Update();
            mapControl.ZoomToScaledExtent(1.2);
            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
            rendered.Render(mapControl);
            return rendered;
        }

        private static SolidColorBrush createFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        #endregion
    }
}
