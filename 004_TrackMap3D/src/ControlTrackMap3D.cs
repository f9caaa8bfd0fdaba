using CommonLib;
using CommonLib.Comms;
using CommonLib.HelperCode;
using g3;
using HelixToolkit.Wpf;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using ThreeD;
using TrackMap3D.HelperCode;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TrackMap3D
{
    public partial class ControlTrackMap3D : UserControl
    {
        /// <summary>
        /// World up axis: Z grows upward and X/Y lie in the map plane, so heading rotations for the
        /// camera and for the machine models turn about this vector.
        /// </summary>
        private static readonly Vector3D VECTOR3D_UP = new Vector3D(x: 0, y: 0, z: 1);
        /// <summary>
        /// RedrawOverlayImages skips grid secondary slot WATER_SIM_INDEX - 1 when it clears overlay
        /// textures, so a texture set through SetTexture with this index survives overlay redraws.
        /// </summary>
        public static int WATER_SIM_INDEX => 2147483646;

        #region private static readonly fields

        /// <summary>
        /// Bounds for the far-away overlay bitmap: createOverlay clamps each side of the grid size
        /// into 2048 to 4096 pixels, so a grid 500 cells wide gets a 2048 pixel bitmap and one 6000
        /// cells wide gets 4096.
        /// </summary>
        private static readonly int MIN_BASE_OVERLAY_SIZE = 2048;
        private static readonly int MAX_BASE_OVERLAY_SIZE = 4096;
        /// <summary>
        /// Default for both MapZScale and MapZScaleStrength; a scale of 1 draws elevations
        /// unexaggerated.
        /// </summary>
        public static readonly double DEFAULT_Z_SCALE = 1;

        /// <summary>
        /// Ground colour in the day theme; setColors swaps in a dark grey for the Night and Uniform
        /// themes. The ground colour feeds the horizon plane, the underlay plane and the grid
        /// background when the main texture is removed.
        /// </summary>
        private static readonly Color DEFAULT_GROUND_COLOR = Color.FromArgb(255, 255, 255, 255);
        private static readonly Color DEFAULT_GRID_LINES_COLOR = Color.FromArgb(255, 96, 96, 96);
        /// <summary>
        /// Alpha 32 keeps the grid lines drawn on the far-away overlay faint compared with the
        /// opaque close-up lines.
        /// </summary>
        private static readonly Color DEFAULT_GRID_LINES_FARAWAY_COLOR = Color.FromArgb(32, 0, 0, 0);
        private static readonly Color REFERENCE_GRID_COLOR = Color.FromArgb(255, 160, 160, 160);

        /// <summary>
        /// Side of the square auto grid built around a position when none exists yet or after a
        /// jump past MAX_GRID_EXPANSION_STEP; CheckAutoGridCoverage(Rect, double) also treats it as
        /// the minimum side.
        /// </summary>
        private static readonly double AUTO_GRID_DEFAULT_AREA_SIZE = 100d; // in meters
        /// <summary>
        /// How far past the position or requested extent an auto grid side is pushed when it grows,
        /// so the grid is not rebuilt on every small step.
        /// </summary>
        private static readonly double AUTO_GRID_EXPAND_SIZE = 200d; // in meters
        /// <summary>
        /// A position nearer than this to any auto grid edge triggers growth; because it exceeds
        /// half of AUTO_GRID_DEFAULT_AREA_SIZE, a fresh 100 m grid centred on the machine is grown
        /// on the first coverage check.
        /// </summary>
        private static readonly double MIN_AUTO_GRID_MARGIN = 105d; // in meters
        /// <summary>
        /// When any single side would grow by more than this, CheckAutoGridCoverage(Point3D)
        /// discards the old extent and starts a new default square around the position, so a
        /// distant position does not produce a huge flat grid.
        /// </summary>
        private static readonly double MAX_GRID_EXPANSION_STEP = 100000; // in meters, maximum enlargement in one step

        /// <summary>
        /// Grid3d secondary texture slots for the two vector overlays; these are passed to _grid3d
        /// directly, not through SetTexture, which subtracts one from its index.
        /// </summary>
        private static readonly int VECTOR_TEXTURE_INDEX = 11;
        private static readonly int VECTOR_BASE_TEXTURE_INDEX = 10;

        /// <summary>
        /// Overlay image n is placed with SetTexture(100 + n), which lands in grid secondary slot
        /// 99 + n; slots from 99 up are therefore treated as overlay images by RedrawOverlayImages
        /// and SetTextureOpacityForAllLayersExceptOverlay.
        /// </summary>
        public static readonly int OVERLAYIMAGE_TEXTURE_START_INDEX = 100;

        /// <summary>
        /// Physical pixels per device-independent unit, DPI / 96 from the constructor; at 144 DPI
        /// it is 1.5, so an ActualWidth of 800 means 1200 pixels.
        /// </summary>
        private readonly double _actualSizeToPixelsScale;

        /// <summary>
        /// Pixel size of the A square, the B circle and the large point-label ring; the small dot
        /// is a quarter of it and the arrowhead arms are this long.
        /// </summary>
        private static readonly double NODE_SIZE = 30d;
        private static readonly Color DEFAULT_EDIT_LINE_COLOR = Colors.Red;
        private static readonly Color DEFAULT_EDIT_NODE_COLOR = Color.FromArgb(128, 125, 0, 255);

        /// <summary>
        /// ViewWidth restored by Reset3dView.
        /// </summary>
        private static readonly double DEFAULTZOOMDISTANCE3D = 100d;
        /// <summary>
        /// ZoomIn divides ViewWidth by this and ZoomOut multiplies by it, so 100 becomes 83.3 or
        /// 120.
        /// </summary>
        private const double ZOOMFACTOR = 1.2;

        #endregion

        #region public dependency properties and vars

        /// <summary>
        /// Elements whose Shape the constructor's CollectionChanged handler mirrors onto canvasTop;
        /// each added element also receives the canvas/UTM converters so it can place itself on
        /// Redraw.
        /// </summary>
        public CompositeObservableCollection<RedrawableElement> ClickableElements = new CompositeObservableCollection<RedrawableElement>();

        /// <summary>
        /// Registered under the name _grid3d; every assignment of a different Grid3d, including the
        /// new instance from each SetGrid call and null from DeleteGrid, raises OnGridChanged.
        /// </summary>
        public static readonly DependencyProperty Grid3dProperty =
            DependencyProperty.Register("_grid3d",
                typeof(Grid3d),
                typeof(ControlTrackMap3D),
                new PropertyMetadata(propertyChangedCallback: (controlMap3d, eventArgs) =>
                {
                    (controlMap3d as ControlTrackMap3D)?.OnGridChanged?.Invoke(controlMap3d, EventArgs.Empty);
                }));

        /// <summary>
        /// Null until SetGrid runs and again after DeleteGrid; ZMin, ZMax, ZOffset, UpdatePosition,
        /// updateTractorModel and RedrawOverlayImages read it without a null check, so a grid must
        /// be set before positions are pushed.
        /// </summary>
        private Grid3d _grid3d
        {
            get => (Grid3d)GetValue(Grid3dProperty);
            set => SetValue(Grid3dProperty, value);
        }

        public event EventHandler OnGridChanged;

        public static readonly DependencyProperty BitmapSourceProperty =
            DependencyProperty.Register(name: "ElevationTexture", // technically the terrain texture
                propertyType: typeof(BitmapSource),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata());

        /// <summary>
        /// Colour-ramp bitmap built by SetGrid from the grid's own z range, or null when the caller
        /// creates textures manually; it is handed to the new Grid3d as its texture.
        /// </summary>
        public BitmapSource ElevationTexture
        {
            get => (BitmapSource)GetValue(BitmapSourceProperty);
            set => SetValue(dp: BitmapSourceProperty, value: value);
        }

        /// <summary>
        /// Pitch of the 3D camera in degrees; Rotate drags add to it, UpdatePosition clamps a copy
        /// into 0..90 for camera height and distance, and ZoomToAreaExtent resets it to 20.
        /// </summary>
        private double _3dViewVerticalAngleOffset = 20; // The bigger the number, the more top down the view will be in 3D mode.

        /// <summary>
        /// UTM rectangle of the current grid; its X/Y corner is the scene origin, so every scene
        /// coordinate is the UTM value minus this corner. Rect.Empty means no grid and makes
        /// CheckAutoGridCoverage start a fresh auto grid.
        /// </summary>
        public Rect GridExtent { get; private set; } = Rect.Empty;

        /// <summary>
        /// Middle of GridExtent in UTM; FocusCameraOnCenter aims at it and the 3D pan offsets are
        /// measured from it.
        /// </summary>
        public Point GridCenter
        {
            get
            {
                return new Point(x: GridExtent.X + (GridExtent.Width / 2), y: GridExtent.Y + (GridExtent.Height / 2));
            }
        }

        public bool HasGrid => _grid3d != null;

        /// <summary>
        /// These read the current Grid3d directly and throw when no grid is set.
        /// </summary>
        public double ZMin => _grid3d.ZMin;
        public double ZMax => _grid3d.ZMax;
        public double ZOffset => _grid3d.ZOffset;

        private Color _pointLabelNodeColor1 = Color.FromArgb(150, 255, 255, 255);
        private Color _pointLabelNodeColor2 = Color.FromArgb(150, 0, 100, 0);
        private Color _pointLabelLineColor = Color.FromArgb(200, 0, 0, 0);
        public static double SELECTION_POINTLABELNODE_LINE_THICKNESS = 1d;

        /// <summary>
        /// UTM point the camera follows; UpdatePosition, 2D panning and ZoomToAreaExtent set it,
        /// createOverlay centres the close overlay on it and checkOverlayCoverage rebuilds that
        /// overlay when it drifts.
        /// </summary>
        private Point _cameraTarget { get; set; } = new Point();
        /// <summary>
        /// Viewer camera position in scene coordinates, relative to the GridExtent corner; the
        /// canvas conversions add GridExtent back to get UTM.
        /// </summary>
        private Point3D _cameraPosition => control3dViewer.CameraPosition;

        public Point3D CameraCenter
        {
            get => control3dViewer.CameraPosition;
        }

        /// <summary>
        /// Camera position converted to UTM by adding the GridExtent corner.
        /// </summary>
        public Point CameraCenterUtm2D
        {
            get => new Point(GridExtent.X + CameraCenter.X, GridExtent.Y + CameraCenter.Y);
        }

        public double CameraViewWidth
        {
            get => control3dViewer.CameraViewWidth;
        }

        public VectorOverlay VectorOverlayClose
        {
            get => _vectorOverlayClose;
        }

        /// <summary>
        /// Triangle index lists into the vertex arrays from createTractorBaseVertices (15 vertices,
        /// 21 indices, 7 triangles), createTractorTopVertices (3 vertices, one triangle) and
        /// createImplementVertices (6 vertices, 18 indices, 6 triangles). They are used only when a
        /// model is first added; later updates replace vertices only.
        /// </summary>
        public readonly int[] TRACK_TRACTOR_BASE_TRIANGLE_INDICES = new int[] { 6, 8, 7, 0, 5, 3, 0, 2, 5, 4, 1, 12, 1, 9, 12, 11, 13, 14, 11, 10, 13 };
        public readonly int[] TRACK_TRACTOR_TOP_TRIANGLE_INDICES = new int[] { 0, 2, 1 };
        public readonly int[] TRACK_SWATHWIDTH_INDICES = new int[] { 0, 3, 1, 0, 2, 3, 5, 2, 4, 3, 2, 5, 2, 0, 4, 1, 3, 5 };

        /// <summary>
        /// Shared with both vector overlays, which are given this collection as their Shapes when
        /// created.
        /// </summary>
        public ExtendedObservableCollection<MyShape> Shapes { get; } = new ExtendedObservableCollection<MyShape>();

        /// <summary>
        /// Images drawn by RedrawUnderlayImages on a flat plane below the terrain; entries with no
        /// image or zero Transparency are skipped.
        /// </summary>
        public IEnumerable<OverlayImage> UnderlayImages { get; set; }

        /// <summary>
        /// Images drawn as grid textures by RedrawOverlayImages; the list position decides the
        /// texture slot, starting at OVERLAYIMAGE_TEXTURE_START_INDEX.
        /// </summary>
        public IList<OverlayImage> OverlayImages { get; set; }

        /// <summary>
        /// Large flat plane below the terrain, replaced on every DrawHorizonPlane call.
        /// </summary>
        public GeometryModel3D HorizonPlaneModel { get; set; }

        /// <summary>
        /// Plane holding the underlay images, removed and rebuilt by RedrawUnderlayImages; null
        /// when no underlay image is visible.
        /// </summary>
        private GeometryModel3D _underlayModel;

        /// <summary>
        /// Height of the flat auto grid; while AutoElevationGrid is on, UpdatePosition replaces
        /// every position's Z with it.
        /// </summary>
        private double _autoGridElevation { get; set; }
        /// <summary>
        /// Set when an auto grid is wanted but no position exists yet; the next full UpdatePosition
        /// builds the grid around that position and clears the flag.
        /// </summary>
        private bool _createAutoGrid { get; set; }
        /// <summary>
        /// Press point relative to control3dViewer in device-independent units; anchor for
        /// selection shapes, distance lines, zoom windows and node hit tests, and the point
        /// MousePositionToUtm converts.
        /// </summary>
        private Point _mouseDownPoint { get; set; }

        private Color _groundColor_ = DEFAULT_GROUND_COLOR;
        /// <summary>
        /// Redraws the horizon plane only when the colour actually changes and a grid exists.
        /// </summary>
        private Color _groundColor
        {
            get => _groundColor_;
            set
            {
                if (value != _groundColor_)
                {
                    _groundColor_ = value;
                    if (_grid3d != null) DrawHorizonPlane();
                }
            }
        }

        /// <summary>
        /// One model set per machine position; bladeModel2 and bladeModel3 are drawn only for
        /// implement configurations that use those positions.
        /// </summary>
        public BladeModel bladeModel1 { get; set; } = new BladeModel(1);
        public BladeModel bladeModel2 { get; set; } = new BladeModel(2);
        public BladeModel bladeModel3 { get; set; } = new BladeModel(3);
        public HelixViewport3D Viewport => control3dViewer.Viewport;

        #endregion public dependency properties

        #region public delegates and events

        /// <summary>
        /// Raised once on release in a selection mode, with the selection outline as UTM points.
        /// </summary>
        public delegate void AreaSelectedEventHandler(List<Point> polygon);

        public event AreaSelectedEventHandler AreaSelected;

        /// <summary>
        /// Raised on every move while measuring with measurementCompleted false, then once on
        /// release with true; the points are UTM and the distance is their straight-line
        /// separation.
        /// </summary>
        public delegate void DistanceMeasuredEventHandler(Point point1, Point point2, double distance, bool measurementCompleted);

        public event DistanceMeasuredEventHandler DistanceMeasured;

        /// <summary>
        /// The first point is the canvas position relative to control3dViewer, the second the
        /// matching map point: from topCanvasPointTo3DModelPoint in 2D, from the viewer hit test in
        /// 3D.
        /// </summary>
        public delegate void Mouse3dEventHandler(Point point, Point pointUtm);

        public event Mouse3dEventHandler MouseDown3d;

        public event Mouse3dEventHandler MouseUp3d;

        public event Mouse3dEventHandler MouseMove3d;

        /// <summary>
        /// Raised while a line node is dragged, with both current endpoints of EditAbLine.
        /// </summary>
        public delegate void LineNodeMoveEventHandler(Point pointAUtm, Point pointBUtm);

        public event LineNodeMoveEventHandler LineNodeMoved;

        /// <summary>
        /// Raised while the point-label cursor is dragged, with the pointer converted to UTM; the
        /// cursor itself moves only if a handler calls drawPointLabelNode.
        /// </summary>
        public delegate void PointLabelNodeMoveEventHandler(Point pointAUtm);

        public event PointLabelNodeMoveEventHandler PointLabelNodeMoved;

        /// <summary>
        /// Raised at the end of every createOverlay run, after both overlays are set up for the new
        /// view.
        /// </summary>
        public delegate void redrawShapeAnnotationsHandler();

        public event redrawShapeAnnotationsHandler RedrawShapeAnnotations;

        /// <summary>
        /// Raised before the control handles a touch manipulation start.
        /// </summary>
        public event EventHandler<ManipulationStartedEventArgs> PreviewOnManipulationStarted;

        /// <summary>
        /// Backing fields of lazily built edit shapes; EditABLine and EditPointLabelCursor set them
        /// to null so the getters rebuild the shapes with the current colours and arrow setting.
        /// </summary>
        private System.Windows.Shapes.Line _abLine_;
        private System.Windows.Shapes.Polyline _abLineArrowHead_;
        private System.Windows.Shapes.Rectangle _pointA_;
        private System.Windows.Shapes.Ellipse _pointB_;

        private System.Windows.Shapes.Line _pointLabelLine_;
        private System.Windows.Shapes.Line _pointLabelLine2_;
        private System.Windows.Shapes.Line _pointLabelLine3_;
        private System.Windows.Shapes.Line _pointLabelLine4_;

        private System.Windows.Shapes.Ellipse _pointLabelCursorBig;
        private System.Windows.Shapes.Ellipse _pointLabelCursorSmall;

        #endregion

        #region private dependency properties and fields

        /// <summary>
        /// Defaults to 3D; a change switches the camera type, swaps the far-away overlay texture
        /// and re-centres the camera on the last position.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register(name: "DisplayMode",
                propertyType: typeof(DisplayModes),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: DisplayModes.ThreeD, propertyChangedCallback: OnDisplayModeChanged));

        public DisplayModes DisplayMode
        {
            get => (DisplayModes)GetValue(DisplayModeProperty);
            set => SetValue(dp: DisplayModeProperty, value: value);
        }

        /// <summary>
        /// A change only cleans up after the mode being left: the A-B line for EditLine and the
        /// cursor for EditPointLabel. What a press does in each mode is decided in
        /// onSingleTouchStart.
        /// </summary>
        public static readonly DependencyProperty InteractionModeProperty =
            DependencyProperty.Register(name: "InteractionMode",
                propertyType: typeof(InteractionModes),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: InteractionModes.None, propertyChangedCallback: OnInteractionModeChanged));

        public InteractionModes InteractionMode
        {
            get => (InteractionModes)GetValue(InteractionModeProperty);
            set => SetValue(dp: InteractionModeProperty, value: value);
        }

        /// <summary>
        /// How the 2D camera follows the machine; a change re-places the camera using the stored
        /// positions.
        /// </summary>
        public static readonly DependencyProperty ScrollModeProperty =
            DependencyProperty.Register(name: "ScrollMode2d",
                propertyType: typeof(ScrollModes),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: ScrollModes.ScrollCentered, propertyChangedCallback: OnScrollModeChanged));

        public ScrollModes ScrollMode2d
        {
            get => (ScrollModes)GetValue(ScrollModeProperty);
            set => SetValue(dp: ScrollModeProperty, value: value);
        }

        /// <summary>
        /// When true, each position update moves the 3D camera with the machine; when false, full
        /// updates leave the 3D camera alone and camera-only updates orbit the stored
        /// _cameraTarget.
        /// </summary>
        public static readonly DependencyProperty AutoPan3dProperty =
            DependencyProperty.Register(name: "AutoPan3d",
                propertyType: typeof(bool),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: true));

        public bool AutoPan3d
        {
            get => (bool)GetValue(AutoPan3dProperty);
            set => SetValue(dp: AutoPan3dProperty, value: value);
        }

        /// <summary>
        /// Together with AutoElevationGrid, lets full position updates grow the auto grid and build
        /// a deferred one.
        /// </summary>
        public static readonly DependencyProperty AutoExtendGridOnPositionUpdateProperty =
            DependencyProperty.Register(name: "AutoExtendGridOnPositionUpdate",
                propertyType: typeof(bool),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: true));

        public bool AutoExtendGridOnPositionUpdate
        {
            get => (bool)GetValue(AutoExtendGridOnPositionUpdateProperty);
            set => SetValue(dp: AutoExtendGridOnPositionUpdateProperty, value: value);
        }

        /// <summary>
        /// Width of the visible area in map units, so ViewWidth / ActualWidth gives units per
        /// device-independent pixel; in 3D it is the camera distance from its target. The metadata
        /// default is 500, but the constructor sets 100. A change updates the viewer, rebuilds the
        /// close overlay and redraws the top shapes.
        /// </summary>
        public static readonly DependencyProperty ViewWidth2dProperty =
            DependencyProperty.Register(name: "ViewWidth",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: 500d, propertyChangedCallback: OnViewWidthChanged));

        /// <summary>
        /// Extra 3D view angles in degrees: tilt only bends the look direction, heading turns the
        /// camera around its target.
        /// </summary>
        private double _3dViewTiltAngleOffset;
        private double _3dViewHeadingAngleOffset;
        /// <summary>
        /// Offsets added to the 3D camera position, set on a right press or left double click from
        /// the pressed point relative to GridCenter, and cleared by ZoomToAreaExtent.
        /// </summary>
        private double _3dViewOffsetX;
        private double _3dViewOffsetY;

        public double ViewWidth
        {
            get => (double)GetValue(ViewWidth2dProperty);
            set => SetValue(dp: ViewWidth2dProperty, value: value);
        }

        /// <summary>
        /// Turning it off deletes all machine models; turning it back on draws nothing until the
        /// next position update or RefreshTractorIcon.
        /// </summary>
        public static readonly DependencyProperty IsTrackingModelVisibleProperty =
            DependencyProperty.Register(name: "IsTrackingModelVisible",
                propertyType: typeof(bool),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: true, propertyChangedCallback: IsTrackingModelVisibleChanged));

        public bool IsTrackingModelVisible
        {
            get => (bool)GetValue(IsTrackingModelVisibleProperty);
            set => SetValue(dp: IsTrackingModelVisibleProperty, value: value);
        }

        public static void IsTrackingModelVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ControlTrackMap3D)?.isTrackingModelVisibleChanged((bool)e.NewValue);
        }

        private void isTrackingModelVisibleChanged(bool isVisible)
        {
            if (!isVisible)
            {
                DeleteAllTrackingModel();
            }
        }

        public ImplementConfiguration _implementOptions { get; private set; }

        /// <summary>
        /// Yellow brush for implement models.
        /// </summary>
        public static readonly Brush BLADE_BRUSH = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));

        /// <summary>
        /// When set, the loaded raster is swapped for flat 2x2 auto grids around the machine;
        /// clearing it rebuilds the grid from _sourceRasterStore.
        /// </summary>
        public static readonly DependencyProperty AutoElevationGridProperty =
            DependencyProperty.Register(name: "AutoElevationGrid",
                propertyType: typeof(bool),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new FrameworkPropertyMetadata(defaultValue: false, propertyChangedCallback: OnAutoElevationGridChanged));

        public bool AutoElevationGrid
        {
            get => (bool)GetValue(AutoElevationGridProperty);
            set => SetValue(dp: AutoElevationGridProperty, value: value);
        }

        /// <summary>
        /// Map units per physical pixel in 2D, and 0 in 3D so the 2D pan and zoom-window formulas
        /// move nothing there. For ViewWidth 100, ActualWidth 800 and a scale of 1.25 it is 100 /
        /// 1000 = 0.1.
        /// </summary>
        private double _pixelSize2d
        {
            get
            {
                if (DisplayMode == DisplayModes.ThreeD)
                {
                    return 0d;
                }

                double screenWidth = ActualWidth * (_actualSizeToPixelsScale);
                return ViewWidth / screenWidth;
            }
        }

        /// <summary>
        /// A change recomputes MapZScale through setZScaleFromStrength, which scales the
        /// exaggeration by how flat the grid is.
        /// </summary>
        public static readonly DependencyProperty ZScaleStrengthProperty =
            DependencyProperty.Register(name: "MapZScaleStrength",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: DEFAULT_Z_SCALE, propertyChangedCallback: onZScaleStrengthPropertyChangedCallback));

        public double MapZScaleStrength
        {
            get => (double)GetValue(ZScaleStrengthProperty);
            set => SetValue(dp: ZScaleStrengthProperty, value: value);
        }

        private static void onZScaleStrengthPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            (obj as ControlTrackMap3D)?.setZScaleFromStrength((double)e.NewValue);
        }

        /// <summary>
        /// A change pushes the value to the viewer through SetZScale, which does nothing while
        /// AutoElevationGrid is on.
        /// </summary>
        public static readonly DependencyProperty ZScaleProperty =
            DependencyProperty.Register(name: "MapZScale",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: DEFAULT_Z_SCALE, propertyChangedCallback: onZScalePropertyChangedCallback));

        public double MapZScale
        {
            get => (double)GetValue(ZScaleProperty);
            set => SetValue(dp: ZScaleProperty, value: value);
        }

        private static void onZScalePropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            (obj as ControlTrackMap3D)?.SetZScale((double)e.NewValue);
        }

        /// <summary>
        /// Opacity of the two vector overlay textures; SetTextureOpacityForAllLayersExceptOverlay
        /// also sets it.
        /// </summary>
        public static readonly DependencyProperty ShapesOpacityProperty =
            DependencyProperty.Register(name: "ShapesOpacity",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 1d, propertyChangedCallback: onShapesOpacityChangedCallback));

        public double ShapesOpacity
        {
            get => (double)GetValue(ShapesOpacityProperty);
            set => SetValue(dp: ShapesOpacityProperty, value: value);
        }

        private static void onShapesOpacityChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            (obj as ControlTrackMap3D)?.setShapesOpacity((double)e.NewValue);
        }

        /// <summary>
        /// A change recolours ground, grid lines and background through setColors.
        /// </summary>
        public static readonly DependencyProperty DisplayThemeProperty =
            DependencyProperty.Register("DisplayTheme",
                typeof(DisplayThemes),
                typeof(ControlTrackMap3D),
                new PropertyMetadata(DisplayThemes.Day, onNightVisionPropertyChangedCallback));

        private Color _gridLinesColor = DEFAULT_GRID_LINES_COLOR;
        private Color _gridLinesFarawayColor = DEFAULT_GRID_LINES_FARAWAY_COLOR;

        public DisplayThemes DisplayTheme
        {
            get => (DisplayThemes)GetValue(DisplayThemeProperty);
            set => SetValue(dp: DisplayThemeProperty, value: value);
        }

        private Color _editLineColor = DEFAULT_EDIT_LINE_COLOR;
        private Color _editNodeColor = DEFAULT_EDIT_NODE_COLOR;

        private static void onNightVisionPropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            (obj as ControlTrackMap3D)?.setColors();
        }

        public static readonly DependencyProperty GridSpacingOverrideProperty =
            DependencyProperty.Register(name: "GridSpacingOverride",
                propertyType: typeof(double?),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public double? GridSpacingOverride
        {
            get => (double?)GetValue(GridSpacingOverrideProperty);
            set => SetValue(dp: GridSpacingOverrideProperty, value: value);
        }

        /// <summary>
        /// Width factor for the first implement model; zero also makes every machine model use the
        /// shapes without the forward offset.
        /// </summary>
        public static readonly DependencyProperty Implement1WidthProperty =
            DependencyProperty.Register(name: "Implement1Width",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public double Implement1Width
        {
            get => (double)GetValue(Implement1WidthProperty);
            set => SetValue(dp: Implement1WidthProperty, value: value);
        }

        public static readonly DependencyProperty Implement2WidthProperty =
            DependencyProperty.Register(name: "Implement2Width",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public double Implement2Width
        {
            get => (double)GetValue(Implement2WidthProperty);
            set => SetValue(dp: Implement2WidthProperty, value: value);
        }

        public static readonly DependencyProperty Implement3WidthProperty =
            DependencyProperty.Register(name: "Implement3Width",
                propertyType: typeof(double),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public double Implement3Width
        {
            get => (double)GetValue(Implement3WidthProperty);
            set => SetValue(dp: Implement3WidthProperty, value: value);
        }

        /// <summary>
        /// Decides how many positions get models and whether positions 1 and 2 merge into one
        /// (TwoFloat); updateTractorModel compares it by enum order against TwoFixed and
        /// ThreeFloat.
        /// </summary>
        public static readonly DependencyProperty ImplementConfigurationProperty =
            DependencyProperty.Register(name: "ImplementConfiguration",
                propertyType: typeof(ImplementConfiguration),
                ownerType: typeof(ControlTrackMap3D));

        public ImplementConfiguration ImplementConfiguration
        {
            get => (ImplementConfiguration)GetValue(ImplementConfigurationProperty);
            set => SetValue(dp: ImplementConfigurationProperty, value: value);
        }

        /// <summary>
        /// A change redraws or clears the grid lines on both vector overlays; auto grids never show
        /// them.
        /// </summary>
        public static readonly DependencyProperty ShowSurfaceGridLinesProperty =
            DependencyProperty.Register(name: "ShowSurfaceGridLines",
                propertyType: typeof(bool),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: true, propertyChangedCallback: onShowSurfaceGridLinesPropertyChanged));

        public bool ShowSurfaceGridLines
        {
            get => (bool)GetValue(ShowSurfaceGridLinesProperty);
            set => SetValue(dp: ShowSurfaceGridLinesProperty, value: value);
        }

        private static void onShowSurfaceGridLinesPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            (obj as ControlTrackMap3D)?.onShowSurfaceGridLinesChanged((bool)e.NewValue);
        }

        /// <summary>
        /// Progress of the background mesh simplification in percent; 100 means idle, and 0 is set
        /// when a new run starts.
        /// </summary>
        public static readonly DependencyProperty BackgroundUpdatingTerrainModelPercentCompleteProperty =
            DependencyProperty.Register(name: "BackgroundUpdatingTerrainModelPercentComplete",
                propertyType: typeof(int),
                ownerType: typeof(ControlTrackMap3D),
                typeMetadata: new PropertyMetadata(defaultValue: 100));

        public int BackgroundUpdatingTerrainModelPercentComplete
        {
            get => (int)GetValue(BackgroundUpdatingTerrainModelPercentCompleteProperty);
            set => SetValue(dp: BackgroundUpdatingTerrainModelPercentCompleteProperty, value: value);
        }

        #endregion

        #region public vars

        /// <summary>
        /// Stroke colour and thickness shared by every selection and measurement shape.
        /// </summary>
        public static Color SELECTION_TRACTORTRIANGLE_COLOR = Colors.Blue;
        public static double SELECTION_TRACTORTRIANGLE_THICKNESS = 2d;

        /// <summary>
        /// Single reused instances: each draw call moves them and adds them to canvasTop only when
        /// missing, and the matching clear method removes them on release.
        /// </summary>
        private readonly Rectangle _selectionRectangle = new Rectangle
        {
            Stroke = new SolidColorBrush(SELECTION_TRACTORTRIANGLE_COLOR),
            StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS,
            StrokeDashArray = new DoubleCollection { 4 }
        };

        private readonly Ellipse _selectionCircle = new Ellipse
        {
            Stroke = new SolidColorBrush(SELECTION_TRACTORTRIANGLE_COLOR),
            StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS,
            StrokeDashArray = new DoubleCollection { 4 }
        };

        private readonly Polygon _selectionPolygon = new Polygon
        {
            Stroke = new SolidColorBrush(SELECTION_TRACTORTRIANGLE_COLOR),
            StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS,
            StrokeDashArray = new DoubleCollection { 4 }
        };

        private readonly System.Windows.Shapes.Line _distanceLine = new System.Windows.Shapes.Line
        {
            Stroke = new SolidColorBrush(SELECTION_TRACTORTRIANGLE_COLOR),
            StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS,
            StrokeDashArray = new DoubleCollection { 2 }
        };

        /// <summary>
        /// Labels placed beside the A and B nodes when the edit line is not an arrow.
        /// </summary>
        private readonly TextBlock _pointALabel = new TextBlock
        {
            Text = "A",
            Foreground = Brushes.Red
        };

        private readonly TextBlock _pointBLabel = new TextBlock
        {
            Text = "B",
            Foreground = Brushes.Red
        };

        /// <summary>
        /// Built on first use with the edit colour of that moment; dashed unless the line is an
        /// arrow.
        /// </summary>
        private System.Windows.Shapes.Line _aBLine
        {
            get
            {
                if (_abLine_ == null)
                {
                    _abLine_ = new System.Windows.Shapes.Line
                    {
                        Stroke = new SolidColorBrush(_editLineColor),
                        StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS
                    };

                    if (!_editLineIsArrow)
                    {
                        _abLine_.StrokeDashArray = new DoubleCollection(new double[] {2});
                    }
                }

                return _abLine_;
            }
        }

        private System.Windows.Shapes.Polyline _aBLineArrowHead
        {
            get
            {
                if (_abLineArrowHead_ == null)
                {
                    _abLineArrowHead_ = new System.Windows.Shapes.Polyline
                    {
                        Stroke = new SolidColorBrush(_editLineColor),
                        StrokeThickness = SELECTION_TRACTORTRIANGLE_THICKNESS
                    };
                }

                return _abLineArrowHead_;
            }
        }

        /// <summary>
        /// Square marking point A; point B uses the circle below so the two ends can be told apart.
        /// </summary>
        private System.Windows.Shapes.Rectangle _pointAShape
        {
            get
            {
                if (_pointA_ == null)
                {
                    _pointA_ = new System.Windows.Shapes.Rectangle
                    {
                            Fill = new SolidColorBrush(_editNodeColor), Width = NODE_SIZE, Height = NODE_SIZE
                    };
                }

                return _pointA_;
            }
        }

        private System.Windows.Shapes.Ellipse _pointBShape
        {
            get
            {
                if (_pointB_ == null)
                {
                    _pointB_ = new System.Windows.Shapes.Ellipse
                    {
                        Fill = new SolidColorBrush(_editNodeColor), Width = NODE_SIZE, Height = NODE_SIZE
                    };
                }

                return _pointB_;
            }
        }

        /// <summary>
        /// Four short ticks drawn around the point-label ring by drawPointLabelNode.
        /// </summary>
        private System.Windows.Shapes.Line _pointLabelLine1
        {
            get
            {
                if (_pointLabelLine_ == null)
                {
                    _pointLabelLine_ = new System.Windows.Shapes.Line
                    {
                        Stroke = new SolidColorBrush(_pointLabelLineColor),
                        StrokeThickness = SELECTION_POINTLABELNODE_LINE_THICKNESS
                    };
                }

                return _pointLabelLine_;
            }
        }

        private System.Windows.Shapes.Line _pointLabelLine2
        {
            get
            {
                if (_pointLabelLine2_ == null)
                {
                    _pointLabelLine2_ = new System.Windows.Shapes.Line
                    {
                        Stroke = new SolidColorBrush(_pointLabelLineColor),
                        StrokeThickness = SELECTION_POINTLABELNODE_LINE_THICKNESS
                    };
                }

                return _pointLabelLine2_;
            }
        }

        private System.Windows.Shapes.Line _pointLabelLine3
        {
            get
            {
                if (_pointLabelLine3_ == null)
                {
                    _pointLabelLine3_ = new System.Windows.Shapes.Line
                    {
                        Stroke = new SolidColorBrush(_pointLabelLineColor),
                        StrokeThickness = SELECTION_POINTLABELNODE_LINE_THICKNESS
                    };
                }

                return _pointLabelLine3_;
            }
        }

        private System.Windows.Shapes.Line _pointLabelLine4
        {
            get
            {
                if (_pointLabelLine4_ == null)
                {
                    _pointLabelLine4_ = new System.Windows.Shapes.Line
                    {
                        Stroke = new SolidColorBrush(_pointLabelLineColor),
                        StrokeThickness = SELECTION_POINTLABELNODE_LINE_THICKNESS
                    };
                }

                return _pointLabelLine4_;
            }
        }

        /// <summary>
        /// Outer ring of the point-label cursor, NODE_SIZE across.
        /// </summary>
        private System.Windows.Shapes.Ellipse _pointLabelCursorBigShape
        {
            get
            {
                if (_pointLabelCursorBig == null)
                {
                    _pointLabelCursorBig = new System.Windows.Shapes.Ellipse
                    {
                        StrokeThickness = SELECTION_POINTLABELNODE_LINE_THICKNESS,
                        Stroke = new SolidColorBrush(_pointLabelLineColor),
                        Fill = new SolidColorBrush(_pointLabelNodeColor1),
                            Width = NODE_SIZE, Height = NODE_SIZE
                    };
                }

                return _pointLabelCursorBig;
            }
        }

        /// <summary>
        /// Inner dot of the point-label cursor, a quarter of NODE_SIZE across.
        /// </summary>
        private  System.Windows.Shapes.Ellipse _pointLabelCursorSmallShape
        {
            get
            {
                if (_pointLabelCursorSmall == null)
                {
                    _pointLabelCursorSmall = new System.Windows.Shapes.Ellipse
                    {
                        Fill = new SolidColorBrush(_pointLabelNodeColor2),
                            Width = NODE_SIZE/4, Height = NODE_SIZE/4
                    };
                }

                return _pointLabelCursorSmall;
            }
        }

        /// <summary>
        /// Chosen on press by onSingleTouchStart, acted on per move by onSingleTouchMoment and
        /// reset to NoAction on release.
        /// </summary>
        private MouseActions _mouseAction;
        /// <summary>
        /// True between press and release; UpdatePosition then leaves the 2D camera where the user
        /// is panning.
        /// </summary>
        private bool _mouseDragging;
        /// <summary>
        /// True while an edit-line node, not the whole view, is being dragged.
        /// </summary>
        public bool IsDraggingNode => _mouseAction == MouseActions.DrawLine && _draggedLineNode >= 0;
        /// <summary>
        /// 0 for point A, 1 for point B, -1 when the press was too far from both.
        /// </summary>
        private int _draggedLineNode;

        /// <summary>
        /// Arrow lines get an arrowhead and a solid stroke and move as a whole when A is dragged;
        /// plain lines get dashes, A/B labels and ends that drag independently.
        /// </summary>
        private bool _editLineIsArrow;
        /// <summary>
        /// Endpoints of the edited line in UTM; every redraw converts them to the canvas.
        /// </summary>
        public (Point, Point) EditAbLine { get; private set; }
        public Point EditPointLabel { get; private set; }

       #endregion public vars

        #region private vars

        /// <summary>
        /// Target quality for the simplified terrain mesh; its integer value is also the maximum
        /// grid size passed to LimitGridSize, and Dead disables simplification.
        /// </summary>
        private Quality _terrainModelQualityCache = Quality.High;

        public Quality TerrainModelQualityCache
        {
            get => _terrainModelQualityCache;
            set
            {
                if (_terrainModelQualityCache != value)
                {
                    _terrainModelQualityCache = value;
                }
            }
        }

        /// <summary>
        /// Enum value used as the size limit when shrinking a grid for display.
        /// </summary>
        public int TerrainModelPixelCount => (int)TerrainModelQualityCache;
        /// <summary>
        /// Capacity of _terrainCache; setMesh evicts the oldest entries before adding, so no more
        /// than two meshes stay.
        /// </summary>
        private const int CACHED_TERRAIN_MODEL_COUNT = 2;

        /// <summary>
        /// Cache of the simplified terrain models so they don't need to be rebuilt too often,
        /// e.g. when the machine goes out and back between the same areas.
        /// </summary>
        private readonly List<(int hashCode, Point offset, DMesh3 mesh, Quality quality)>
            _terrainCache = new List<(int, Point, DMesh3, Quality)>(CACHED_TERRAIN_MODEL_COUNT);

        /// <summary>
        /// Cancels any running simplification, then either reuses a cached mesh whose content hash
        /// and quality match or starts a new background run. gridForHash is the shrunk grid
        /// actually shown, so identical content hits the cache; grid3dHashCode identifies the
        /// Grid3d of this request so setMesh can drop a result once a newer grid has replaced it.
        /// </summary>
        private void rekickOffMeshSimplifierWhenNeeded(double[,] grid, double nullValue, Rect envelope,
            double[,] gridForHash, int grid3dHashCode)
        {
            // Cancelling first keeps an older run from overwriting the mesh for this grid.
            CancelMeshSimplifier();

            // Dead quality keeps the unsimplified mesh that SetGrid or Override3DGrid already
            // placed.
            if (TerrainModelQualityCache == Quality.Dead)
            {
                return;
            }

            var hashCode = GridHelpers.GetContentHashCode(gridForHash);

            DMesh3 cachedMesh = null;
            var offset = new Point();
            (int hashCode, Point offset, DMesh3 mesh, Quality quality) thisTerrain = default;
            // Linear search of at most two entries; a hit is removed here and added back at the
            // end, making it the newest so setMesh evicts it last.
            for (var i = 0; i < _terrainCache.Count; i++)
            {
                thisTerrain = _terrainCache[i];
                if (thisTerrain.mesh != null &&
                    thisTerrain.hashCode == hashCode &&
                    _terrainModelQualityCache == thisTerrain.quality)
                {
                    _terrainCache.RemoveAt(i);
                    cachedMesh = thisTerrain.mesh;
                    offset = thisTerrain.offset;
                    break;
                }
            }

            // A cache hit is applied at once on the calling thread and no background work starts,
            // so the progress stays at the 100 that CancelMeshSimplifier set above.
            if (cachedMesh != null)
            {
                // we created this model before, slide it back in so it becomes the newest in a cheap manner
                _terrainCache.Add(thisTerrain);

                setMeshDirect(cachedMesh, offset);
                return;
            }

            // Stored so the next call or CancelMeshSimplifier can cancel this run.
            _terrainModelGeneratorCanceller = new CancellationTokenSource();
            try
            {
                BackgroundUpdatingTerrainModelPercentComplete = 0;

                var cancellationToken = _terrainModelGeneratorCanceller.Token;
                // Quality is captured now so a later change to TerrainModelQualityCache alters
                // neither this run nor the cache key it stores under.
                var targetQuality = TerrainModelQualityCache;
                // The mesh is built on a pool thread; progress reports go to the UI thread, and
                // the continuation hands the result to setMesh. The continuation shares the token,
                // so cancelling before it starts skips setMesh.
                Task.Run(() =>
                    {
                        var result = produceSimpleMesh(grid, envelope, nullValue, targetQuality,
                            (sender, progressInfo) =>
                            {
                                DispatcherHelper.RunOnUIAsync(() =>
                                {
                                    // Math.Max keeps the shown progress from moving backwards when
                                    // reports arrive out of order.
                                    BackgroundUpdatingTerrainModelPercentComplete = Math.Max(progressInfo.ProgressPercentage, BackgroundUpdatingTerrainModelPercentComplete);
                                    return BackgroundUpdatingTerrainModelPercentComplete;
                                }, DispatcherPriority.Send);
                            }, cancellationToken);

                        MeshHelpers.RemoveVerySmallTriangles(result.mesh, cancellationToken);
                        return result;
                    }, cancellationToken)
                    .ContinueWith(
                        task => setMesh(task, hashCode, grid3dHashCode, targetQuality, cancellationToken),
                        cancellationToken);
            }
            catch (Exception exception)
            {
                // Only failures while starting the task land here; errors inside the task surface
                // in setMesh through task.Result.
                Console.WriteLine("TerrainCacheError A: " + exception.Message);
                Telemetry.TrackException(exception);
            }
        }

        /// <summary>
        /// Maps quality to an error tolerance (Low 0.005, Medium 0.002, High 0.001), shrinks the
        /// grid to the quality's size, turns it into a mesh and simplifies it within that
        /// tolerance. Any other quality, Dead included, throws ArgumentOutOfRangeException.
        /// </summary>
        private static (DMesh3 mesh, Point offset) produceSimpleMesh(
            double[,] fullSizeGrid,
            Rect envelope,
            double nullValue,
            Quality modelQuality,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            double maxError;
            switch (modelQuality)
            {
                case Quality.Low:
                    maxError = 0.005;
                    break;
                case Quality.Medium:
                    maxError = 0.002;
                    break;
                case Quality.High:
                    maxError = 0.001;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(modelQuality), modelQuality, null);
            }

            // The quality's integer value is the size limit.
            var shrunkToMaxSizeArray =
                GridHelpers.LimitGridSize(fullSizeGrid, (int)modelQuality, nullValue, true);
            // Cancellation is checked between the expensive steps; inside SimplifyMeshMaxError the
            // token is passed on.
            cancellationToken.ThrowIfCancellationRequested();

            envelope = new Rect(0, 0, envelope.Width, envelope.Height); // zero out the offset to prevent overflow errors

            // ToMesh returns the mesh and an offset; the same offset is returned to the caller and
            // later given to CreateMeshGeometry3DFromDMesh.
            var meshFromGridTuple = MeshHelpers.ToMesh(shrunkToMaxSizeArray, envelope, nullValue);
            var mesh = meshFromGridTuple.Item1;
            var meshFromGridOffset = meshFromGridTuple.Item2;
            cancellationToken.ThrowIfCancellationRequested();
            mesh = MeshHelpers.SimplifyMeshMaxError(mesh,
                maxError,
                meshFromGridOffset,
                shrunkToMaxSizeArray,
                envelope,
                nullValue,
                progressChanged,
                cancellationToken);

            return (mesh, meshFromGridOffset);
        }

        /// <summary>
        /// Continuation of the background run. task.Result rethrows a failure wrapped in an
        /// AggregateException, which the catch blocks sort into cancellation, ignored, and real
        /// errors, logged and reported. The mesh is cached even when cancellation arrives right
        /// after it finished, and it is applied only if the Grid3d is still the one the run was
        /// started for.
        /// </summary>
        private void setMesh(Task<(DMesh3 mesh, Point offset)> task,
            int hashCode,
            int grid3dHashCode,
            Quality targetQuality,
            CancellationToken token = default(CancellationToken))
        {
            try
            {
                var mesh = task.Result.mesh;
                if (mesh == null) return;

                // Evicts from the front, the oldest entry, until there is room for one more.
                while (_terrainCache.Count >= CACHED_TERRAIN_MODEL_COUNT)
                {
                    _terrainCache.RemoveAt(0);
                }

                // Cached before the cancellation check, so a finished mesh can be reused by a
                // later request with the same content.
                _terrainCache.Add((hashCode, task.Result.offset, mesh, targetQuality));

                token.ThrowIfCancellationRequested();
                DispatcherHelper.RunOnUI(() =>
                {
                    // Checked again on the UI thread because the run may have been cancelled while
                    // the call was queued.
                    token.ThrowIfCancellationRequested();
                    // A hash mismatch means SetGrid replaced the grid meanwhile and this mesh
                    // belongs to the old one.
                    if (grid3dHashCode == _grid3d?.GetHashCode())
                    {
                        setMeshDirect(mesh, task.Result.offset);
                    }
                }, DispatcherPriority.Send);
            }
            catch (AggregateException e) when (e.InnerExceptions.Any(exc => exc is OperationCanceledException))
            {
                // ignore
            }
            catch (Exception e)
            {
                // Cancellation can also arrive unwrapped, for example from the token check before
                // the UI call, so it is filtered here too.
                if (!(e is TaskCanceledException) && !(e is OperationCanceledException))
                {
                    Console.WriteLine("Unexpected mesh simplification error: " + e.Message);
                    Telemetry.TrackException(e);
                }
            }
            finally
            {
                try
                {
                    // Whatever the outcome, progress returns to 100; an InvalidOperationException
                    // from the dispatcher after the window closes is swallowed.
                    DispatcherHelper.RunOnUI(() => BackgroundUpdatingTerrainModelPercentComplete = 100);
                }
                catch (InvalidOperationException)
                {
                    // this is okay, happens when reporting after window closes
                }
            }
        }

        /// <summary>
        /// Resets progress to 100 and cancels, disposes and forgets the current token source; with
        /// nothing running it only resets progress.
        /// </summary>
        public void CancelMeshSimplifier()
        {
            BackgroundUpdatingTerrainModelPercentComplete = 100;
            if (_terrainModelGeneratorCanceller != null)
            {
                _terrainModelGeneratorCanceller.Cancel();
                _terrainModelGeneratorCanceller.Dispose();
                _terrainModelGeneratorCanceller = null;
            }
        }

        private CancellationTokenSource _terrainModelGeneratorCanceller;

        /// <summary>
        /// Converts a simplified mesh into WPF geometry sized exactly to the grid extent's width
        /// and height with MinZ as base, and swaps it into the current Grid3d. With no grid or
        /// extent it reports a NullReferenceException to Telemetry instead of throwing.
        /// </summary>
        private void setMeshDirect(DMesh3 workingMesh, Point offset)
        {
            var gridNull = _grid3d == null;
            var extentNull = _grid3d?.Extent == null;

            if (!gridNull && !extentNull)
            {
                // Strictly limit the extent of the model so it perfectly covers the final tile.
                var extentWidth = _grid3d.Extent.MaxX - _grid3d.Extent.MinX;
                var extentHeight = _grid3d.Extent.MaxY - _grid3d.Extent.MinY;
                var meshGeometry =
                    MeshHelpers.CreateMeshGeometry3DFromDMesh(workingMesh, offset, extentWidth, extentHeight,
                        _grid3d.Extent.MinZ, false);
                _grid3d.SetMeshGeometryDirect(meshGeometry);
            }
            else
            {
                var ex = new NullReferenceException($"Probable null reference exception avoided: _grid3d is {(gridNull ? "" : "not")} nulland its Extent is {(extentNull ? "" : "not")} null.");
                Telemetry.TrackException(ex);
            }
        }

        /// <summary>
        /// Raster given to SetGrid(RasterStoreFast); kept while auto grids are shown so clearing
        /// AutoElevationGrid can restore it, and used for elevation lookups in UpdatePosition and
        /// for the grid hit test in ZoomToAreaExtent.
        /// </summary>
        private RasterStoreFast _sourceRasterStore;
        /// <summary>
        /// Last stored machine position in UTM; default(Point3DAndHeading) means none yet, and
        /// createOverlay, RefreshTractorIcon, SetZScale and the 3D press handling do nothing in
        /// that state.
        /// </summary>
        private Point3DAndHeading _position1Utm;
        /// <summary>
        /// Second and third machine positions; null when the configuration does not supply them.
        /// </summary>
        private Point3DAndHeading? _position2Utm;
        private Point3DAndHeading? _position3Utm;

        #endregion private dependency properties

        /// <summary>
        /// Wires pointer and touch events from both the viewer and the top canvas, reads the DPI
        /// scale and starts mirroring ClickableElements onto canvasTop.
        /// </summary>
        public ControlTrackMap3D()
        {
            InitializeComponent();
            // Triggers OnViewWidthChanged, which also pushes the value to the viewer.
            ViewWidth = 100.0d;
            control3dViewer.IsHitTestVisible = true;
            // The viewer's own mouse handling is off; camera movement comes only from the handlers
            // wired below.
            control3dViewer.MouseInteractionIsEnabled = false;
            control3dViewer.ReferenceGridLinesColor = REFERENCE_GRID_COLOR;
            control3dViewer.ReferenceGridLines3d = false;
            // SystemParameters.Dpi is not public, so it is read through reflection.
            var dpi = (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
            _actualSizeToPixelsScale = dpi / 96.0;

            // Both the viewer and canvasTop feed the same handlers, and the handlers always
            // measure positions against control3dViewer, so presses on a canvas shape behave like
            // presses on the map.
            control3dViewer.MouseWheel += onMouseWheel;
            control3dViewer.ManipulationStarted += onManipulationStarted;
            control3dViewer.ManipulationDelta += onManipulationDelta;
            control3dViewer.ManipulationCompleted += onManipulationCompleted;
            control3dViewer.MouseDown += onMouseDown;
            control3dViewer.MouseMove += onMouseMove;
            control3dViewer.MouseUp += onMouseUp;
            canvasTop.MouseDown += onMouseDown;
            canvasTop.MouseMove += onMouseMove;
            canvasTop.MouseUp += onMouseUp;

            // Canvas/UTM conversions use ActualWidth and ActualHeight, so top shapes are re-placed
            // after every resize.
            SizeChanged += (sender, args) => DrawTopShapes();

            // Snapshot of the collection, kept current after every change, because a Reset
            // notification carries no OldItems and the previous shapes must still be taken off the
            // canvas.
            var clickableElementsClone = ClickableElements.ToList();

            ClickableElements.CollectionChanged += (s, e) =>
            {
                // Add the event handlers to changes only
                foreach (var element in e.NewItems ?? new RedrawableElement[0])
                {
                    if (element is RedrawableElement redrawableElement)
                    {
                        // Each element converts its own points through these, so it always follows
                        // the current camera.
                        redrawableElement.CanvasPointToUTMPoint = topCanvasPointTo3DModelPoint;
                        redrawableElement.UTMPointToCanvasPoint = _3dModelPointToTopCanvasPoint;

                        if (e.Action == NotifyCollectionChangedAction.Add)
                        {
                            // Inserted at its index in the collection, so the canvas order follows
                            // the collection order.
                            canvasTop.Children.Insert(ClickableElements.IndexOf(redrawableElement), redrawableElement.Shape);
                        }
                        else if (e.Action == NotifyCollectionChangedAction.Remove)
                        {
                            canvasTop.Children.Remove(element: redrawableElement.Shape);
                        }

                        redrawableElement.Redraw();
                    }
                }

                // Remove the shapes of the removed items
                foreach (var element in e.OldItems ?? new RedrawableElement[0])
                {
                    if (element is RedrawableElement redrawableElement)
                    {
                        if(e.Action == NotifyCollectionChangedAction.Remove)
                        {
                            canvasTop.Children.Remove(element: redrawableElement.Shape);
                        }

                        redrawableElement.Redraw();
                    }
                }

                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    // On a Reset the shapes of the previous items are replaced by those of the
                    // current items, also when the list was empty before.
                    if (clickableElementsClone != null)
                    {
                        // Remove the shapes of the previous items
                        foreach (var element in clickableElementsClone)
                        {
                            // Every shape from the last snapshot is removed, then all current
                            // items are added with fresh converters.
                            canvasTop.Children.Remove(element: element.Shape);
                        }

                        // Add all the items to the canvas
                        foreach (var redrawableElement in ClickableElements)
                        {
                            redrawableElement.CanvasPointToUTMPoint = topCanvasPointTo3DModelPoint;
                            redrawableElement.UTMPointToCanvasPoint = _3dModelPointToTopCanvasPoint;
                            canvasTop.Children.Add(element: redrawableElement.Shape);
                        }
                    }
                }
                // Refreshed after every notification so the next Reset knows which shapes are on
                // the canvas.
                clickableElementsClone = ClickableElements.ToList();
            };

            setColors();
        }

        /// <summary>
        /// Clears the stored base brush before reading TrackModelBaseBrush and pushes it to the
        /// existing base model; with no base model it does nothing. updateModelTop does the same
        /// for the top model.
        /// </summary>
        public void updateModelBase(BladeModel bladeModel)
        {
            if (bladeModel.TractorModelBase != null)
            {
                bladeModel._trackModelBaseBrush = null;
                control3dViewer.UpdateModel(bladeModel.TractorModelBase, bladeModel.TrackModelBaseBrush);
            }
        }

        public void updateModelTop(BladeModel bladeModel)
        {
            if (bladeModel.TractorModelTop != null)
            {
                bladeModel._trackModelTopBrush = null;
                control3dViewer.UpdateModel(bladeModel.TractorModelTop, bladeModel.TrackModelTopBrush);
            }
        }

        #region public methodes

        /// <summary>
        /// Loads a raster, which must not be null (ArgumentException otherwise). _sourceRasterStore
        /// is cleared and AutoElevationGrid turned off before the grid is built, so the
        /// AutoElevationGrid callback, which rebuilds from _sourceRasterStore when that is
        /// non-null, cannot rebuild from the previous raster. The raster is stored afterwards and
        /// the vector overlays are dropped so they are rebuilt for the new extent.
        /// </summary>
        public void SetGrid(RasterStoreFast raster, CreateTextureOptions autoCreateTexture = CreateTextureOptions.Automatically)
        {
            if (raster == null)
            {
                throw new ArgumentException(message: "Grid cannot be null.", paramName: "grids");
            }

            _sourceRasterStore = null;
            AutoElevationGrid = false;
            var envelope = raster.Envelope;
            SetGrid(grid:raster.Grid, extent:envelope, nullValue:raster.NullValue, autoCreateTexture:autoCreateTexture);
            _sourceRasterStore = raster;

            deleteVectorOverlays();
        }

        /// <summary>
        /// Swaps the elevations of the current grid without building a new Grid3d, so the grid
        /// keeps its hash and texture. Does nothing without a grid or raster.
        /// </summary>
        public void Override3DGrid(RasterStoreFast rasterStore, double zMin, bool isAsApplied)
        {
            if (HasGrid && rasterStore != null)
            {
                var arrayToShow =
                    GridHelpers.LimitGridSize(rasterStore.Grid, TerrainModelPixelCount, rasterStore.NullValue, true);
                // ReplaceMesh receives both the shrunk array to show and the full grid, together
                // with zMin.
                _grid3d.ReplaceMesh(arrayToShow, rasterStore.Grid, zMin);

                if (isAsApplied)
                {
                    // As-applied data is shown unsimplified, so a running simplification for older
                    // data is stopped; other data starts a run that the cache may serve.
                    CancelMeshSimplifier();
                }
                else
                {
                    rekickOffMeshSimplifierWhenNeeded(rasterStore.Grid, rasterStore.NullValue,
                        rasterStore.Envelope, arrayToShow, 
                        _grid3d.GetHashCode());
                }
            }
        }

        /// <summary>
        /// Builds a new Grid3d for the given grid. Coordinates inside the scene are relative to the
        /// extent's lower left corner, which becomes SceneOrigin. The texture is made before the
        /// Grid3d, so its colour range is taken from the given grid itself.
        /// </summary>
        public void SetGrid(double[,] grid, Rect extent, double nullValue,
            CreateTextureOptions autoCreateTexture = CreateTextureOptions.Automatically,
            bool coverPixelsFully = false)
        {
            // Set first because the Grid3d size, the scene origin and the horizon plane below are
            // derived from it.
            GridExtent = extent;

            // Z range of the raw grid; with no valid cell it stays double.MaxValue /
            // double.MinValue.
            getGridZRange(grid, nullValue, out var gridZMin, out var gridZMax);
            ElevationTexture = autoCreateTexture == CreateTextureOptions.Automatically
                ? CreateElevationBitmap(grid, nullValue, zMin: gridZMin, zMax: gridZMax)
                : null;

            var arrayToShow = // side effect: the array is copied to a new array
                GridHelpers.LimitGridSize(grid, TerrainModelPixelCount, nullValue, true);

            // The mesh spans 0..Width and 0..Height in scene coordinates; SceneOrigin remembers
            // the UTM corner.
            _grid3d = new Grid3d(arrayToShow, new Point(0, 0),
                new Size(GridExtent.Width, GridExtent.Height), nullValue, ElevationTexture)
            {
                SceneOrigin = new Point(GridExtent.X, GridExtent.Y),
            };

            // Fully transparent background, so areas without texture show what lies behind.
            _grid3d.BackgroundColor = Color.FromArgb(0, 255, 255, 255);
            control3dViewer.SceneOrigin = _grid3d.SceneOrigin;
            control3dViewer.AddGrids(_grid3d);
            // Redrawn now because its height depends on the new ZMin.
            DrawHorizonPlane();

            // Only a 2x2 grid built with coverPixelsFully, the flat auto grid, skips
            // simplification; every other grid starts a run.
            if (!coverPixelsFully || 
                (grid.GetLength(dimension:0) != 2 || 
                grid.GetLength(dimension:1) != 2)
            )
            {
                rekickOffMeshSimplifierWhenNeeded(grid, nullValue, extent, arrayToShow, _grid3d.GetHashCode());
            }

            // Machine models and crosshairs belong to the old scene; the next UpdatePosition draws
            // them again.
            TractorCrosshairs.Visibility = Visibility.Collapsed;
            DeleteAllTrackingModel();

            control3dViewer.ZScale = MapZScale;
            // Overlay and underlay textures are re-applied because they are positioned relative to
            // the new GridExtent.
            RedrawOverlayImages();
            RedrawUnderlayImages();
        }

        /// <summary>
        /// Clears overlay texture slots and re-adds OverlayImages in order with their transparency.
        /// Grid secondary indices are one less than SetTexture indices, so overlays occupy grid
        /// slots from 99 up; three overlays use SetTexture indices 100, 101 and 102. A null
        /// OverlayImages makes the loop condition false, so the call only clears.
        /// </summary>
        public void RedrawOverlayImages()
        {
            // Remove the overlay images set before.
            // The secondary texture indices of the grid are one less than the texture indices used here.
            var currentTextures = _grid3d.GetSecondaryTextureOpacities()
                .Select(g => g.Item1)
                .Where(i => i != WATER_SIM_INDEX - 1)
                .ToList();

            // Slots below 99 hold other textures, such as the vector overlays, and are left alone.
            foreach (var i in currentTextures)
            {
                if(i >= OVERLAYIMAGE_TEXTURE_START_INDEX - 1)
                {
                    RemoveTexture(i + 1);
                }
            }

            for (var i = 0; i < OverlayImages?.Count; i ++)
            {
                var overlayImage = OverlayImages[i];
                var texture_index = i + OVERLAYIMAGE_TEXTURE_START_INDEX;
                SetTexture(overlayImage.Image.Bitmap, overlayImage.Image.Extent, texture_index);
                SetTextureOpacity(overlayImage.Transparency, texture_index);
            }
        }

        public GeoImageSaver MergedGeoImage { get; set; }

        /// <summary>
        /// Rebuilds the underlay plane 2.5 below ZMin from all visible underlay images. Each image
        /// becomes an ImageBrush layer in the plane's MaterialGroup, placed by its share of the
        /// union of all image extents; with createMergedOverlay and at least one unmerged image,
        /// the images are also painted into one bitmap exposed as MergedGeoImage.
        /// </summary>
        public void RedrawUnderlayImages(bool createMergedOverlay = false)
        {
            control3dViewer.RemoveModel(_underlayModel);
            _underlayModel = null;
            var images = UnderlayImages?.Where(i => i.Image != null && i.Transparency != 0);
            // Nothing visible: the old plane is already removed and MergedGeoImage keeps its
            // previous value.
            if (images?.Any() != true) return;
            var largestExtent = images.First().Image.Extent;
            foreach (var overlayImage in images.Skip(1))
            {
                largestExtent = Rect.Union(largestExtent, overlayImage.Image.Extent);
            }

            var union = largestExtent;

            // Plane rectangle moved into scene coordinates.
            largestExtent = new Rect(
                x: largestExtent.X - GridExtent.X,
                y: largestExtent.Y - GridExtent.Y,
                width: largestExtent.Width, height: largestExtent.Height);

            // 2.5 below ZMin keeps the plane under the terrain but above the horizon plane at 25
            // below.
            _underlayModel = control3dViewer.AddFlatPlane(largestExtent, ZMin - 2.5, new SolidColorBrush(_groundColor),
                "underlay-image");

            var materialGroup = _underlayModel.Material as MaterialGroup;

            // One bitmap pixel per map unit of the union.
            var bitmap = new System.Drawing.Bitmap((int)union.Width, (int)union.Height);
            var graphic = System.Drawing.Graphics.FromImage(bitmap);
            foreach (var model in images)
            {
                var geoImage = model.Image;

                // Placement as fractions of the union: for a union at (1000, 2000) sized 400 x 200
                // and an image at (1100, 2050) sized 100 x 50, the viewport is (0.25, -0.25, 0.25,
                // 0.25).
                var offsetLeft = geoImage.Extent.BottomLeft.X - union.BottomLeft.X;
                var offsetBottom = geoImage.Extent.BottomLeft.Y - union.BottomLeft.Y;
                var zoomVertical = geoImage.Extent.Height / union.Height;
                var zoomHorizontal = geoImage.Extent.Width / union.Width;
                var percentOffsetLeft = offsetLeft / union.Width;
                var percentOffsetBottom = (offsetBottom / union.Height) * -1;

                var brush = new ImageBrush
                {
                    ImageSource = model.BitmapImage,
                    Viewport = new Rect(percentOffsetLeft, percentOffsetBottom, zoomHorizontal, zoomVertical),
                    Opacity = model.Transparency
                };
                // Frozen brushes and materials can be shared and are not changed later.
                brush.Freeze();
                materialGroup.Children.Add(new DiffuseMaterial()
                {
                    Brush = brush,
                });

                if (createMergedOverlay)
                {
                    // Merging runs only while some visible image is not yet merged.
                    if (images.Any(i => !i.IsMerged))
                    {
                        // Resized to the union and drawn over the whole bitmap; Matrix33 scales
                        // alpha, so Transparency 0.5 halves each pixel's opacity.
                        var sideFixed = BitmapHelpers.ResizeByScreenCoordinate(geoImage.Bitmap, geoImage.Extent, union);
                        var source = sideFixed.ToBitmap();
                        source.MakeTransparent();

                        var matrix = new ColorMatrix
                        {
                            Matrix33 = (float)model.Transparency
                        };
                        var imgAttribute = new ImageAttributes();
                        imgAttribute.SetColorMatrix(matrix, ColorMatrixFlag.Default,
                            ColorAdjustType.Bitmap);
                        graphic.DrawImage(source, new System.Drawing.Rectangle(0, 0, (int)union.Width, (int)union.Height), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, imgAttribute);
                    }
                }
            }

            // Frozen once all layers are in.
            materialGroup.Freeze();
            // Cleared on every call that reaches this point, so it is set only when merging was
            // asked for and something unmerged exists; zone data comes from the first image.
            MergedGeoImage = null;
            if (createMergedOverlay)
            {
                if (images.Any(i => !i.IsMerged))
                {
                    MergedGeoImage = new GeoImageSaver
                    {
                        Name = Translation._("Merged overlays"),
                        Extent = union,
                        BitmapArray = bitmap.ToByteArray(),
                        UtmNS = images.First().Image.UtmNS,
                        UtmZone = images.First().Image.UtmZone,
                    };
                }
            }
        }

        /// <summary>
        /// Lays out the given images over the union of their extents like RedrawUnderlayImages and
        /// always paints them, scaled by Transparency, into one bitmap returned as a GeoImageSaver
        /// with that union extent; null or empty input returns null.
        /// </summary>
        public GeoImageLib.GeoImages.GeoImage MergeImages(IEnumerable<OverlayImage> imageModels, string mergedImageName)
        {
            if (imageModels?.Any() != true)
            {
                return null;
            }

            var largestExtent = imageModels.First().Image.Extent;
            foreach (var overlayImage in imageModels.Skip(1))
            {
                largestExtent = Rect.Union(largestExtent, overlayImage.Image.Extent);
            }

            var union = largestExtent;

            largestExtent = new Rect(
                x: largestExtent.X - GridExtent.X,
                y: largestExtent.Y - GridExtent.Y,
                width: largestExtent.Width, height: largestExtent.Height);

            var model = control3dViewer.CreateFlatPlane(largestExtent, ZMin - 2.5, new SolidColorBrush(_groundColor),
                "merged-image");

            var materialGroup = model.Material as MaterialGroup;

            var bitmap = new System.Drawing.Bitmap((int)union.Width, (int)union.Height);
            var graphic = System.Drawing.Graphics.FromImage(bitmap);
            foreach (var overlayImage in imageModels)
            {
                var geoImage = overlayImage.Image;
                var offsetLeft = geoImage.Extent.BottomLeft.X - union.BottomLeft.X;
                var offsetBottom = geoImage.Extent.BottomLeft.Y - union.BottomLeft.Y;
                var zoomVertical = geoImage.Extent.Height / union.Height;
                var zoomHorizontal = geoImage.Extent.Width / union.Width;
                var percentOffsetLeft = offsetLeft / union.Width;
                var percentOffsetBottom = (offsetBottom / union.Height) * -1;

                var brush = new ImageBrush
                {
                    ImageSource = overlayImage.BitmapImage,
                    Viewport = new Rect(percentOffsetLeft, percentOffsetBottom, zoomHorizontal, zoomVertical),
                    Opacity = overlayImage.Transparency
                };
                brush.Freeze();
                materialGroup.Children.Add(new DiffuseMaterial()
                {
                    Brush = brush,
                });

                var sideFixed = BitmapHelpers.ResizeByScreenCoordinate(geoImage.Bitmap, geoImage.Extent, union);
                var source = sideFixed.ToBitmap();
                source.MakeTransparent();

                var matrix = new ColorMatrix
                {
                    Matrix33 = (float)overlayImage.Transparency
                };
                var imgAttribute = new ImageAttributes();
                imgAttribute.SetColorMatrix(matrix, ColorMatrixFlag.Default,
                    ColorAdjustType.Bitmap);
                graphic.DrawImage(source, new System.Drawing.Rectangle(0, 0, (int)union.Width, (int)union.Height), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, imgAttribute);
            }

            materialGroup.Freeze();

            return new GeoImageSaver
            {
                Name = mergedImageName,
                Extent = union,
                Bitmap = bitmap.ToBitmapSource(),
                UtmNS = imageModels.First().Image.UtmNS,
                UtmZone = imageModels.First().Image.UtmZone,
            };
        }

        /// <summary>
        /// Removes the old plane and adds a 10000-unit square centred on the grid, 25 below ZMin,
        /// in the ground colour. For a 400 x 200 grid the square starts at (-4800, -4900).
        /// </summary>
        public GeometryModel3D DrawHorizonPlane()
        {
            control3dViewer.RemoveModel(HorizonPlaneModel);
            double length = 10000;
            var rect = new Rect(
                x: (-length / 2d) + (GridExtent.Width / 2d),
                y: (-length / 2d) + (GridExtent.Height / 2d),
                width: length, height: length);

            HorizonPlaneModel = control3dViewer.AddFlatPlane(rect, ZMin - 25, new SolidColorBrush(_groundColor), "Horizon");

            if (HorizonPlaneModel.CanFreeze)
            {
                HorizonPlaneModel.Freeze();
            }

            return HorizonPlaneModel;
        }

        /// <summary>
        /// Colours each cell by the selected continuous colour table between zMin and zMax;
        /// nullValue is passed on to the helper.
        /// </summary>
        public static BitmapSource CreateElevationBitmap(double[,] grid, double nullValue, double zMin, double zMax)
        {
            return RasterBitmapHelpers.CreateBitmapUsingContinuousColors(
                grid,
                nullValue,
                new DataStatistics() { Minimum = zMin, Maximum = zMax },
                ColorTablesLib.SelectedContinuousColorTable(),
                RasterDataTypes.Float,
                true);
        }

        /// <summary>
        /// Scans every cell, skipping nullValue and NaN; the NaN test matters when nullValue is
        /// NaN, since NaN never equals itself.
        /// </summary>
        private static void getGridZRange(double[,] grid, double nullValue, out double zMin, out double zMax)
        {
            zMin = double.MaxValue;
            zMax = double.MinValue;
            foreach (var value in grid)
            {
                if (value == nullValue || double.IsNaN(value)) continue;
                if (value < zMin) zMin = value;
                if (value > zMax) zMax = value;
            }
        }

        /// <summary>
        /// Min and max over the ZStatistics of each non-null store; with no stores the outputs stay
        /// double.MaxValue and double.MinValue.
        /// </summary>
        public static void GetZRange<T>(
            IEnumerable<T> rasterStores,
            out double zMin,
            out double zMax) where T : RasterStore, new()
        {
            zMin = double.MaxValue;
            zMax = double.MinValue;
            foreach (var rasterStore in rasterStores)
            {
                if (rasterStore == null) continue;
                var statistics = rasterStore.ZStatistics;
                if (statistics.Minimum < zMin)
                {
                    zMin = statistics.Minimum;
                }

                if (statistics.Maximum > zMax)
                {
                    zMax = statistics.Maximum;
                }
            }
        }

        public static void OnDisplayModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ControlTrackMap3D)?.onDisplayModeChanged(newMode:(DisplayModes)e.NewValue);
        }

        /// <summary>
        /// 2D clears the far-away texture so only the close overlay shows and uses an orthographic
        /// camera; 3D puts the far-away bitmap back over the whole grid at ShapesOpacity and uses a
        /// perspective camera. Both rebuild the close overlay, re-centre on the last position and
        /// refresh the background.
        /// </summary>
        private void onDisplayModeChanged(DisplayModes newMode)
        {
            if (newMode == DisplayModes.TwoD)
            {
                if (HasGrid)
                {
                    _grid3d.SetSecondaryTexture(VECTOR_BASE_TEXTURE_INDEX, (BitmapSource)null, 0, 0, 0, 0, -1);
                    createOverlay();
                }

                control3dViewer.CameraType = ThreeDViewer.CameraTypes.Orthographic;
            }
            else
            {
                if (HasGrid)
                {
                    if (_vectorOverlayFarAway != null)
                    {
                        _grid3d.SetSecondaryTexture(VECTOR_BASE_TEXTURE_INDEX, _vectorOverlayFarAway.OverlayBitmap, 1, 1, 0, 0, ShapesOpacity);
                    }

                    createOverlay();
                }

                control3dViewer.CameraType = ThreeDViewer.CameraTypes.Perspective;
            }

            if (HasGrid)
            {
                if (_position1Utm != default(Point3DAndHeading)) UpdatePosition(utmPosition1: _position1Utm, ScrollModes.ScrollCentered, updateCameraOnly: true);
            }

            setColors();
        }

        public static void OnInteractionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ControlTrackMap3D)?.onInteractionModeChanged(
                newMode: (InteractionModes)e.NewValue, 
                oldMode: (InteractionModes)e.OldValue);
        }

        /// <summary>
        /// Returning after EditLine skips the second check; one old mode can match only one of
        /// them.
        /// </summary>
        private void onInteractionModeChanged(InteractionModes newMode, InteractionModes oldMode)
        {
            if (oldMode == InteractionModes.EditLine)
            {
                ClearABLine();

                return;
            }

            if (oldMode == InteractionModes.EditPointLabel)
            {
                ClearPointLabelCursor();
            }
        }

        /// <summary>
        /// The camera-only update passes no scroll mode, so UpdatePosition reads the new
        /// ScrollMode2d.
        /// </summary>
        public static void OnScrollModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as ControlTrackMap3D;
            if (c.HasGrid)
            {
                if (c._position1Utm != default(Point3DAndHeading)) c.UpdatePosition(c._position1Utm,updateCameraOnly: true, utmPosition2: c._position2Utm, utmPosition3: c._position3Utm);
            }
        }

        /// <summary>
        /// Pushes the width to the viewer, rebuilds the close overlay for the new scale and
        /// re-places top shapes.
        /// </summary>
        public static void OnViewWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as ControlTrackMap3D;
            c.control3dViewer.CameraViewWidth = (double)e.NewValue;
            c.createOverlay();
            c.DrawTopShapes();
        }

        public static void OnRotate2DViewWithHeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ControlTrackMap3D)?.onRotate2DViewWithHeadingChanged((bool)e.NewValue);
        }

        public static void OnAutoElevationGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ControlTrackMap3D)?.onAutoElevationGridChanged((bool)e.NewValue);
        }

        /// <summary>
        /// In 2D, repeats a full position update with the stored positions; other modes ignore the
        /// change.
        /// </summary>
        private void onRotate2DViewWithHeadingChanged(bool newValue)
        {
            if (DisplayMode == DisplayModes.TwoD)
            {
                UpdatePosition(utmPosition1: _position1Utm, utmPosition2: _position2Utm, utmPosition3: _position3Utm);
            }
        }

        /// <summary>
        /// Redraws machine models at the stored positions unless models are hidden or no position
        /// exists.
        /// </summary>
        public void RefreshTractorIcon()
        {
            if (!IsTrackingModelVisible || _position1Utm == default(Point3DAndHeading))
            {
                return;
            }

            updateTractorModel(_position1Utm, _position2Utm, _position3Utm);
        }

        /// <summary>
        /// Camera-only, centred jump to the grid centre keeping the last heading; stored positions
        /// are unchanged.
        /// </summary>
        public void FocusCameraOnCenter()
        {
            UpdatePosition(utmPosition1: new Point3DAndHeading(GridCenter, _position1Utm.Heading,
                    _position1Utm.TravelDirection, _position1Utm.LastDirection), ScrollModes.ScrollCentered,
                updateCameraOnly: true);
        }

        /// <summary>
        /// Updates the machine positions and moves the camera accordingly.
        /// </summary>
        /// <param name="utmPosition1">Machine position 1</param>
        /// <param name="scrollMode2d_">Scroll mode to use instead of <see cref="ScrollMode2d"/>.</param>
        /// <param name="updateCameraOnly">If set to true, only the camera is moved and the stored positions are not updated.</param>
        /// <param name="utmPosition2">Machine position 2</param>
        /// <param name="utmPosition3">Machine position 3</param>
        public void UpdatePosition(
            Point3DAndHeading utmPosition1,
            ScrollModes? scrollMode2d_ = default(ScrollModes?),
            bool updateCameraOnly = false,
            Point3DAndHeading? utmPosition2 = default(Point3DAndHeading?),
            Point3DAndHeading? utmPosition3 = default(Point3DAndHeading?)
        )
        {
            // Lifts positions onto the terrain: when a changed position lies below the raster
            // value at its X/Y, its Z is raised to that value, so 100.0 over terrain at 100.4
            // becomes 100.4 while 101.0 stays. Unchanged positions skip the lookup.
            if (_sourceRasterStore != null)
            {
                if (utmPosition1 != _position1Utm)
                {
                    double elevation = RasterMorphs.GetRasterValueClosestQuad(_sourceRasterStore, utmPosition1.X, utmPosition1.Y, false);
                    if (elevation > utmPosition1.Z && elevation != _sourceRasterStore.NullValue)
                        utmPosition1 = new Point3DAndHeading((Point)utmPosition1, elevation, utmPosition1.Heading,  utmPosition1.TravelDirection,  utmPosition1.LastDirection);
                }

                if (utmPosition2 is Point3DAndHeading a2 && utmPosition2 != _position2Utm)
                {
                    double elevation = RasterMorphs.GetRasterValueClosestQuad(_sourceRasterStore, a2.X, a2.Y, false);
                    if (elevation > a2.Z && elevation != _sourceRasterStore.NullValue)
                        utmPosition2 = new Point3DAndHeading((Point)a2, elevation, a2.Heading,  a2.TravelDirection,  a2.LastDirection);
                }

                if (utmPosition3 is Point3DAndHeading a3 && utmPosition3 != _position3Utm)
                {
                    double elevation = RasterMorphs.GetRasterValueClosestQuad(_sourceRasterStore, a3.X, a3.Y, false);
                    if (elevation > a3.Z && elevation != _sourceRasterStore.NullValue)
                        utmPosition3 = new Point3DAndHeading((Point)a3, elevation, a3.Heading,  a3.TravelDirection,  a3.LastDirection);
                }
            }

            // An explicit argument wins over ScrollMode2d; before any position exists the camera
            // always centres.
            var scrollMode2d = scrollMode2d_ ?? ScrollMode2d;

            if (_position1Utm == default(Point3DAndHeading))
            {
                scrollMode2d = ScrollModes.ScrollCentered;
            }

            // Camera-only calls neither store positions, grow the auto grid nor move the camera
            // target.
            if (!updateCameraOnly)
            {
                _position1Utm = utmPosition1;
                _position2Utm = utmPosition2;
                _position3Utm = utmPosition3;

                if (AutoElevationGrid && AutoExtendGridOnPositionUpdate)
                {
                    CheckAutoGridCoverage((Point3D)_position1Utm);
                }

                // NoScroll leaves the target where the user put it.
                if (scrollMode2d != ScrollModes.NoScroll)
                {
                    _cameraTarget = (Point)_position1Utm;
                    _cameraTargetElevation = _position1Utm.Z;
                    _cameraTargetHeading = _position1Utm.Facing;
                }
            }

            // Auto grids are flat at _autoGridElevation, so positions are pinned to that height
            // and drawn without exaggeration.
            var zScale = _grid3d.ZScale;
            if (AutoElevationGrid)
            {
                utmPosition1.Z = _autoGridElevation;

                if (utmPosition2 is Point3DAndHeading autoPosition2)
                {
                    utmPosition2 = new Point3DAndHeading(autoPosition2.X, autoPosition2.Y, _autoGridElevation, autoPosition2.Heading, autoPosition2.TravelDirection, autoPosition2.LastDirection);
                }

                if (utmPosition3 is Point3DAndHeading autoPosition3)
                {
                    utmPosition3 = new Point3DAndHeading(autoPosition3.X, autoPosition3.Y, _autoGridElevation, autoPosition3.Heading, autoPosition3.TravelDirection, autoPosition3.LastDirection);
                }

                zScale = 1;
            }

            // Scene coordinates of position 1.
            var world3dX = utmPosition1.X - GridExtent.X;
            var world3dY = utmPosition1.Y - GridExtent.Y;

            // Models move only on real updates, not on camera-only calls.
            if (IsTrackingModelVisible && !updateCameraOnly)
            {
                updateTractorModel(utmPosition1, utmPosition2, utmPosition3);
            }

            // Heading angle is specified in compass degrees, 0deg = north, 90deg = east.
            var headingAngleRad = ((90 - utmPosition1.Facing) * Math.PI / 180.0);

            // headingAngleRad turns the compass facing (0 north, clockwise) into a math angle:
            // facing 0 gives 90 degrees, pointing +Y; facing 90 gives 0, pointing +X.
            if (DisplayMode == DisplayModes.TwoD)
            {
                if (control3dViewer.CameraType != ThreeDViewer.CameraTypes.Orthographic)
                {
                    control3dViewer.CameraType = ThreeDViewer.CameraTypes.Orthographic;
                }

                // Camera height sits 100 above the top of the exaggerated relief: ZMin 10, ZMax 30
                // and scale 2 give 50, so the camera is at 150.
                var world3dZ = ((ZMax - ZMin) * zScale) + ZMin;

                var cameraPosition3d = control3dViewer.CameraPosition;

                var cameraElevation = 100;
                var cameraUpDirection = control3dViewer.CameraUpDirection;

                // While the user drags, the camera stays where the pan put it.
                if (!_mouseDragging)
                {
                    switch (scrollMode2d)
                    {
                        case ScrollModes.NoScroll:
                            break;
                        case ScrollModes.ScrollCentered:
                            // set camera horizontal position at tractor horizontal position
                            cameraPosition3d = new Point3D(
                                x: world3dX,
                                y: world3dY,
                                z: world3dZ + cameraElevation);

                            break;
                        // Heading-up centres like ScrollCentered and turns the camera's up
                        // direction along the heading vector, so the travel direction points up
                        // the screen.
                        case ScrollModes.ScrollCenteredHeadingUp:
                            // set camera horizontal position at tractor horizontal position
                            cameraPosition3d = new Point3D(
                                x: world3dX,
                                y: world3dY,
                                z: world3dZ + cameraElevation);

                            // rotate the camera to face in the direction of motion
                            var cos2 = Math.Cos(headingAngleRad);
                            var sin2 = Math.Sin(headingAngleRad);
                            cameraUpDirection = new Vector3D(x: cos2, y: sin2, z: 0);

                            break;
                        // Edge scrolling moves the camera only as far as needed to keep the
                        // machine inside the inner 80 percent of the view.
                        case ScrollModes.ScrollEdge:

                            const double edgeMargin = 0.1;
                            cameraPosition3d = getEdgeScrollPosition((Point)utmPosition1, cameraPosition3d, edgeMargin);
                            break;
                    }
                }

                // 2D always looks straight down.
                control3dViewer.CameraUpDirection = cameraUpDirection;
                control3dViewer.CameraPosition = cameraPosition3d;

                var cameraLookDirection = new Vector3D(x: 0, y: 0, z: -1);
                control3dViewer.CameraLookDirection = cameraLookDirection;
            }
            else
            {
                // Without AutoPan3d, full updates leave the 3D camera alone and also skip the
                // overlay check and top-shape redraw.
                if (!updateCameraOnly && !AutoPan3d)
                {
                    return;
                }

                if (control3dViewer.CameraType != ThreeDViewer.CameraTypes.Perspective)
                {
                    control3dViewer.CameraType = ThreeDViewer.CameraTypes.Perspective;
                }

                // Camera-only calls then orbit the stored target rather than the machine.
                if (!AutoPan3d)
                {
                    world3dX = _cameraTarget.X - GridExtent.X;
                    world3dY = _cameraTarget.Y - GridExtent.Y;
                    headingAngleRad = ((90 - _cameraTargetHeading) * Math.PI / 180.0);
                    utmPosition1.Z = _cameraTargetElevation;
                }

                // Pitch used for the look direction, tilt included, kept within -10..89.5 degrees.
                var vertAngleDeg = _3dViewTiltAngleOffset + _3dViewVerticalAngleOffset;
                if (vertAngleDeg > 89.5)
                {
                    vertAngleDeg = 89.5;
                }
                else if (vertAngleDeg < -10)
                {
                    vertAngleDeg = -10;
                }

                // Pitch without tilt sets camera height and distance: at 20 degrees and ViewWidth
                // 100 the camera is 34.2 above and 94.0 behind its target.
                var vertAngleDeg2 = _3dViewVerticalAngleOffset;
                if (vertAngleDeg2 < 0)
                {
                    vertAngleDeg2 = 0;
                }
                else if (vertAngleDeg2 > 90)
                {
                    vertAngleDeg2 = 90;
                }

                var vertAngleRad = vertAngleDeg2 * (Math.PI / 180.0);
                var cameraHeightAboveTip = Math.Sin(vertAngleRad) * ViewWidth;
                var cameraDistanceFromTip = Math.Cos(vertAngleRad) * ViewWidth;
                headingAngleRad -= _3dViewHeadingAngleOffset * Math.PI / 180.0;

                // Calculate where the camera should look from and to
                var rotateTransform3D = new RotateTransform3D(
                    rotation: new AxisAngleRotation3D(
                        axis: VECTOR3D_UP,
                        angle: -(utmPosition1.Facing + _3dViewHeadingAngleOffset)));

                // Look direction is north rotated by -(Facing + heading offset) about up, since
                // compass angles run clockwise, then pitched down about the rotated +X axis; the
                // up direction is pitched the same way.
                var cameraLookDirection = rotateTransform3D.Transform(new Vector3D(0, 1, 0));

                var rotateAroundXAxis = new RotateTransform3D(
                    rotation: new AxisAngleRotation3D(
                        axis: rotateTransform3D.Transform(new Vector3D(1, 0, 0)),
                        angle: -vertAngleDeg));

                cameraLookDirection = rotateAroundXAxis.Transform(cameraLookDirection);

                var cameraUpDirection = rotateAroundXAxis.Transform(VECTOR3D_UP);

                var xOffset = Math.Cos(headingAngleRad);
                var yOffset = Math.Sin(headingAngleRad);

                // Auto grids use the raw height; otherwise the height is exaggerated relative to
                // ZMin like the terrain.
                double world3dZ;
                if (AutoElevationGrid)
                {
                    world3dZ = utmPosition1.Z + cameraHeightAboveTip;
                }
                else
                {
                    world3dZ = ((utmPosition1.Z - ZMin) * zScale) + ZMin + cameraHeightAboveTip;
                }

                // The camera sits behind the target along the heading, shifted by the pan offsets.
                var cameraPosition3d = new Point3D(
                    _3dViewOffsetX + world3dX - (xOffset * cameraDistanceFromTip),
                    _3dViewOffsetY + world3dY - (yOffset * cameraDistanceFromTip),
                    world3dZ);

                if (AutoPan3d)
                {
                    _cameraTarget = new Point(utmPosition1.X + _3dViewOffsetX, utmPosition1.Y + _3dViewOffsetY);
                }

                control3dViewer.CameraPosition = cameraPosition3d;
                control3dViewer.CameraLookDirection = cameraLookDirection;
                control3dViewer.CameraUpDirection = cameraUpDirection;
            }

            // Rebuilds the close overlay if the camera target moved far enough.
            checkOverlayCoverage();
            // Deferred auto grid, built once the first full update brings a position.
            // createAutoGrid ends with its own UpdatePosition, which redraws the top shapes, so
            // this call returns when a position is stored.
            if (AutoElevationGrid && AutoExtendGridOnPositionUpdate && _createAutoGrid && !updateCameraOnly)
            {
                _createAutoGrid = false;
                createAutoGrid((Point) utmPosition1, elevation: utmPosition1.Z , width: AUTO_GRID_DEFAULT_AREA_SIZE, height: AUTO_GRID_DEFAULT_AREA_SIZE);
                if (_position1Utm != default(Point3DAndHeading)) return;
            }

            DrawTopShapes();
        }
        
        /// <summary>
        /// Only moves the camera.
        /// </summary>
        private Point3D getEdgeScrollPosition(Point position, Point3D cameraPosition, double edgeMargin)
        {
            // work with relative coordinates from extent
            position.X = position.X - GridExtent.X;
            // Moves the camera along each axis only as far as needed to keep the machine within
            // radius of it. With ViewWidth 100 the margin is 10 and the radius 40, so a camera 55
            // east of the machine moves to 40 east. The vertical radius uses the aspect ratio: 800
            // x 600 gives 100 / 1.333 / 2 - 10 = 27.5, clamped at 0 for very wide views.
            position.Y = position.Y - GridExtent.Y;

            var width3d = ViewWidth;

            // define offset from camera to position which triggers movement
            var margin = width3d * edgeMargin;
            var radius = (width3d / 2) - margin;

            // calculate horizontal difference between position and camera position
            var diffX = cameraPosition.X - position.X;
            if (diffX > radius)
            {
                cameraPosition.X = position.X + radius;
            }
            else if (diffX < -radius)
            {
                cameraPosition.X = position.X - radius;
            }

            // calculate vertical difference between position and camera position
            var aspectRatio = ActualWidth / ActualHeight;
            var vertRadius = (width3d / aspectRatio / 2) - margin;

            if (vertRadius < 0d)
            {
                vertRadius = 0;
            }

            var diffY = cameraPosition.Y - position.Y;
            if (diffY > vertRadius)
            {
                cameraPosition.Y = position.Y + vertRadius;
            }
            else if (diffY < -vertRadius)
            {
                cameraPosition.Y = position.Y - vertRadius;
            }

            return cameraPosition;
        }

        /// <summary>
        /// Model dimensions: prism height 1, a forward shift of 1 when an implement is drawn, the
        /// top triangle 0.2 above the prism and implement plate height 0.9.
        /// </summary>
        public static readonly double TRACTOR_TRIANGLE_HEIGHT = 1.0;
        public static readonly double TRACTOR_Y_OFFSET = 1.0;
        public static readonly double TRACTOR_TOP_OFFSET = .2;

        public static readonly double TRACTORTRIANGLE_SWATHWIDTH_HEIGHT = .9;

        /// <summary>
        /// All three machines pick shifted or unshifted shapes from Implement1Width alone.
        /// </summary>
        private Point3D[] _tractorBaseVertices => Implement1Width == 0 ? _tractorBaseVerticesWithoutOffset : _tractorBaseVerticesWithOffset;
        private Point3D[] _tractorTopVertices => Implement1Width == 0 ? _tractorTopVerticesWithoutOffset : _tractorTopVerticesWithOffset;
        private Point3D[] _implementVerticies => Implement1Width == 0 ? _implementVerticiesWithoutOffset : _implementVerticiesWithOffset;

        private Point3D[]
            _tractorBaseVerticesWithoutOffset = createTractorBaseVertices(0);

        private Point3D[]
            _tractorBaseVerticesWithOffset = createTractorBaseVertices(TRACTOR_Y_OFFSET);

        /// <summary>
        /// Vertices of a triangular prism 4 wide and 4 long pointing along +Y: ground triangle,
        /// raised triangle, then both repeated; the base index list references all 15.
        /// </summary>
        private static Point3D[] createTractorBaseVertices(double yOffset)
        {
            return new Point3D[]
            {
                new Point3D(x: -2, y: -1 + yOffset, z: 0),
                new Point3D(x: 0, y: 3 + yOffset, z: 0),
                new Point3D(x: 2, y: -1 + yOffset, z: 0),
                new Point3D(x: -2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 0, y: 3 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                // Created enough to make a backfacing triangle, which is
                // needed to keep the tractor visible when we rotate the viewport 180 degrees around (yaw axis)
                new Point3D(x: -2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 0, y: 3 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: -2, y: -1 + yOffset, z: 0),
                new Point3D(x: 0, y: 3 + yOffset, z: 0),
                new Point3D(x: 2, y: -1 + yOffset, z: 0),
                new Point3D(x: -2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 0, y: 3 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
                new Point3D(x: 2, y: -1 + yOffset, z: TRACTOR_TRIANGLE_HEIGHT),
            };
        }

        private Point3D[]
            _tractorTopVerticesWithoutOffset = createTractorTopVertices(0);

        private Point3D[]
            _tractorTopVerticesWithOffset = createTractorTopVertices(TRACTOR_Y_OFFSET);

        /// <summary>
        /// Smaller triangle floating 0.2 above the prism as a cap.
        /// </summary>
        private static Point3D[] createTractorTopVertices(double yOffset)
        {
            return new Point3D[]
            {
                new Point3D(x: -1.2,
                    y: -0.5 + yOffset,
                    z: TRACTOR_TRIANGLE_HEIGHT + TRACTOR_TOP_OFFSET),
                new Point3D(x: 0,
                    y: 2.12 + yOffset,
                    z: TRACTOR_TRIANGLE_HEIGHT + TRACTOR_TOP_OFFSET),
                new Point3D(x: 1.2,
                    y: -0.5 + yOffset,
                    z: TRACTOR_TRIANGLE_HEIGHT + TRACTOR_TOP_OFFSET)
            };
        }

        private Point3D[]
            _implementVerticiesWithoutOffset = createImplementVertices(0);

        private Point3D[]
            _implementVerticiesWithOffset = createImplementVertices(TRACTOR_Y_OFFSET);

        /// <summary>
        /// Unit-wide implement plate from x -0.5 to 0.5, rising from the ground at y 0 to height
        /// 0.9 at y -1; getTrackShapeTransformed stretches X by the implement width and moves it
        /// back by 1.
        /// </summary>
        private static Point3D[] createImplementVertices(double yOffset)
        {
            return new Point3D[]
            {
                new Point3D(x: -.5, y: 0 + yOffset, z: 0),
                new Point3D(x: .5, y: 0 + yOffset, z: 0),
                new Point3D(x: -.5, y: -1 + yOffset, z: TRACTORTRIANGLE_SWATHWIDTH_HEIGHT),
                new Point3D(x: .5, y: -1 + yOffset, z: TRACTORTRIANGLE_SWATHWIDTH_HEIGHT),
                new Point3D(x: -.5, y: -1 + yOffset, z: 0),
                new Point3D(x: .5, y: -1 + yOffset, z: 0 ),
            };
        }

        /// <summary>
        /// Places the models for each configured machine and removes models of blades the
        /// configuration does not use. TwoFloat first merges positions 1 and 2 into their midpoint,
        /// or without a second position shifts position 1 by half of Implement1Width along X.
        /// </summary>
        private void updateTractorModel(
            Point3DAndHeading utmPosition1,
            Point3DAndHeading? utmPosition2 = default(Point3DAndHeading?),
            Point3DAndHeading? utmPosition3 = default(Point3DAndHeading?))
        {
            var zScale = AutoElevationGrid ? 1 : _grid3d.ZScale;

            // one combined model when two implements work like one
            if(ImplementConfiguration == ImplementConfiguration.TwoFloat)
            {
                if (utmPosition2 == null)
                {
                    utmPosition1 = new Point3DAndHeading(
                        utmPosition1.X + Implement1Width / 2,
                        utmPosition1.Y,
                        utmPosition1.Z,
                        utmPosition1.Heading,
                        utmPosition1.TravelDirection,
                        utmPosition1.LastDirection);
                }
                else
                {
                    var position2 = (Point3D)utmPosition2.Value;
                    utmPosition1 = new Point3DAndHeading(
                        (utmPosition1.X + position2.X) / 2,
                        (utmPosition1.Y + position2.Y) / 2,
                        (utmPosition1.Z + position2.Z) / 2,
                        utmPosition1.Heading,
                        utmPosition1.TravelDirection,
                        utmPosition1.LastDirection);
                }
            }

            Point3DAndHeading position3DAndHeading;
            double world3dX, world3dY, world3dZ;

            // first implement & tractor
            world3dX = utmPosition1.X - GridExtent.X;
            world3dY = utmPosition1.Y - GridExtent.Y;
            // Same vertical exaggeration as the terrain plus the grid's ZOffset.
            world3dZ = ((utmPosition1.Z - ZMin) * zScale) + ZMin + ZOffset;

            // the crosshairs are only shown in 2D mode when zoomed out far enough
            TractorCrosshairs.Visibility = 
                DisplayMode != DisplayModes.TwoD || 
                ViewWidth < 400
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            // Crosshairs are visible only in 2D with ViewWidth of at least 400; here they are
            // moved to position 1, or to the midpoint for TwoFloat.
            updateTractorCrosshairsPosition(
                ImplementConfiguration,
                utmPosition1.ToPoint(),
                utmPosition2.HasValue ? (Point?)(Point)utmPosition2.Value : null);

            // && binds tighter than ||, so blade 2 models are cleared for TwoFloat, or for
            // Floating when its implement blade exists.
            if (ImplementConfiguration == ImplementConfiguration.TwoFloat || 
                ImplementConfiguration == ImplementConfiguration.Floating && bladeModel2.ImplementBlade != null)
            {
                clearIcons(bladeModel2);
            }

            // Configurations ordered below ThreeFloat never draw a third machine.
            if (ImplementConfiguration < ImplementConfiguration.ThreeFloat && bladeModel3.ImplementBlade != null)
            {
                clearIcons(bladeModel3);
            }

            updateTractorTransforms(bladeModel1,world3dX, world3dY, world3dZ, utmPosition1, Implement1Width);

            // second implement & tractor
            if (ImplementConfiguration >= ImplementConfiguration.TwoFixed && utmPosition2 != null)
            {
                // TwoFloat already drew positions 1 and 2 as one model, so only the other
                // configurations from TwoFixed up draw a second machine.
                position3DAndHeading = (Point3DAndHeading)utmPosition2;

                if (ImplementConfiguration != ImplementConfiguration.TwoFloat)
                {
                    world3dX = utmPosition2.Value.X - GridExtent.X;
                    world3dY = utmPosition2.Value.Y - GridExtent.Y;
                    world3dZ = ((utmPosition2.Value.Z - ZMin) * zScale) + ZMin + ZOffset;
                    
                    updateTractorTransforms(bladeModel2, world3dX, world3dY, world3dZ, position3DAndHeading, Implement2Width);

                    updateSelectedBladeModel(bladeModel2);
                }
            }

            // third implement & tractor
            if (ImplementConfiguration == ImplementConfiguration.ThreeFloat && utmPosition3 != null)
            {
                // Third machine only for ThreeFloat with a third position.
                position3DAndHeading = (Point3DAndHeading)utmPosition3;

                world3dX = utmPosition3.Value.X - GridExtent.X;
                world3dY = utmPosition3.Value.Y - GridExtent.Y;
                world3dZ = ((utmPosition3.Value.Z - ZMin) * zScale) + ZMin + ZOffset;

                updateTractorTransforms(bladeModel: bladeModel3, x: world3dX, y: world3dY, z: world3dZ,
                    utmPosition: position3DAndHeading, implementWidth: Implement3Width);

                updateSelectedBladeModel(bladeModel3);
            }

            updateSelectedBladeModel(bladeModel1);
        }

        /// <summary>
        /// Removes the models of the given blade from the scene.
        /// </summary>
        private void clearIcons(BladeModel bladeModel)
        {
            control3dViewer.DeleteModel(bladeModel.TractorModelBase);
            control3dViewer.DeleteModel(bladeModel.TractorModelTop);
            control3dViewer.DeleteModel(bladeModel.ImplementBlade);
            bladeModel.TractorModelBase = null;     //set models null because those have to be drawn new
            bladeModel.TractorModelTop = null;
            bladeModel.ImplementBlade = null;
        }

        /// <summary>
        /// Base and top are only rotated and moved; the implement also gets its width scaling.
        /// </summary>
        private void updateTractorTransforms(
            BladeModel bladeModel, 
            double x, 
            double y, 
            double z, 
            Point3DAndHeading utmPosition, 
            double implementWidth)
        {
            bladeModel.TractorBaseTransformed = getTrackShapeTransformed(
                vertices:   _tractorBaseVertices, 
                x:          x, 
                y:          y, 
                z:          z, 
                utmPosition:utmPosition);

            bladeModel.TractorTopTransformed = getTrackShapeTransformed(
                vertices:   _tractorTopVertices,
                x:          x, 
                y:          y, 
                z:          z, 
                utmPosition:utmPosition);

            bladeModel.TrackImplementTransformed = getTrackShapeTransformed(
                vertices:   _implementVerticies,
                x:          x,
                y:          y,
                z:          z, 
                utmPosition:utmPosition, 
                implementWidth:implementWidth
            );
        }

        /// <summary>
        /// Rotates each vertex about up by -Facing, so a facing of 90 turns the tip at (0, 3) to
        /// (3, 0), east, then translates by x, y, z. With a width, X is scaled and Y moved back 1
        /// before rotating.
        /// </summary>
        private Point3D[] getTrackShapeTransformed(Point3D[] vertices, double x, double y, double z, Point3DAndHeading utmPosition, double? implementWidth = default(double?))
        {
            var rotateTransform3D = new RotateTransform3D(rotation: new AxisAngleRotation3D(axis: VECTOR3D_UP, angle: -utmPosition.Facing));

            var trackShapeTransformed = new Point3D[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var point3d = vertices[i];

                if (!implementWidth.HasValue)
                {
                    trackShapeTransformed[i] = rotateTransform3D.Transform(point: point3d);
                }
                else
                {
                    var offset = 1;
                    trackShapeTransformed[i] = rotateTransform3D.Transform(
                        new Point3D(
                            x: point3d.X * implementWidth ?? default(double),
                            y: point3d.Y - offset, z:
                            point3d.Z));
                }

                trackShapeTransformed[i].X += x;
                trackShapeTransformed[i].Y += y;
                trackShapeTransformed[i].Z += z;
            }

            return trackShapeTransformed;
        }
        
        /// <summary>
        /// Creates or updates the base, top and implement models and stores them back on the blade.
        /// </summary>
        private void updateSelectedBladeModel(BladeModel bladeModel)
        {
            bladeModel.TractorModelBase = updateTractorModel(
                bladeModel.TractorModelBase,
                bladeModel.TractorBaseTransformed, 
                TRACK_TRACTOR_BASE_TRIANGLE_INDICES,
                bladeModel.TrackModelBaseBrush, 
                (Brush)null,
                bladeModel.TractorBaseName);

            bladeModel.TractorModelTop = updateTractorModel(
                bladeModel.TractorModelTop, 
                bladeModel.TractorTopTransformed, 
                TRACK_TRACTOR_TOP_TRIANGLE_INDICES,
                bladeModel.TrackModelTopBrush, 
                (Brush)null, 
                bladeModel.TractorTopName);

            bladeModel.ImplementBlade = updateTractorModel(
                bladeModel.ImplementBlade, 
                bladeModel.TrackImplementTransformed, 
                TRACK_SWATHWIDTH_INDICES,
                ControlTrackMap3D.BLADE_BRUSH, 
                (Brush)null, 
                bladeModel.ImplementName);
        }

        /// <summary>
        /// An existing model gets only new vertices, its indices and brushes unchanged; otherwise a
        /// new model is added with indices, brushes and name.
        /// </summary>
        public GeometryModel3D updateTractorModel(
            GeometryModel3D tractorModel, 
            Point3D[] trackShapeTransformed, 
            int[] indices, 
            Brush tractorBrush, 
            Brush tractorBackBrush, 
            string name)
        {
            if (tractorModel != null)
            {
                return control3dViewer.UpdateModel(tractorModel, trackShapeTransformed, (Brush)null);
            }

            return control3dViewer.AddModel(trackShapeTransformed, indices, tractorBrush, tractorBackBrush, name);
        }

        /// <summary>
        /// Centres the crosshairs image on the machine's canvas point; TwoFloat uses the midpoint
        /// and needs position 2. Nothing happens before the first base model exists, and infinite
        /// coordinates are reported instead of applied.
        /// </summary>
        private void updateTractorCrosshairsPosition(ImplementConfiguration implementConfiguration, Point position, Point? position2)
        {
            if (implementConfiguration == ImplementConfiguration.TwoFloat)
            {
                if (!position2.HasValue) return;
                position = PolyLineUtils.Interpolate(position, position2.Value, 0.5);
            }

            if (bladeModel1.TractorModelBase == null) return;
            
            var utmPosition = _3dModelPointToTopCanvasPoint(position);

            if (double.IsInfinity(position.X) ||
                double.IsInfinity(position.Y) ||
                double.IsInfinity(utmPosition.Y - (TractorCrosshairs.ActualHeight / 2)) ||
                double.IsInfinity(utmPosition.X - (TractorCrosshairs.ActualWidth / 2)))
            {
                Telemetry.Error("Invalid tractor position", ("position", position.ToString()));
                return;
            }

            TractorCrosshairs.SetValue(Canvas.TopProperty, utmPosition.Y - (TractorCrosshairs.ActualHeight / 2));
            TractorCrosshairs.SetValue(Canvas.LeftProperty, utmPosition.X - (TractorCrosshairs.ActualWidth / 2));
        }

        #endregion

        #region private methodes

        private VectorOverlay _vectorOverlayClose;
        private VectorOverlay _vectorOverlayFarAway;

        /// <summary>
        /// Builds or re-positions the close overlay, a bitmap of the view plus half a screen width
        /// of margin on every side at screen resolution, then ensures the far-away overlay covering
        /// the whole grid exists. It needs a stored position and a laid-out control.
        /// </summary>
        private void createOverlay()
        {
            if (_position1Utm == default(Point3DAndHeading)) return;

            Point cameraTargetPosition = _cameraTarget;

            int canvasWidth = (int)(ActualWidth * _actualSizeToPixelsScale);
            int canvasHeight = (int)(ActualHeight * _actualSizeToPixelsScale);

            if (canvasWidth == 0 || canvasHeight == 0)
            {
                // Before layout the size is zero and no bitmap can be built; a later call creates
                // it.
                return;
            }

            // Margin example: 1000 x 600 pixels give a 2000 x 1600 bitmap, which at ViewWidth 100
            // (0.1 per pixel) covers 200 x 160 centred on the camera target.
            int marginSize = canvasWidth / 2;

            int width = canvasWidth + (2 * marginSize);
            int height = canvasHeight + (2 * marginSize);

            double meters = ViewWidth / canvasWidth;
            double extentWidth = meters * width;
            double extentHeight = meters * height;

            double extentLeft = cameraTargetPosition.X - extentWidth / 2.0;
            double extentBottom = cameraTargetPosition.Y - extentHeight / 2.0;

            Rect extent = new Rect(
                x: extentLeft,
                y: extentBottom,
                width: extentWidth,
                height: extentHeight);

            // Close overlay

            if (_vectorOverlayClose != null && _vectorOverlayClose.Width == width && _vectorOverlayClose.Height == height)
            {
                // Same size: the bitmap is reused and only its extent and grid lines change; a
                // size change means the control was resized, so a new bitmap is needed.
                if (!AutoElevationGrid && ShowSurfaceGridLines)
                {
                    _vectorOverlayClose.SetGridLines(control3dViewer.GridLinesExtent, control3dViewer.GridLinesSpacing,
                        _gridLinesColor,  control3dViewer.GridLinesSpacing / 200, false);
                }
                else
                {
                    _vectorOverlayClose.ClearGridLines(false);
                }
                _vectorOverlayClose.Extent = extent;
            }
            else
            {
                if (_vectorOverlayClose != null)
                {
                    // Disposes the old bitmap before the replacement is built.
                    _vectorOverlayClose.Dispose();
                }

                _vectorOverlayClose = new VectorOverlay(width, height, extent, false);

                if (!AutoElevationGrid && ShowSurfaceGridLines)
                {
                    _vectorOverlayClose.SetGridLines(control3dViewer.GridLinesExtent, control3dViewer.GridLinesSpacing,
                        _gridLinesColor,  control3dViewer.GridLinesSpacing / 200, false);
                }
                else
                {
                    _vectorOverlayClose.ClearGridLines(false);
                }

                _vectorOverlayClose.Shapes = Shapes;
            }

            // Texture placement as fractions of the grid: width and height ratios, left offset
            // from the grid's left edge, and vertical offset from the grid's top edge down to the
            // overlay's top. For a grid spanning Y 0..1000, an overlay ending at 700 gives 0.3.
            var overlayWidth = extent.Width / GridExtent.Width;
            var overlayHeight = extent.Height / GridExtent.Height;

            double distanceFromBitmapLeftToGridLeft = (extent.X - GridExtent.X) / GridExtent.Width;
            double distanceFromBitmapBottomToGridBottom = (-((extent.Y + extent.Height) - (GridExtent.Y + GridExtent.Height)))/ GridExtent.Height;

            _grid3d.SetSecondaryTexture(VECTOR_TEXTURE_INDEX, _vectorOverlayClose.OverlayBitmap,
                overlayWidth, overlayHeight,
                distanceFromBitmapLeftToGridLeft, distanceFromBitmapBottomToGridBottom,
                ShapesOpacity);

            // Base overlay

            if (_vectorOverlayFarAway == null)
            {
                // Built once per grid; deleteVectorOverlays drops it on grid changes.
                width = (int)_grid3d.GridSize.Width;

                if (width > MAX_BASE_OVERLAY_SIZE)
                {
                    width = MAX_BASE_OVERLAY_SIZE;
                }
                else if (width < MIN_BASE_OVERLAY_SIZE)
                {
                    width = MIN_BASE_OVERLAY_SIZE;
                }

                height = (int)_grid3d.GridSize.Height;

                if (height > MAX_BASE_OVERLAY_SIZE)
                {
                    height = MAX_BASE_OVERLAY_SIZE;
                }
                else if (height < MIN_BASE_OVERLAY_SIZE)
                {
                    height = MIN_BASE_OVERLAY_SIZE;
                }

                _vectorOverlayFarAway = new VectorOverlay(width, height, GridExtent, true);

                if (!AutoElevationGrid && ShowSurfaceGridLines)
                {
                    _vectorOverlayFarAway.SetGridLines(control3dViewer.GridLinesExtent, control3dViewer.GridLinesSpacing,
                        _gridLinesFarawayColor, control3dViewer.GridLinesSpacing / 200, false);
                }
                else
                {
                    _vectorOverlayFarAway.ClearGridLines(false);
                }
                _vectorOverlayFarAway.Shapes = Shapes;
            }

            // The far-away overlay receives the close overlay's extent as its excluded area.
            _vectorOverlayFarAway.ExcludedExtent = extent;

            RedrawShapeAnnotations?.Invoke();
        }

        /// <summary>
        /// Rebuilds overlays when either is missing or when the camera target is 20 or more from
        /// the close overlay's centre.
        /// </summary>
        private void checkOverlayCoverage()
        {
            if (_vectorOverlayClose == null || _vectorOverlayFarAway == null)
            {
                createOverlay();

                return;
            }

            double extentCenterX = _vectorOverlayClose.Extent.X + (_vectorOverlayClose.Extent.Width / 2.0);
            double extentCenterY = _vectorOverlayClose.Extent.Y + (_vectorOverlayClose.Extent.Height / 2.0);
            double diffX = _cameraTarget.X - extentCenterX;
            double diffY = _cameraTarget.Y - extentCenterY;
            // Compared squared to avoid a square root: 400 is a distance of 20.
            double distanceSquared = (diffX * diffX) + (diffY * diffY);
            double tolerance = 400;

            if (distanceSquared >= tolerance)
            {
                createOverlay();
            }
        }

        /// <summary>
        /// Scales ViewWidth, clamped to 20..7500 in 2D and 50..10000 in 3D, and returns false once
        /// the width sits at the limit in the zoom direction. In 2D from 25 with factor 1/1.2,
        /// 20.83 is set and true returned; the next call sets 20 and returns false, since 20 / 1.2
        /// clamps back to 20. Factor 1 also returns false. ZoomToAreaExtent's loops stop on false.
        /// </summary>
        public bool Zoom(double factor)
        {
            if (!HasGrid)
            {
                return false;
            }

            bool zoom;

            if (DisplayMode == DisplayModes.TwoD)
            {
                ViewWidth = Math.Max(20d, Math.Min(7500.0, ViewWidth * factor));
                zoom = (ViewWidth != Math.Max(20d, Math.Min(7500.0, ViewWidth * factor)));
            }
            else
            {
                ViewWidth = Math.Max(50.0d, Math.Min(10000.0, ViewWidth * factor));
                // 3D zoom moves the camera toward or away from its target, so the camera is
                // re-placed.
                UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
                zoom = (ViewWidth != Math.Max(50.0d, Math.Min(10000.0, ViewWidth * factor)));
            }

            checkOverlayCoverage();

            return zoom;
        }

        /// <summary>
        /// In 2D an explicit width is set directly, bypassing the clamp, and reported as success;
        /// otherwise one step in.
        /// </summary>
        public bool ZoomIn(double? viewWidth = default(double?))
        {
            if (viewWidth != null && DisplayMode == DisplayModes.TwoD)
            {
                ViewWidth = (double)viewWidth;

                return true;
            }
            else
            {
                return Zoom(1.0 / ZOOMFACTOR);
            }
        }

        public bool ZoomOut()
        {
            return Zoom(ZOOMFACTOR);
        }

        /// <summary>
        /// Clears a texture slot through SetTexture's null path.
        /// </summary>
        public void RemoveTexture(int textureIndex)
        {
            SetTexture(null, Rect.Empty, textureIndex);
        }

        /// <summary>
        /// Index 0 is the main texture; other indices map to grid secondary slot index - 1. A null
        /// bitmap clears the slot, index 0 by switching to the ground colour, and returns true; a
        /// bitmap whose extent misses the grid returns false; no grid returns false after freezing.
        /// Placement fractions are computed as in createOverlay.
        /// </summary>
        public bool SetTexture(BitmapSource bitmap, Rect extent, int textureIndex = 0)
        {
            // Required for threading.
            if (bitmap?.CanFreeze == true)
            {
                bitmap.Freeze();
            }

            if (!HasGrid)
            {
                return false;
            }

            // Negative indices throw a plain Exception.
            if (textureIndex < 0) throw new Exception("Invalid texture index.");
            if (bitmap == null)
            {
                if (textureIndex == 0)
                {
                    _grid3d.BackgroundColor = _groundColor;
                }
                else
                {
                    _grid3d.SetSecondaryTexture(textureIndex - 1, (BitmapSource)null, 0, 0, 0, 0, -1);
                }

                return true;
            }

            if (extent.X + extent.Width < GridExtent.X ||
                GridExtent.X + GridExtent.Width < extent.X ||
                extent.Y + extent.Height < GridExtent.Y ||
                GridExtent.Y + GridExtent.Height < extent.Y)
            {
                return false;
            }

            var overlayWidth = extent.Width / GridExtent.Width;
            var overlayHeight = extent.Height / GridExtent.Height;

            var distanceFromBitmapLeftToGridLeft = (extent.X - GridExtent.X) / GridExtent.Width;
            var distanceFromBitmapBottomToGridBottom =
                (-(extent.Y + extent.Height - (GridExtent.Y + GridExtent.Height))) / GridExtent.Height;

            if (textureIndex == 0)
            {
                _grid3d.SetTexture(bitmap, overlayWidth, overlayHeight,
                    distanceFromBitmapLeftToGridLeft, distanceFromBitmapBottomToGridBottom, -1);
            }
            else
            {
                _grid3d.SetSecondaryTexture(textureIndex - 1, bitmap, overlayWidth, overlayHeight,
                    distanceFromBitmapLeftToGridLeft, distanceFromBitmapBottomToGridBottom, -1);
            }

            return true;
        }

        /// <summary>
        /// Same index mapping as SetTexture; without a grid it does nothing.
        /// </summary>
        public void SetTextureOpacity(double opacity, int textureIndex = 0)
        {
            if (!HasGrid) return;

            if (textureIndex == 0)
            {
                _grid3d.SetTextureOpacity(opacity);
                return;
            }
            
            _grid3d.SetSecondaryTextureOpacity(textureIndex-1, opacity);
        }

        /// <summary>
        /// Sets ShapesOpacity, the main texture and every non-overlay secondary texture whose
        /// opacity is not zero; overlay slots from 99 up and hidden slots keep their opacity.
        /// </summary>
        public void SetTextureOpacityForAllLayersExceptOverlay(double opacity)
        {
            if (_grid3d != null)
            {
                ShapesOpacity = opacity;
                _grid3d.SetTextureOpacity(opacity);
                var textures = _grid3d.GetSecondaryTextureOpacities();
                foreach (var textureIndexAndValue in textures)
                {
                    var index = textureIndexAndValue.Item1;
                    if (textureIndexAndValue.Item2 != 0 && index < OVERLAYIMAGE_TEXTURE_START_INDEX - 1)
                        _grid3d.SetSecondaryTextureOpacity(index, opacity);
                    _grid3d.SetTextureOpacity(opacity);
                }
            }
        }

        public Dictionary<int, BitmapSource> GetTextures()
        {
            return _grid3d.GetTextures();
        }

        /// <summary>
        /// Slots 10 and 11 go straight to the grid, without SetTexture's index shift.
        /// </summary>
        private void setShapesOpacity(double opacity)
        {
            if (!HasGrid)
            {
                return;
            }

            _grid3d.SetSecondaryTextureOpacity(VECTOR_TEXTURE_INDEX, opacity);
            _grid3d.SetSecondaryTextureOpacity(VECTOR_BASE_TEXTURE_INDEX, opacity);
        }

        public void ResetZScaleForModel()
        {
            setZScaleFromStrength(MapZScaleStrength);
        }
        
        /// <summary>
        /// Exaggerates flat areas more: relative relief r = (ZMax - ZMin) / longer extent side (at
        /// least 1), k = (0.25 / r - 1) / 9, scale = max(strength, 1 + k(strength - 1)). A
        /// 1000-unit grid with 10 of relief gives r 0.01 and k 2.67, so strength 2 yields 3.67.
        /// Strength 1 always yields 1, and relief of a quarter of the extent yields any strength of
        /// 1 or more unchanged. Zero relief counts as 1.
        /// </summary>
        private void setZScaleFromStrength(double zScaleStrength)
        {
            var grid = _grid3d;
            if (grid == null) return;
            
            var bitmapExtentMajorSide = Math.Max(grid.Extent.MaxX - grid.Extent.MinX, grid.Extent.MaxY - grid.Extent.MinY); //unit == meters
            
            var heightRange = grid.ZMax - grid.ZMin;
            if (heightRange == 0) heightRange = 1;

            var relativeExtentLength = heightRange / Math.Max(1, bitmapExtentMajorSide);
            var zScaleReCalc = (0.25 / relativeExtentLength - 1) / 9;
            var recalculatedZScale = Math.Max(zScaleStrength, 1 + (zScaleReCalc * (zScaleStrength - 1)));
            MapZScale = recalculatedZScale;
        }

        /// <summary>
        /// Auto grids are flat and always drawn at scale 1, so changes are ignored then; otherwise
        /// the viewer is updated and the camera re-placed.
        /// </summary>
        protected void SetZScale(double zscale)
        {
            if (AutoElevationGrid) return;
            
            control3dViewer.ZScale = zscale;

            if (_position1Utm != default(Point3DAndHeading)) UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
        }

        /// <summary>
        /// The far-away overlay is only shown in 3D, so it is redrawn only there.
        /// </summary>
        public void RedrawShapes()
        {
            if (DisplayMode == DisplayModes.ThreeD && _vectorOverlayFarAway != null)
            {
                _vectorOverlayFarAway.Redraw();
            }

            _vectorOverlayClose?.Redraw();
        }

        /// <summary>
        /// On: builds an auto grid around the stored position now, or defers it to the first
        /// position. Off: rebuilds from the stored raster if there is one; in 2D the scroll mode is
        /// switched to ScrollCentered for the re-centring update and back afterwards, each switch
        /// firing OnScrollModeChanged when the value differs.
        /// </summary>
        private void onAutoElevationGridChanged(bool autoElevationGrid)
        {
            if (autoElevationGrid)
            {
                if (_position1Utm != default(Point3DAndHeading))
                {
                    createAutoGrid((Point) _position1Utm, _position1Utm.Z, width: AUTO_GRID_DEFAULT_AREA_SIZE, height: AUTO_GRID_DEFAULT_AREA_SIZE);
                }
                else
                {
                    // create auto grid when first position arrives
                    _createAutoGrid = true;
                }
            }
            else
            {
                // restore original grid
                if (_sourceRasterStore != null)
                {
                    SetGrid(raster: _sourceRasterStore, autoCreateTexture: CreateTextureOptions.Automatically);
                    deleteVectorOverlays();

                    if (DisplayMode == DisplayModes.TwoD)
                    {
                        var scrollMode2d = ScrollMode2d;

                        ScrollMode2d = ScrollModes.ScrollCentered;
                        UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
                        ScrollMode2d = scrollMode2d;
                    }
                    else
                    {
                        UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
                    }
                }
            }
        }

        /// <summary>
        /// Rectangle of the given size centred on the point.
        /// </summary>
        private void createAutoGrid(Point center, double elevation, double width, double height)
        {
            var extent = new Rect(
                center.X - width / 2.0, center.Y - height / 2.0,
                width: width, height: height);

            createAutoGrid(extent: extent, elevation: elevation);
        }

        /// <summary>
        /// A 2x2 grid filled with one elevation is a flat plane over the extent; SetGrid skips
        /// simplification for it and builds no colour texture. Afterwards the view zooms to the new
        /// grid and re-centres on the stored position as a camera-only update; with no stored
        /// position the grid centre, heading 0, is pushed as a full update and so becomes the
        /// stored position.
        /// </summary>
        private void createAutoGrid(Rect extent, double elevation)
        {
            var grid = GridHelpers.InitializeGridWithValue(2, 2, elevation);

            deleteVectorOverlays();

            SetGrid(grid: grid, 
                extent: extent, 
                nullValue: double.NaN, 
                autoCreateTexture: CreateTextureOptions.Manually,
                coverPixelsFully:true);

            _autoGridElevation = elevation;
            control3dViewer.ZScale = MapZScale;
            _createAutoGrid = false;

            var positionUtm = new Point3DAndHeading(
                extent.X + extent.Width / 2.0, 
                extent.Y + extent.Height / 2.0,
                elevation, 
                0,
                TravelDirections.Forwards, 
                TravelDirections.Forwards);

            var reset = true;
            if (_position1Utm != default(Point3DAndHeading))
            {
                positionUtm = _position1Utm;
                reset = false;
            }

            // Zooms before the position update so the camera is placed with the new width.
            ZoomToFullExtent();
            UpdatePosition(utmPosition1: positionUtm, scrollMode2d_: ScrollModes.ScrollCentered, updateCameraOnly: !reset);
        }

        /// <summary>
        /// Grows the auto grid to include extent; elevation 0 keeps the current auto grid height.
        /// Does nothing without AutoElevationGrid.
        /// </summary>
        public void UnionAutoGrid(Rect extent, double elevation)
        {
            if (AutoElevationGrid)
            {
                extent.Union(GridExtent);
                elevation = elevation == 0 ? _autoGridElevation : elevation;
                createAutoGrid(extent, elevation);
            }
        }

        private void deleteVectorOverlays()
        {
            if (_vectorOverlayClose != null)
            {
                _vectorOverlayClose.Dispose();
                _vectorOverlayClose = null;
            }

            if (_vectorOverlayFarAway != null)
            {
                _vectorOverlayFarAway.Dispose();
                _vectorOverlayFarAway = null;
            }
        }

        /// <summary>
        /// Grows the auto grid so the position keeps MIN_AUTO_GRID_MARGIN from every edge, adding
        /// AUTO_GRID_EXPAND_SIZE past it, and returns true when a new grid was built. For a grid
        /// spanning X 0..100 and a position at X 10: 10 &lt; 105, so the side grows by 0 - 10 + 200
        /// = 190, giving X -190 with width 290. A flat grid at height 0 also adopts the first
        /// non-zero Z.
        /// </summary>
        public bool CheckAutoGridCoverage(Point3D position)
        {
            Rect extent;

            if (GridExtent.IsEmpty)
            {
                extent = new Rect(
                    x: position.X - AUTO_GRID_DEFAULT_AREA_SIZE / 2.0, 
                    y: position.Y - AUTO_GRID_DEFAULT_AREA_SIZE / 2.0, 
                    width: AUTO_GRID_DEFAULT_AREA_SIZE, 
                    height: AUTO_GRID_DEFAULT_AREA_SIZE);

                // No grid yet: a default square starts around the position.
                createAutoGrid(extent, _autoGridElevation);

                return true;
            }

            extent = GridExtent;
            var extended = false;
            double expand = 0;
            double expandMax = 0;

            if (position.X < GridExtent.X + MIN_AUTO_GRID_MARGIN)
            {
                expand = GridExtent.X - position.X + AUTO_GRID_EXPAND_SIZE;
                expandMax = Math.Max(expandMax, expand);
                extent.X -= expand;
                extent.Width += expand;
                extended = true;
            }
            else if (position.X > GridExtent.X + GridExtent.Width - MIN_AUTO_GRID_MARGIN)
            {
                expand = position.X - (GridExtent.X + GridExtent.Width) + AUTO_GRID_EXPAND_SIZE;
                expandMax = Math.Max(expandMax, expand);
                extent.Width += expand;
                extended = true;
            }

            if (position.Y < GridExtent.Y + MIN_AUTO_GRID_MARGIN)
            {
                expand = GridExtent.Y - position.Y + AUTO_GRID_EXPAND_SIZE;
                expandMax = Math.Max(expandMax, expand);
                extent.Y -= expand;
                extent.Height += expand;
                extended = true;
            }
            else if (position.Y > GridExtent.Y + GridExtent.Height - MIN_AUTO_GRID_MARGIN)
            {
                expand = position.Y - (GridExtent.Y + GridExtent.Height) + AUTO_GRID_EXPAND_SIZE;
                expandMax = Math.Max(expandMax, expand);
                extent.Height += expand;
                extended = true;
            }

            // The height change alone also counts as a reason to rebuild.
            if (_grid3d.ZMax == _grid3d.ZMin && _grid3d.ZMin == 0 && position.Z != 0)
            {
                _autoGridElevation = position.Z;
                extended = true;
            }

            if (extended)
            {
                // Jump: a far-away position gets a fresh default square instead of a huge
                // extension.
                if (expandMax > MAX_GRID_EXPANSION_STEP)
                {
                    // Jump
                    extent = new Rect(
                        x: position.X - AUTO_GRID_DEFAULT_AREA_SIZE / 2.0, 
                        y: position.Y - AUTO_GRID_DEFAULT_AREA_SIZE / 2.0, 
                        width: AUTO_GRID_DEFAULT_AREA_SIZE, 
                        height: AUTO_GRID_DEFAULT_AREA_SIZE);
                }

                createAutoGrid(extent, _autoGridElevation);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Grows the auto grid to cover extent, treating touching edges as uncovered and adding
        /// AUTO_GRID_EXPAND_SIZE beyond each one. With no grid yet, the extent is inflated by
        /// MIN_AUTO_GRID_MARGIN on each side, so 50 x 20 becomes 260 x 230. Empty input returns
        /// false.
        /// </summary>
        public bool CheckAutoGridCoverage(Rect extent, double elevation)
        {
            if (extent.IsEmpty)
            {
                return false;
            }

            bool extended = false;
            Rect testExtent;

            if (GridExtent.IsEmpty)
            {
                testExtent = extent;
                testExtent.Inflate(MIN_AUTO_GRID_MARGIN, MIN_AUTO_GRID_MARGIN);
                extended = true;
            }
            else
            {
                testExtent = GridExtent;

                var left = extent.Left;
                var right = extent.X + extent.Width;
                var bottom = extent.Y;
                var top = extent.Y + extent.Height;

                double expand;

                if (left <= GridExtent.X)
                {
                    expand = GridExtent.X - left + AUTO_GRID_EXPAND_SIZE;
                    testExtent.X -= expand;
                    testExtent.Width += expand;
                    extended = true;
                }

                if (right >= GridExtent.X + GridExtent.Width)
                {
                    expand = right - (GridExtent.X + GridExtent.Width) + AUTO_GRID_EXPAND_SIZE;
                    testExtent.Width += expand;
                    extended = true;
                }

                if (bottom <= GridExtent.Y)
                {
                    expand = GridExtent.Y - bottom + AUTO_GRID_EXPAND_SIZE;
                    testExtent.Y -= expand;
                    testExtent.Height += expand;
                    extended = true;
                }

                if (top >= GridExtent.Y + GridExtent.Height)
                {
                    expand = top - (GridExtent.Y + GridExtent.Height) + AUTO_GRID_EXPAND_SIZE;
                    testExtent.Height += expand;
                    extended = true;
                }
            }

            if (extended)
            {
                // Enforces the minimum size around the same centre: a 60 x 300 extent becomes 100
                // x 300.
                double width2 = testExtent.Width < AUTO_GRID_DEFAULT_AREA_SIZE ? AUTO_GRID_DEFAULT_AREA_SIZE : testExtent.Width;
                double height2 = testExtent.Height < AUTO_GRID_DEFAULT_AREA_SIZE ? AUTO_GRID_DEFAULT_AREA_SIZE : testExtent.Height;

                double extentCenterX2 = testExtent.X + (testExtent.Width / 2.0);
                double extentCenterY2 = testExtent.Y + (testExtent.Height / 2.0);

                testExtent = new Rect(
                    x: extentCenterX2 - width2 / 2.0, 
                    y: extentCenterY2 - height2 / 2.0, 
                    width: width2, 
                    height: height2);

                createAutoGrid(testExtent, elevation);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Canvas point (device-independent, Y down) to UTM: the offset from the canvas centre has
        /// Y flipped, is rotated by the camera's up-direction angle and scaled by ViewWidth /
        /// ActualWidth, then added to the camera position and GridExtent corner. Before rotation, a
        /// point 80 right of centre on an 800-wide canvas at ViewWidth 100 is 10 units from the
        /// camera. It assumes the top-down 2D camera.
        /// </summary>
        private Point topCanvasPointTo3DModelPoint(Point position)
        {
            double width = this.ActualWidth;
            double height = this.ActualHeight;

            var canvasCenterToPositionOffset = new Vector(x: position.X - (width / 2), y: (height / 2) - position.Y);

            var upDirection = control3dViewer.CameraUpDirection.To2D().ToDegrees();
            var rotatedVector = canvasCenterToPositionOffset.Rotate(upDirection);

            double pixelToMeters = ViewWidth / width;

            return new Point(
                x: _cameraPosition.X + GridExtent.X + (rotatedVector.X * pixelToMeters),
                y: _cameraPosition.Y + GridExtent.Y + (rotatedVector.Y * pixelToMeters));
        }

        /// <summary>
        /// Inverse of topCanvasPointTo3DModelPoint: subtracts camera and grid corner, divides by
        /// map units per canvas unit, undoes the rotation and flips Y back around the canvas
        /// centre. NaN results are only reported to Telemetry, not corrected.
        /// </summary>
        private Point _3dModelPointToTopCanvasPoint(Point point)
        {
            double width = this.ActualWidth;
            double height = this.ActualHeight;

            double meterToPixel = ViewWidth / width;

            var center3dModelToPositionOffset =
                new Vector(x: (point.X - _cameraPosition.X - GridExtent.X) / meterToPixel,
                           y: (point.Y - _cameraPosition.Y - GridExtent.Y) / meterToPixel);

            var upDirection = control3dViewer.CameraUpDirection.To2D().ToDegrees();
            var rotatedVector = center3dModelToPositionOffset.Rotate(-upDirection); // negate upDirection to reverse Rotate function

            if (double.IsNaN(meterToPixel) || double.IsNaN(rotatedVector.X) || double.IsNaN(rotatedVector.Y))
            {
                Telemetry.Warn("Canvas NaN encountered", 
                    ("width", width), 
                    ("height", height), 
                    ("offsetX", center3dModelToPositionOffset.X),
                    ("offsetY", center3dModelToPositionOffset.Y),
                    ("rotation", upDirection),
                    ("rotVecX", rotatedVector.X),
                    ("rotVecY", rotatedVector.Y));
            }

            return new Point(
                x: (width / 2) + rotatedVector.X,
                y: (height / 2) - rotatedVector.Y);
        }
        
        /// <summary>
        /// Elevation and heading of the camera target, used when AutoPan3d is off.
        /// </summary>
        private double _cameraTargetElevation = 0;
        private double _cameraTargetHeading = 0;

        /// <summary>
        /// Restores the default zoom, heading and tilt and turns AutoPan3d back on, then re-places
        /// the camera; _3dViewVerticalAngleOffset and the pan offsets keep their values.
        /// </summary>
        public void Reset3dView()
        {
            ViewWidth = DEFAULTZOOMDISTANCE3D;
            _3dViewHeadingAngleOffset = 0;
            _3dViewTiltAngleOffset = 0;
            AutoPan3d = true;

            if (HasGrid) UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
        }

        /// <summary>
        /// True when the point is within 20 canvas units of the point-label cursor.
        /// </summary>
        private bool isCloseToPointLabelCursor(Point point)
        {
            var screenPoint = _3dModelPointToTopCanvasPoint(EditPointLabel);

            var triangleDistancePx = GeoCalcs.Distance(point, screenPoint);

            const double threshold = 20d;//px

            if(triangleDistancePx <= threshold)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Normalises two corners into a positive rectangle: (50, 80) and (10, 20) give left 10,
        /// top 20 and size 40 x 60.
        /// </summary>
        private void drawSelectionRectangle(Point point1, Point point2)
        {
            Rectangle rectangle = _selectionRectangle;
            double left = Math.Min(point1.X, point2.X);
            double top = Math.Min(point1.Y, point2.Y);
            double width = Math.Abs(point2.X - point1.X);
            double height = Math.Abs(point2.Y - point1.Y);

            rectangle.Width = width;
            rectangle.Height = height;
            Canvas.SetLeft(element: rectangle, length: left);
            Canvas.SetTop(element: rectangle, length: top);

            if (!canvasTop.Children.Contains(element: rectangle))
            {
                canvasTop.Children.Add(element: rectangle);
            }
            else
            {
                forceRedrawTopCanvas();
            }
        }

        /// <summary>
        /// point1 is the centre and its distance to point2 the radius: (0, 0) to (3, 4) gives
        /// radius 5, left -5 and size 10.
        /// </summary>
        private void drawSelectionCircle(Point point1, Point point2)
        {
            Ellipse circle = _selectionCircle;
            double diffX = point2.X - point1.X;
            double diffY = point2.Y - point1.Y;
            double radius = Math.Sqrt((diffX * diffX) + (diffY * diffY));
            double left = point1.X - (radius);
            double top = point1.Y - (radius);

            Canvas.SetLeft(element: circle, length: left);
            Canvas.SetTop(element: circle, length: top);
            circle.Width = radius * 2.0;
            circle.Height = radius * 2.0;

            if (!canvasTop.Children.Contains(element: circle))
            {
                canvasTop.Children.Add(element: circle);
            }
            else
            {
                forceRedrawTopCanvas();
            }
        }

        /// <summary>
        /// Appends one vertex per move; the points accumulate until onSingleTouchFinished replaces
        /// the collection. Width and height span from the canvas origin to the largest coordinates.
        /// </summary>
        private void drawSelectionPolygon(Point point1, Point point2)
        {
            var polygon = _selectionPolygon;

            polygon.Points.Add(point2);

            Canvas.SetLeft(element: polygon, length: 0.0);
            Canvas.SetTop(element:polygon, length: 0.0);

            polygon.Width = polygon.Points.Max(p => p.X);
            polygon.Height = polygon.Points.Max(p => p.Y);

            if (!canvasTop.Children.Contains(element: polygon))
            {
                canvasTop.Children.Add(element: polygon);
            }
            else
            {
                forceRedrawTopCanvas();
            }
        }

        private void drawDistanceLine(Point point1, Point point2)
        {
            var line = _distanceLine;
            line.X1 = point1.X;
            line.Y1 = point1.Y;
            line.X2 = point2.X;
            line.Y2 = point2.Y;

            if (!canvasTop.Children.Contains(element: line))
            {
                canvasTop.Children.Add(element: line);
            }
            else
            {
                forceRedrawTopCanvas();
            }
        }

        /// <summary>
        /// Stores the UTM point, centres the ring and dot on its canvas position and draws four
        /// ticks from the ring edge a quarter inward; at canvas (100, 100) the left tick runs from
        /// 85 to 92.5.
        /// </summary>
        public void drawPointLabelNode(Point point)
        {
            EditPointLabel = point;
            
            var point2 = _3dModelPointToTopCanvasPoint(point);

            var pointLabelNode = _pointLabelCursorBigShape;
            Canvas.SetLeft(element: pointLabelNode, length: point2.X - (pointLabelNode.Width / 2d));
            Canvas.SetTop(element: pointLabelNode, length: point2.Y - (pointLabelNode.Height / 2d));

            if (!canvasTop.Children.Contains(element: pointLabelNode))
            {
                canvasTop.Children.Add(element: pointLabelNode);
            }

            var pointLabelNodeSmall = _pointLabelCursorSmallShape;
            Canvas.SetLeft(element: pointLabelNodeSmall, length: point2.X - (pointLabelNodeSmall.Width / 2d));
            Canvas.SetTop(element: pointLabelNodeSmall, length: point2.Y - (pointLabelNodeSmall.Height / 2d));

            if (!canvasTop.Children.Contains(element: pointLabelNodeSmall))
            {
                canvasTop.Children.Add(element: pointLabelNodeSmall);
            }

            var line1 = _pointLabelLine1;
            line1.X1 = point2.X - pointLabelNode.Width / 2d;
            line1.Y1 = point2.Y;
            line1.X2 = point2.X - pointLabelNode.Width / 4d;
            line1.Y2 = point2.Y;

            if (!canvasTop.Children.Contains(element: line1))
            {
                canvasTop.Children.Add(element: line1);
            }

            var line2 = _pointLabelLine2;
            line2.X1 = point2.X + pointLabelNode.Width / 4d;
            line2.Y1 = point2.Y;
            line2.X2 = point2.X + pointLabelNode.Width / 2d;
            line2.Y2 = point2.Y;

            if (!canvasTop.Children.Contains(element: line2))
            {
                canvasTop.Children.Add(element: line2);
            }

            var line3 = _pointLabelLine3;
            line3.X1 = point2.X;
            line3.Y1 = point2.Y - pointLabelNode.Height / 2d;
            line3.X2 = point2.X;
            line3.Y2 = point2.Y - pointLabelNode.Height / 4d;

            if (!canvasTop.Children.Contains(element: line3))
            {
                canvasTop.Children.Add(element: line3);
            }
            
            var line4 = _pointLabelLine4;
            line4.X1 = point2.X;
            line4.Y1 = point2.Y + pointLabelNode.Height / 4d;
            line4.X2 = point2.X;
            line4.Y2 = point2.Y + pointLabelNode.Height / 2d;

            if (!canvasTop.Children.Contains(element: line4))
            {
                canvasTop.Children.Add(element: line4);
            }

            forceRedrawTopCanvas();
        }

        /// <summary>
        /// Removes every part of the point-label cursor from the canvas and forces a redraw.
        /// </summary>
        public void ClearPointLabelCursor()
        {
            canvasTop.Children.Remove(element: _pointLabelCursorBig);
            canvasTop.Children.Remove(element: _pointLabelCursorSmallShape);
            canvasTop.Children.Remove(element: _pointLabelLine1);
            canvasTop.Children.Remove(element: _pointLabelLine2);
            canvasTop.Children.Remove(element: _pointLabelLine3);
            canvasTop.Children.Remove(element: _pointLabelLine4);
            forceRedrawTopCanvas();
        }

        /// <summary>
        /// Sets the cursor parts to null so they are rebuilt, enters EditPointLabel mode and draws
        /// the cursor at point.
        /// </summary>
        public void EditPointLabelCursor(Point point)
        {
            ClearPointLabelCursor();

            EditPointLabel = point;

            _pointLabelCursorBig = null;
            _pointLabelCursorSmall = null;

            InteractionMode = InteractionModes.EditPointLabel;
            drawPointLabelNode(point);
        }

        private void forceRedrawTopCanvas()
        {
            control3dViewer.ForceRedraw();
        }

        private void clearSelectionRectangle()
        {
            canvasTop.Children.Remove(element: _selectionRectangle);
            forceRedrawTopCanvas();
        }

        private void clearSelectionCircle()
        {
            canvasTop.Children.Remove(element: _selectionCircle);
            forceRedrawTopCanvas();
        }

        private void clearSelectionLasso()
        {
            canvasTop.Children.Remove(element:_selectionPolygon);
            forceRedrawTopCanvas();
        }

        private void clearDistanceLine()
        {
            canvasTop.Children.Remove(element: _distanceLine);
            forceRedrawTopCanvas();
        }

        /// <summary>
        /// 2D only. Moves the camera over the selection centre: a canvas offset times ViewWidth /
        /// ActualWidth, so 80 units right at ViewWidth 100 on an 800-wide control is 10 east, and Y
        /// is subtracted because canvas Y grows down. A drag sets ViewWidth from its dominant side:
        /// 200 x 100 on 800 x 600 gives 200 / 800 x 100 = 25. Zoom out always steps by ZOOMFACTOR.
        /// </summary>
        private void zoomToWindowExtent(Point point1, Point point2, bool zoomOut = false)
        {
            if (DisplayMode == DisplayModes.ThreeD)
            {
                return;
            }

            var screenRectCenter = new Point(ActualWidth / 2, ActualHeight / 2);
            var selectionCenter = new Point((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);

            double width2 = Math.Abs(point2.X - point1.X);
            double height2 = Math.Abs(point2.Y - point1.Y);

            double offsetX = selectionCenter.X - screenRectCenter.X;
            double offsetY = selectionCenter.Y - screenRectCenter.Y;
            double newCameraPositionX = control3dViewer.CameraPosition.X + offsetX * _pixelSize2d * _actualSizeToPixelsScale;
            double newCameraPositionY = control3dViewer.CameraPosition.Y - offsetY * _pixelSize2d * _actualSizeToPixelsScale;

            // A click without area only recentres and zooms one step.
            if (width2 == 0 || height2 == 0)
            {
                control3dViewer.CameraPosition = new Point3D(newCameraPositionX, newCameraPositionY,
                    control3dViewer.CameraPosition.Z);

                if (zoomOut)
                {
                    ZoomOut();
                }
                else
                {
                    ZoomIn();
                }

                return;
            }

            double ratio = width2 / height2;
            double relation = ActualWidth / ActualHeight;
            double width3d;

            if (ratio >= relation)
            {
                width3d = width2 / ActualWidth * ViewWidth;
            }
            else
            {
                width3d = height2 / ActualHeight * ViewWidth;
            }

            control3dViewer.CameraPosition = new Point3D(newCameraPositionX, newCameraPositionY,
                control3dViewer.CameraPosition.Z);

            if (zoomOut)
            {
                ZoomOut();
            }
            else
            {
                ZoomIn(width3d);
            }

            DrawTopShapes();
        }

        public void ZoomToFullExtent(bool resetRotationToNorth = true)
        {
            ZoomToAreaExtent(GridExtent, resetRotationToNorth);
        }

        /// <summary>
        /// Centres the camera on extent and fits the zoom. In 2D, or in 3D without a raster,
        /// ViewWidth covers the extent's bounding box rotated by the camera up direction at the
        /// screen aspect; in 3D with a raster, zoom steps until the grid just fits. No grid, empty
        /// or zero-sized extents and an unsized control return at once.
        /// </summary>
        public void ZoomToAreaExtent(Rect extent, bool resetRotationToNorth = true)
        {
            if (!HasGrid || extent.IsEmpty || extent.Width == 0 || extent.Height == 0)
            {
                return;
            }

            var screenWidth = this.ActualWidth;
            var screenHeight = this.ActualHeight;
            if (screenWidth == 0 || screenHeight == 0)
            {
                return;
            }

            _3dViewOffsetX = 0; // = centered
            _3dViewOffsetY = 0;

            if (resetRotationToNorth) control3dViewer.CameraUpDirection = new Vector3D(x: 0, y: 1, z: 0);

            control3dViewer.CameraPosition = new Point3D(
                x: extent.X - GridExtent.X + (extent.Width / 2.0),
                y: extent.Y - GridExtent.Y + (extent.Height / 2.0),
                z: control3dViewer.CameraPosition.Z);

            _cameraTarget = extent.GetCenter();

            if (DisplayMode == DisplayModes.ThreeD && _sourceRasterStore != null)
            {
                var viewWidth = ViewWidth;

                _3dViewHeadingAngleOffset = 0;
                _3dViewVerticalAngleOffset = 20;

                // If the screen centre does not hit valid raster data, a full update stores the
                // grid centre just above ZMax as position 1.
                if(!isPointWithinGrid(new Point(control3dViewer.ActualWidth / 2, control3dViewer.ActualHeight / 2)))
                {
                    // move the camera to the grid center
                    var positionUtm = new Point3DAndHeading(
                        GridCenter,
                        ZMax + 0.1, 
                        _position1Utm.Heading, 
                        _position1Utm.TravelDirection, 
                        _position1Utm.LastDirection);

                    UpdatePosition(utmPosition1: positionUtm, updateCameraOnly: false);
                }

                // Each loop stops if a Zoom call reports a limit, restoring the width from before
                // the search.
                if (!isGridWithinViewbox())
                {
                    // zoom out until the grid is within the viewbox
                    do
                    {
                        if (!ZoomOut())
                        {
                            ViewWidth = viewWidth;
                            break;
                        }
                    }
                    while (!isGridWithinViewbox());

                    // zoom in again as long as the grid stays within the viewbox
                    while (isGridWithinViewbox())
                    {
                        if (!ZoomIn())
                        {
                            ViewWidth = viewWidth;
                            break;
                        }
                    }
                }
                else
                {
                    // zoom in until the grid's edge is not within the viewbox anymore
                    do
                    {
                        if (!ZoomIn())
                        {
                            ViewWidth = viewWidth;
                            break;
                        }
                    }
                    while (isGridWithinViewbox());

                    // zoom out again until the grid is within the viewbox
                    while (!isGridWithinViewbox())
                    {
                        if (!ZoomOut())
                        {
                            ViewWidth = viewWidth;
                            break;
                        }
                    }
                }

                // Zoom(1) re-applies the clamp and the camera-only update.
                Zoom(1);
            }
            else
            {
                // Rotated bounding box: at 90 degrees a 400 x 100 extent needs 100 x 400, and on
                // an 800 x 600 control 100 / 400 < 1.33, so ViewWidth becomes 400 x 1.33 = 533.
                var clockwiseRotationRadians = -control3dViewer.CameraUpDirection.To2D().ToRadians();
                double extentwidth =
                    Math.Abs(extent.Width * Math.Cos(clockwiseRotationRadians)) +
                    Math.Abs(extent.Height * Math.Sin(clockwiseRotationRadians));
                double extentHeight =
                    Math.Abs(extent.Height * Math.Cos(clockwiseRotationRadians)) +
                    Math.Abs(extent.Width * Math.Sin(clockwiseRotationRadians));
                double ratio2 = screenWidth / screenHeight;

                ViewWidth = (extentwidth / extentHeight >= ratio2)
                    ? extentwidth
                    : extentHeight * ratio2;
            }
            
            // The A-B line is re-placed because the canvas mapping changed.
            if (canvasTop.Children.Contains(element: _aBLine))
            {
                drawABLine(EditAbLine.Item1, EditAbLine.Item2);
            }

            checkOverlayCoverage();

            DrawTopShapes();
        }

        /// <summary>
        /// Hit-tests a screen point against the 3D scene and checks that the raster has a non-null
        /// value there; needs _sourceRasterStore.
        /// </summary>
        private bool isPointWithinGrid(Point point2d)
        {
            var topViewPointIn3d = control3dViewer.Get3dPoint(point2d)?.ToPoint();
            if(topViewPointIn3d != null)
            {
                var val = RasterMorphs.GetRasterValue(_sourceRasterStore, topViewPointIn3d.Value);
                if (val != null && val != _sourceRasterStore.NullValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Samples about 26 points along each edge of the viewer, one every 1/25 of its size, so a
        /// 1000-pixel edge is sampled every 40. It returns true only when no sample hits valid
        /// raster data, meaning the grid fits inside the view.
        /// </summary>
        private bool isGridWithinViewbox()
        {
            const int divisions = 25;

            var stepX = Math.Max(1, (int)control3dViewer.ActualWidth / divisions);
            var stepY = Math.Max(1, (int)control3dViewer.ActualHeight / divisions);

            for(int x = 0; x <= control3dViewer.ActualWidth; x += stepX)
            {
                if(isPointWithinGrid(new Point(x, 0)) || isPointWithinGrid(new Point(x, (int)control3dViewer.ActualHeight)))
                {
                    return false;
                }
            }

            for(int y = 0; y <= control3dViewer.ActualHeight; y += stepY)
            {
                if(isPointWithinGrid(new Point(0, y)) || isPointWithinGrid(new Point((int)control3dViewer.ActualWidth, y)))
                {
                    return false;
                }
            }

            return true;
        }

        public void EditABLine(Point pointA, Point pointB, bool isArrow)
        {
            EditABLine(pointA, pointB, isArrow, _editNodeColor, _editLineColor);
        }

        /// <summary>
        /// Starts editing a line: clears old shapes, stores endpoints and colours, sets the shapes
        /// to null so they are rebuilt in these colours, switches to EditLine and draws.
        /// </summary>
        public void EditABLine(Point pointA, Point pointB, bool isArrow, Color nodeColor, Color lineColor)
        {
            ClearABLine();

            EditAbLine = (pointA, pointB);

            _editNodeColor = nodeColor;
            _editLineColor = lineColor;
            _editLineIsArrow = isArrow;

            _pointA_ = null;
            _pointB_ = null;
            _abLine_ = null;

            InteractionMode = InteractionModes.EditLine;
            drawABLine(pointA, pointB);
        }

        /// <summary>
        /// Ignored unless in EditLine.
        /// </summary>
        public void MoveABLine(Point pointA, Point pointB)
        {
            if (InteractionMode != InteractionModes.EditLine)
            {
                return;
            }

            EditAbLine = (pointA, pointB);
            drawABLine(EditAbLine.Item1, EditAbLine.Item2);
        }

        /// <summary>
        /// Draws B at the same distance from A along north rotated by the angle; EditAbLine keeps
        /// its previous endpoints, so later redraws use those.
        /// </summary>
        public void RotateABLine(double angleInDegrees)
        {
            var t = EditAbLine.Item1;
            var t1 = EditAbLine.Item2;

            double length = (t - t1).Length;
            drawABLine(t, t + new Vector(0, length).Rotate(angleInDegrees));

            EditAbLine =  (t, t1);
        }

        public void ClearABLine()
        {
            canvasTop.Children.Remove(element: _aBLine);
            canvasTop.Children.Remove(element: _aBLineArrowHead);
            canvasTop.Children.Remove(element: _pointAShape);
            canvasTop.Children.Remove(element: _pointB_);
            canvasTop.Children.Remove(element: _pointALabel);
            canvasTop.Children.Remove(element: _pointBLabel);
            forceRedrawTopCanvas();
        }

        /// <summary>
        /// Nodes are placed before the NaN check; line, arrowhead and labels are skipped when
        /// either canvas point has NaN.
        /// </summary>
        private void drawABLine(Point pointA, Point pointB, bool forceRedraw = true)
        {
            var pointA2 = _3dModelPointToTopCanvasPoint(pointA);

            var node1 = _pointAShape; // draws 30x30 square centered on node 1 (A-point)
            Canvas.SetLeft(element: node1, length: pointA2.X - (node1.Width / 2.0));
            Canvas.SetTop(element: node1, length: pointA2.Y - (node1.Height / 2.0));

            if (!canvasTop.Children.Contains(element: node1))
            {
                canvasTop.Children.Add(element: node1);
            }

            var node2 = _pointBShape; // draws 30x30 circle centered on node 2 (B-point)
            var pointB2 = _3dModelPointToTopCanvasPoint(pointB);

            Canvas.SetLeft(element: node2, length: pointB2.X - (node2.Width / 2.0));
            Canvas.SetTop(element: node2, length: pointB2.Y - (node2.Height / 2.0));

            if (!canvasTop.Children.Contains(element: node2))
            {
                canvasTop.Children.Add(element: node2);
            }

            if (pointA2.HasNaN() || pointB2.HasNaN()) return;

            var line = _aBLine; // draws line between 2 nodes
            line.X1 = pointA2.X;
            line.Y1 = pointA2.Y;
            line.X2 = pointB2.X;
            line.Y2 = pointB2.Y;

            if (!canvasTop.Children.Contains(element: line))
            {
                canvasTop.Children.Add(element: line);
            }

            // Arrowhead arms leave B at 30 degrees either side of the reversed line direction,
            // NODE_SIZE long; Y is negated in Atan2 because canvas Y grows down. For a line from A
            // pointing right, the arms end at (B.X - 26, B.Y + 15) and (B.X - 26, B.Y - 15).
            if (_editLineIsArrow)
            {
                var lineArrow = _aBLineArrowHead; // draw an arrowhead on node B

                double diffInX = pointB2.X - pointA2.X;

                double angle = Math.Atan2(-(pointB2.Y - pointA2.Y), diffInX);

                const double startArrowAngleOffset = Math.PI / 6.0;
                
                double arrowAngle1 = angle + startArrowAngleOffset;
                double arrowAngle2 = angle - startArrowAngleOffset;

                double xArrow = Math.Cos(arrowAngle1) * NODE_SIZE;
                double yArrow = Math.Sin(arrowAngle1) * NODE_SIZE;

                var point1 = new Point(pointB2.X - xArrow, pointB2.Y + yArrow);

                xArrow = Math.Cos(arrowAngle2) * NODE_SIZE;
                yArrow = Math.Sin(arrowAngle2) * NODE_SIZE;

                var point2 = new Point(x: pointB2.X - xArrow, y: pointB2.Y + yArrow);
                
                lineArrow.Points = new PointCollection { point1, pointB2, point2 };

                if (!canvasTop.Children.Contains(element: lineArrow))
                {
                    canvasTop.Children.Add(element: lineArrow);
                }
            }
            else
            {
                // draw labels
                var pointLabel = _pointALabel;
                // The A label sits left of node A and the B label right of node B.
                Canvas.SetLeft(element: pointLabel, length: pointA2.X - NODE_SIZE);
                Canvas.SetTop(element: pointLabel, length: pointA2.Y - (NODE_SIZE / 2));

                if (!canvasTop.Children.Contains(element: pointLabel))
                {
                    canvasTop.Children.Add(element: pointLabel);
                }

                var pointLabel2 = _pointBLabel;
                Canvas.SetLeft(element: pointLabel2, length: pointB2.X + (NODE_SIZE / 2));
                Canvas.SetTop(element: pointLabel2, length: pointB2.Y - (NODE_SIZE / 2));

                if (!canvasTop.Children.Contains(element: pointLabel2))
                {
                    canvasTop.Children.Add(element: pointLabel2);
                }
            }

            if (forceRedraw)
            {
                forceRedrawTopCanvas();
            }
        }

        #region event handlers

        /// <summary>
        /// Wheel up zooms in one step, down one step out; zero delta does nothing.
        /// </summary>
        private void onMouseWheel(object sender, MouseWheelEventArgs args)
        {
            if (args.Delta > 0)
            {
                ZoomIn();
            }
            else if (args.Delta < 0)
            {
                ZoomOut();
            }
        }

        private Point _onMouseMoveLastPosition_;

        /// <summary>
        /// Records the press, captures the mouse so moves outside the viewer still arrive, and
        /// picks the button with left taking priority over right; anything else counts as middle.
        /// </summary>
        private void onMouseDown(object sender, MouseEventArgs args)
        {
            _mouseDownPoint = args.GetPosition(relativeTo: control3dViewer);
            _onMouseMoveLastPosition_ = _mouseDownPoint;
            Mouse.Capture(element: control3dViewer);
            _mouseDragging = true;
            
            MouseButtons mouseDownButton = args.LeftButton == MouseButtonState.Pressed
                ? MouseButtons.Left
                : args.RightButton == MouseButtonState.Pressed
                    ? MouseButtons.Right
                    : MouseButtons.Middle;

            var isDoubleClick = false;
            
            if(args is MouseButtonEventArgs args2)
            {
                if(args2.ClickCount > 1)
                {
                    isDoubleClick = true;
                }
            }

            onSingleTouchStart(mouseDownButton, isDoubleClick);
        }

        /// <summary>
        /// Deltas are measured since the previous move or press and are computed whether a button
        /// is down or not.
        /// </summary>
        private void onMouseMove(object sender, MouseEventArgs args)
        {
            Point move = args.GetPosition(relativeTo: control3dViewer);

            double deltaX = move.X - _onMouseMoveLastPosition_.X;
            double deltaY = move.Y - _onMouseMoveLastPosition_.Y;

            onSingleTouchMoment(currentPosition:move, deltaX, deltaY);
            _onMouseMoveLastPosition_ = move;
        }

        private void onMouseUp(object sender, MouseEventArgs args)
        {
            Mouse.Capture(element: null);
            _mouseDragging = false;
            onSingleTouchFinished(args.GetPosition(relativeTo: control3dViewer));
        }

        private int _manipulationTimeStampBefore = 0;

        /// <summary>
        /// A single finger within 500 ms of the previous manipulation start counts as a double tap;
        /// several fingers count as the middle button.
        /// </summary>
        private void onManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (PreviewOnManipulationStarted != null)
            {
                PreviewOnManipulationStarted(this, e);
            }

            _mouseDragging = true;

            _mouseDownPoint = e.ManipulationOrigin;
            _onMouseMoveLastPosition_ = _mouseDownPoint;

            if (e.Manipulators.Count() == 1 && e.Timestamp - _manipulationTimeStampBefore < 500)
            {
                onSingleTouchStart(MouseButtons.Left, true);
            }
            else
            {
                onSingleTouchStart(e.Manipulators.Count() == 1 ? MouseButtons.Left : MouseButtons.Middle, false);
            }

            _manipulationTimeStampBefore = e.Timestamp;
        }

        /// <summary>
        /// Pans with the translation, zooms by the inverse pinch scale (1.25 gives Zoom(0.8), a
        /// narrower view), and in 2D rotates the camera up direction by the negated manipulation
        /// angle.
        /// </summary>
        private void onManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            double deltaX = e.DeltaManipulation.Translation.X;
            double deltaY = e.DeltaManipulation.Translation.Y;

            onSingleTouchMoment(e.ManipulationOrigin, deltaX, deltaY);

            double zoomFactor = e.DeltaManipulation.Scale.X;

            Zoom(1 / zoomFactor);

            double rotationAngle = e.DeltaManipulation.Rotation;

            if (rotationAngle != 0 && DisplayMode == DisplayModes.TwoD)
            {
                control3dViewer.CameraUpDirection =
                    control3dViewer.CameraUpDirection.RotateIn2d(-rotationAngle);
                Console.Write($"Rotation: {rotationAngle} Before: X {EditAbLine.Item1.X} Y {EditAbLine.Item1.Y}");
            }
        }

        private void onManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            Mouse.Capture(element: null);
            _mouseDragging = false;
            onSingleTouchFinished(e.ManipulationOrigin);
        }

        /// <summary>
        /// Nearer endpoint within 90 canvas units: 0 for A, 1 for B, -1 otherwise; equal distances
        /// favour B.
        /// </summary>
        private int findLineNode(Point point)
        {
            Point point1 = _3dModelPointToTopCanvasPoint(EditAbLine.Item1);
            Point point2 = _3dModelPointToTopCanvasPoint(EditAbLine.Item2);
            double distance1 = GeoCalcs.Distance(point, point1);
            double distance2 = GeoCalcs.Distance(point, point2);
            double MAX_DISTANCE_PX = 90d;

            if (distance1 < distance2)
            {
                if (distance1 <= MAX_DISTANCE_PX)
                {
                    return 0;
                }
            }
            else
            {
                if (distance2 <= MAX_DISTANCE_PX)
                {
                    return 1;
                }
            }

            return -1;
        }

        #endregion

        #endregion

        /// <summary>
        /// Picks the drag action. In 2D it follows InteractionMode, and ZoomIn/ZoomOut with the
        /// middle button set none. In 3D with a position, Pan and EditLine map left to Rotate,
        /// Ctrl+left to Tilt, and a left double click or right press to setting pan offsets, while
        /// ZoomIn/ZoomOut zoom one step at once. MouseDown3d is then raised with the converted
        /// point.
        /// </summary>
        private void onSingleTouchStart(MouseButtons mouseDownButton, bool isDoubleClick = false)
        {
            bool ctrlPressed = Keyboard.IsKeyDown(key:Key.LeftCtrl) || Keyboard.IsKeyDown(key:Key.RightCtrl);

            if (DisplayMode == DisplayModes.TwoD)
            {
                switch (InteractionMode)
                {
                    case InteractionModes.None:

                        break;
                    case InteractionModes.Pan:

                        _mouseAction = MouseActions.Pan2d;

                        break;
                    case InteractionModes.SelectRectangleArea:

                        _mouseAction = MouseActions.DrawRectangle;

                        break;
                    case InteractionModes.SelectCircleArea:

                        _mouseAction = MouseActions.DrawCircle;

                        break;
                    case InteractionModes.SelectLassoArea:

                        _mouseAction = MouseActions.DrawPolygon;

                        break;
                    case InteractionModes.ZoomIn:
                    case InteractionModes.ZoomOut:

                        if (mouseDownButton != MouseButtons.Middle)
                        {
                            _mouseAction = MouseActions.DrawRectangle;
                        }

                        break;
                    case InteractionModes.MeasureDistance:

                        _mouseAction = MouseActions.DrawLine;

                        break;
                    case InteractionModes.EditLine:
                        // A press near a node drags that node; elsewhere it pans.
                        _draggedLineNode = findLineNode(_mouseDownPoint);
                        if (_draggedLineNode < 0)
                        {
                            _mouseAction = MouseActions.Pan2d;
                        }
                        else
                        {
                            _mouseAction = MouseActions.DrawLine;
                        }
                        break;
                    case InteractionModes.EditPointLabel:

                        // A press near the cursor moves the label; elsewhere it pans.
                        if(isCloseToPointLabelCursor(_mouseDownPoint))
                        {
                            _mouseAction = MouseActions.PointLabel;
                        }
                        else
                        {
                            _mouseAction = MouseActions.Pan2d;
                        }
                        
                        break;
                }
            }
            else
            {
                if (_position1Utm != default(Point3DAndHeading))
                {
                    switch (InteractionMode)
                    {
                        case InteractionModes.Pan:
                        case InteractionModes.EditLine:

                            if (mouseDownButton == MouseButtons.Left)
                            {
                                if (ctrlPressed)
                                {
                                    _mouseAction = MouseActions.Tilt;
                                }
                                else if(isDoubleClick)
                                {
                                    // center the view on the touched point
                                    var mouse3d = control3dViewer.Get2dPointIn3D(_mouseDownPoint);
                                    _3dViewOffsetX = mouse3d.X - GridCenter.X;
                                    _3dViewOffsetY = mouse3d.Y - GridCenter.Y;
                                }
                                else
                                {
                                    _mouseAction = MouseActions.Rotate;
                                }
                            }
                            else if (mouseDownButton == MouseButtons.Right)
                            {
                                // move map sideways and up/down when right touched
                                var mouse3d = control3dViewer.Get2dPointIn3D(_mouseDownPoint);
                                _3dViewOffsetX = mouse3d.X - GridCenter.X;
                                _3dViewOffsetY = mouse3d.Y - GridCenter.Y;
                            }

                            break;
                        case InteractionModes.ZoomIn:

                            if (mouseDownButton == MouseButtons.Left)
                            {
                                ZoomIn();
                            }
                            else
                            {
                                ZoomOut();
                            }

                            break;
                        case InteractionModes.ZoomOut:

                            if (mouseDownButton == MouseButtons.Left)
                            {
                                ZoomOut();
                            }
                            else
                            {
                                ZoomIn();
                            }

                            break;
                    }
                }
            }

            // Without a MouseDown3d handler the 3D camera is not re-placed here after the offsets
            // change; they take effect at the next camera update.
            if (MouseDown3d == null)
            {
                return;
            }

            if (DisplayMode == DisplayModes.TwoD)
            {
                var topCanvasPoint = topCanvasPointTo3DModelPoint(position: _mouseDownPoint);
                MouseDown3d(_mouseDownPoint, topCanvasPoint);

                return;
            }

            if (_position1Utm != default(Point3DAndHeading))
            {
                if (mouseDownButton == MouseButtons.Right)
                {
                    // In 3D, right presses and double clicks apply the pan offsets set above
                    // instead of raising MouseDown3d.
                    UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
                    return;
                }

                if(isDoubleClick)
                {
                    UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);
                    return;
                }

                var point3d = control3dViewer.Get3dPoint(_mouseDownPoint);

                if (point3d.HasValue)
                {
                    var point = point3d.Value;
                    MouseDown3d(_mouseDownPoint, point.ToPoint());
                }
            }
        }

        /// <summary>
        /// Converts the last press point to UTM; null when the 3D hit test misses.
        /// </summary>
        public Point? MousePositionToUtm()
        {
            if (DisplayMode == DisplayModes.TwoD)
            {
                return topCanvasPointTo3DModelPoint(position: _mouseDownPoint);
            }
            else
            {
                var point3d = control3dViewer.Get3dPoint(_mouseDownPoint);

                if (!point3d.HasValue)
                {
                    return null;
                }

                return point3d.Value.ToPoint();
            }
        }

        /// <summary>
        /// Ends the drag: clears rubber-band shapes and raises selection, measurement or zoom
        /// results from press to release, then MouseUp3d.
        /// </summary>
        private void onSingleTouchFinished(Point position)
        {
            _mouseAction = MouseActions.NoAction;

            switch (InteractionMode)
            {
                case InteractionModes.ZoomIn:

                    clearSelectionRectangle();

                    if (DisplayMode == DisplayModes.TwoD)
                    {
                        zoomToWindowExtent(point1: _mouseDownPoint, point2: position);
                    }

                    break;
                case InteractionModes.ZoomOut:

                    clearSelectionRectangle();

                    if (DisplayMode == DisplayModes.TwoD)
                    {
                        zoomToWindowExtent(point1: _mouseDownPoint, point2: position, zoomOut: true);
                    }

                    break;
                case InteractionModes.SelectRectangleArea:

                    clearSelectionRectangle();
                    onAreaSelected(point1: _mouseDownPoint, point2: position);

                    break;
                case InteractionModes.SelectCircleArea:

                    clearSelectionCircle();
                    onAreaSelected(point1: _mouseDownPoint, point2: position);

                    break;
                case InteractionModes.SelectLassoArea:

                    clearSelectionLasso();
                    onAreaSelected(point1: _mouseDownPoint, point2: position);
                    // A fresh collection starts the next lasso empty.
                    _selectionPolygon.Points = new PointCollection();
                    break;
                case InteractionModes.MeasureDistance:

                    clearDistanceLine();
                    onDistanceMeasured(point1: _mouseDownPoint, point2: position, completed: true);

                    break;
            }

            if (DisplayMode == DisplayModes.TwoD)
            {
                var topCanvasPoint = topCanvasPointTo3DModelPoint(position);
                MouseUp3d?.Invoke(position, topCanvasPoint);

                return;
            }

            Point3D? point3d = control3dViewer.Get3dPoint(position);

            if (point3d.HasValue)
            {
                var point = point3d.GetValueOrDefault();
                MouseUp3d?.Invoke(position, point.ToPoint());
            }
        }

        /// <summary>
        /// Applies the current drag action per move; every action except NoAction returns early, so
        /// MouseMove3d is raised only when nothing is being dragged.
        /// </summary>
        private void onSingleTouchMoment(Point currentPosition, double deltaX, double deltaY)
        {
            if (!HasGrid)
            {
                return;
            }

            var screenWidth = ActualWidth * (_actualSizeToPixelsScale);
            var screenHeight = ActualHeight * (_actualSizeToPixelsScale);

            switch (_mouseAction)
            {
                case MouseActions.NoAction:

                    break;
                case MouseActions.Pan2d:

                    // The drag in canvas units is rotated into map axes and multiplied by units
                    // per canvas unit; X is subtracted so the map follows the pointer and Y added
                    // because canvas Y grows down. _pixelSize2d is 0 in 3D, so this moves nothing
                    // there.
                    double rotationInDegrees =
                        control3dViewer.CameraUpDirection.To2D().ToDegrees();
                    var rotatedVector =
                        new Vector(x: deltaX, y: deltaY).Rotate(-rotationInDegrees);

                    // No movement: the redraw is skipped.
                    if (rotatedVector.X == 0 && rotatedVector.Y == 0)
                    {
                        return;
                    }

                    control3dViewer.CameraPosition = new Point3D(
                        x: control3dViewer.CameraPosition.X -
                            rotatedVector.X * _pixelSize2d * _actualSizeToPixelsScale,
                        y: control3dViewer.CameraPosition.Y + rotatedVector.Y * _pixelSize2d * _actualSizeToPixelsScale,
                        z: control3dViewer.CameraPosition.Z);

                    _cameraTarget = new Point(
                        x: GridExtent.X + control3dViewer.CameraPosition.X,
                        y: GridExtent.Y + control3dViewer.CameraPosition.Y);

                    checkOverlayCoverage();
                    DrawTopShapes();

                    return;
                case MouseActions.Rotate:

                    // A drag across the full width turns the heading by 180 degrees; the full
                    // height changes the pitch by 90.
                    _3dViewHeadingAngleOffset += (deltaX / screenWidth) * 180;
                    _3dViewVerticalAngleOffset += (deltaY / screenHeight) * 90;

                    UpdatePosition(_position1Utm, updateCameraOnly:true);

                    return;
                case MouseActions.Tilt:

                    // A drag over the full height tilts by 45 degrees.
                    _3dViewTiltAngleOffset -= deltaY / screenHeight * 45;
                    UpdatePosition(utmPosition1: _position1Utm, updateCameraOnly: true);

                    return;
                case MouseActions.DrawRectangle:

                    drawSelectionRectangle(point1: _mouseDownPoint, point2: currentPosition);

                    return;
                case MouseActions.DrawCircle:

                    drawSelectionCircle(point1: _mouseDownPoint, point2: currentPosition);

                    return;
                case MouseActions.DrawLine:

                    if (InteractionMode == InteractionModes.MeasureDistance)
                    {
                        drawDistanceLine(point1: _mouseDownPoint, point2: currentPosition);
                        onDistanceMeasured(point1: _mouseDownPoint, point2: currentPosition, completed: false);
                    }
                    else if(InteractionMode == InteractionModes.EditLine)
                    {
                        // The drag delta is applied to both nodes in canvas space and converted
                        // back; only the dragged node is stored, except that dragging A of an
                        // arrow moves the whole arrow.
                        var vector = new Vector(x: deltaX, y: deltaY);

                        var node1 = _3dModelPointToTopCanvasPoint(EditAbLine.Item1);
                        var node2 = _3dModelPointToTopCanvasPoint(EditAbLine.Item2);

                        var newNode1 = topCanvasPointTo3DModelPoint(new Point(node1.X + vector.X, node1.Y + vector.Y));
                        var newNode2 = topCanvasPointTo3DModelPoint(new Point(node2.X + vector.X, node2.Y + vector.Y));

                        if (_draggedLineNode == 0)
                        {
                            EditAbLine = (newNode1, EditAbLine.Item2);

                            // Update endpoint too if it's an arrow, so the whole arrow moves
                            if (_editLineIsArrow)
                            {
                                EditAbLine = (EditAbLine.Item1, newNode2);
                            }
                        }
                        else
                        {
                            EditAbLine = (EditAbLine.Item1, newNode2);
                        }

                        drawABLine(EditAbLine.Item1, EditAbLine.Item2);
                        LineNodeMoved?.Invoke(EditAbLine.Item1, EditAbLine.Item2);
                    }

                    return;
                case MouseActions.PointLabel:

                    // Only reports the new point; the cursor follows when the handler redraws it.
                    PointLabelNodeMoved?.Invoke(topCanvasPointTo3DModelPoint(currentPosition));
                    return;

                case MouseActions.DrawPolygon:

                    drawSelectionPolygon(point1: _mouseDownPoint, point2: currentPosition);

                    return;
            }

            if (MouseMove3d == null)
            {
                return;
            }

            if (DisplayMode == DisplayModes.TwoD)
            {
                var topCanvasPoint = topCanvasPointTo3DModelPoint(currentPosition);
                MouseMove3d(currentPosition, topCanvasPoint);

                return;
            }

            var point3d = control3dViewer.Get3dPoint(currentPosition);

            if (point3d.HasValue)
            {
                MouseMove3d(currentPosition, new Point(point3d.Value.X, point3d.Value.Y));
            }
        }

        /// <summary>
        /// Rectangle: the two corners converted to UTM and closed into five points. Lasso: all
        /// polygon points converted. Other modes: a 360-point circle around point1, from 359
        /// degrees down to 0, not closed.
        /// </summary>
        private void onAreaSelected(Point point1, Point point2)
        {
            var polygon = new List<Point>();

            if (InteractionMode == InteractionModes.SelectRectangleArea)
            {
                var point1UTM = topCanvasPointTo3DModelPoint(position: point1);
                var point2UTM = topCanvasPointTo3DModelPoint(position: point2);

                var left = Math.Min(point1UTM.X, point2UTM.X);
                var bottom = Math.Min(point1UTM.Y, point2UTM.Y);
                double rWidth = Math.Abs(point2UTM.X - point1UTM.X);
                double rHeight = Math.Abs(point2UTM.Y - point1UTM.Y);

                polygon.Add(item: new Point(x: left, y: bottom));
                polygon.Add(item: new Point(x: left, y: bottom + rHeight));
                polygon.Add(item: new Point(x: left + rWidth, y: bottom + rHeight));
                polygon.Add(item: new Point(x: left + rWidth, y: bottom));
                polygon.Add(item: new Point(x: left, y: bottom));
            }
            else if (InteractionMode == InteractionModes.SelectLassoArea)
            {
                polygon.AddAll(_selectionPolygon.Points.Select(p => topCanvasPointTo3DModelPoint(p)));
            }
            else
            {
                double diffX = point2.X - point1.X;
                double diffY = point2.Y - point1.Y;
                double radius = Math.Sqrt((diffX * diffX) + (diffY * diffY));

                for (int angleIndex = 359; angleIndex >= 0; angleIndex--)
                {
                    double angleRadians = (angleIndex * Math.PI / 180.0);
                    double pixelX = point1.X + (radius * Math.Cos(angleRadians));
                    double pixelY = point1.Y - (radius * Math.Sin(angleRadians));
                    polygon.Add(topCanvasPointTo3DModelPoint(position: new Point(pixelX, pixelY)));
                }
            }

            AreaSelected?.Invoke(polygon: polygon);
        }

        /// <summary>
        /// Straight-line distance in map units between the converted press and current points.
        /// </summary>
        private void onDistanceMeasured(Point point1, Point point2, bool completed)
        {
            var point1UTM = topCanvasPointTo3DModelPoint(point1);
            var point2UTM = topCanvasPointTo3DModelPoint(point2);
            double diffX = Math.Abs(point1UTM.X - point2UTM.X);
            double diffY = Math.Abs(point1UTM.Y - point2UTM.Y);
            double distance = Math.Sqrt((diffX * diffX) + (diffY * diffY));

            DistanceMeasured?.Invoke(
                point1: point1UTM,
                point2: point2UTM,
                distance: distance, // in meters
                measurementCompleted: completed);
        }

        public void DeleteAllTrackingModel()
        {
            DeleteTrackingModel(bladeModel1);
            DeleteTrackingModel(bladeModel2);
            DeleteTrackingModel(bladeModel3);
        }

        /// <summary>
        /// Removes and forgets each existing model of the blade and hides the crosshairs.
        /// </summary>
        public void DeleteTrackingModel(BladeModel bladeModel)
        {
            if (bladeModel.TractorModelBase != null)
            {
                control3dViewer.DeleteModel(bladeModel.TractorModelBase);
                bladeModel.TractorModelBase = null;
            }

            if (bladeModel.TractorModelTop != null)
            {
                control3dViewer.DeleteModel(bladeModel.TractorModelTop);
                bladeModel.TractorModelTop = null;
            }

            if (bladeModel.ImplementBlade != null)
            {
                control3dViewer.DeleteModel(bladeModel.ImplementBlade);
                bladeModel.ImplementBlade = null;
            }

            TractorCrosshairs.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the scene and forgets the grid and the first two positions; by default it
        /// switches to auto grids so a later position can build one.
        /// </summary>
        public void DeleteGrid(bool enableAutoGrid = true)
        {
            control3dViewer.ClearScene();
            _grid3d = null;
            GridExtent = Rect.Empty;
            _position1Utm = default(Point3DAndHeading);
            _position2Utm = null;

            // Setting AutoElevationGrid with no position defers the grid; the flag is also set
            // directly for the case where AutoElevationGrid was already true and no callback runs.
            if (enableAutoGrid)
            {
                AutoElevationGrid = true;
                _createAutoGrid = true;
            }
        }

        /// <summary>
        /// Re-places everything drawn in canvas coordinates after the camera or size changed; the
        /// edit line skips its forced redraw here.
        /// </summary>
        public void DrawTopShapes()
        {
            if (InteractionMode == InteractionModes.EditLine)
            {
                drawABLine(EditAbLine.Item1, EditAbLine.Item2, false);
            }
            else if(InteractionMode == InteractionModes.EditPointLabel)
            {
                drawPointLabelNode(EditPointLabel);
            }

            updateTractorCrosshairsPosition(
                ImplementConfiguration,
                (Point)_position1Utm,
                _position2Utm.HasValue ? (Point?)(Point)_position2Utm.Value : null);

            foreach (var element in ClickableElements)
            {
                element.Redraw();
            }
        }

        /// <summary>
        /// Sets ground and grid line colours for the theme and the container background: a sky
        /// gradient in 3D and a plain brush in 2D. Night uses dark ground and dark grid lines,
        /// Uniform dark ground with day grid lines.
        /// </summary>
        private void setColors()
        {
            Brush bg, outside;

            Color nvGridColor = Color.FromArgb(255, 48, 48, 48);

            if (DisplayTheme == DisplayThemes.Night)
            {
                _groundColor = nvGridColor;
                bg = new SolidColorBrush(nvGridColor);
                outside = new SolidColorBrush(Colors.Black);
                var customGridLines = Color.FromArgb(
                    a: 200, r: 64, g: 64, b: 64
                );
                _gridLinesColor = customGridLines;
                var customGridLinesFarAway = Color.FromArgb(
                    a: 32, r: 0, g: 0, b: 0
                );
                _gridLinesFarawayColor = customGridLinesFarAway;
            }
            else
            {
                if (DisplayTheme == DisplayThemes.Uniform)
                {
                    _groundColor = nvGridColor;
                }
                else
                {
                    _groundColor = DEFAULT_GROUND_COLOR;
                }

                bg = new SolidColorBrush(Colors.LightGray);
                outside = new LinearGradientBrush
                {
                    StartPoint = new Point(x: 0, y: 0),
                    EndPoint = new Point(x: 0, y: 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Colors.White, 0.2),
                        new GradientStop(Color.FromArgb(
                                a: 255, r: 170, g: 204, b: 238),
                            0.0)   // This'll be on top
                    }
                };
                _gridLinesColor = DEFAULT_GRID_LINES_COLOR;
                _gridLinesFarawayColor = DEFAULT_GRID_LINES_FARAWAY_COLOR;
            }

            control3dViewer.ReferenceGridTextColor = Colors.Black;

            // The background depends on the display mode, which is why onDisplayModeChanged calls
            // this too.
            gridContainer.Background = DisplayMode == DisplayModes.ThreeD ? outside : bg;
        }

        /// <summary>
        /// The far-away overlay reads the ShowSurfaceGridLines property and the close overlay the
        /// new value; both hide grid lines on auto grids.
        /// </summary>
        private void onShowSurfaceGridLinesChanged(bool show)
        {
            if (_vectorOverlayFarAway != null)
            {
                if (!AutoElevationGrid && ShowSurfaceGridLines)
                {
                    _vectorOverlayFarAway.SetGridLines(control3dViewer.GridLinesExtent, control3dViewer.GridLinesSpacing,
                        _gridLinesFarawayColor, control3dViewer.GridLinesSpacing / 200, true);
                }
                else
                {
                    _vectorOverlayFarAway.ClearGridLines(true);
                }
            }

            if (_vectorOverlayClose != null)
            {
                if (!AutoElevationGrid & show)
                {
                    _vectorOverlayClose.SetGridLines(control3dViewer.GridLinesExtent, control3dViewer.GridLinesSpacing,
                        _gridLinesColor, control3dViewer.GridLinesSpacing / 200, true);
                }
                else
                {
                    _vectorOverlayClose.ClearGridLines(true);
                }
            }
        }
    }
}
