/*
 * Shows an interactive map whose visible area is a rectangle in real-world UTM coordinates, and
 * turns mouse, wheel and key input into the action of the current cursor tool: zoom box, pan, the
 * inspect and selection tools, ruler and paint tools. Positions are converted through a cached
 * CoordConverter, which is rebuilt whenever the view rectangle, the pixel size or the heading
 * changes; each such change pushes the new view into every layer's Update. Layers live in
 * observable collections (raster, drawing, interactive vector, vector, satellite) and in named
 * grid children (crosshairs, inspection area, selection, measurement, AB lines, draggable points).
 * Satellite tiles are fetched asynchronously through a throttle that is kicked by layer and
 * settings changes, frozen off the UI thread and then installed on it. The rendered grid can also
 * be saved as an image with a world file, or as a KMZ. Host code subscribes to the public events
 * to receive picks, inspections, selected areas and view changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlGradeDesign;
using static ControlGradeDesign.Commands;
using ControlGradeDesign.HelperCode;
using CommonLib;
using CommonWindows;
using CommonWindows.HelperCode;
using GeoImageLib.GeoImages;
using ImportExportLib.Models;
using KmzLib;
using MapLib;
using Mapper.HelperCode;
using Mapper.Layers;
using Messaging;
using NGettext.Wpf;
using Shapes;
using Shapes2DHelper;
using static NGettext.Wpf.Translation;

namespace Mapper
{
  /// <summary>
  /// Interaction logic for mapControl.xaml
  /// </summary>
  public partial class MapControl : IHasUTMZoneUTMNS
  {
    /// <summary>
    /// True until the first SizeChanged. The first resize only records the pixel size and raises
    /// OnFirstResizeEvent. Later resizes go through updateMapWindowCoords, which keeps the map
    /// scale and the view centre.
    /// </summary>
    private bool _firstResize = true;
    /// <summary>
    /// Snapshot taken when a pan drag starts: the button-down flag, the pinned point in pixels and
    /// in real units, and the view rectangle at that moment. Each pan move offsets from this
    /// snapshot rather than from the live view, so the map stays locked to where the drag began.
    /// </summary>
    private readonly PanValues _panValues = new PanValues();
    private bool _showCrosshairs;
    private bool _parentIsLoaded;
    /// <summary>
    /// Visible area in real units. Rect.Empty means no view exists yet. In that state the converter
    /// stays null and every mouse handler returns early.
    /// </summary>
    private Rect _viewCoordinatesReal = Rect.Empty;
    /// <summary>
    /// Extent whose satellite tiles are on screen now. DrawSatelliteImageryAsync skips the fetch
    /// when the new layer extent equals this value, so setting it back to Empty forces the next
    /// kick to fetch again.
    /// </summary>
    public Rect SatImageExtent = Rect.Empty;
    /// <summary>
    /// (-1,-1) marks "no drag in progress" for the four pin and centre points below. The handlers
    /// treat a point whose X and Y are both negative as unset, and they reset the point to this
    /// value when a gesture ends.
    /// </summary>
    private Point _zoomBoxPinPoint = new Point(-1, -1);
    private Point _inspectBoxPinPoint = new Point(-1, -1);
    private Point _areaCircleCenter = new Point(-1, -1);
    private Point _inspectHeadingPinPoint = new Point(-1, -1);
    private CoordConverter _coordinateConverter;
    /// <summary>
    /// Holds the override that was active before a middle-button press switched the tool to Pan. A
    /// non-null value means a middle-button pan is active. The saved value is restored on
    /// middle-button release, or on the first mouse move with the middle button up.
    /// </summary>
    private MappingCursorType? _typeOfCursorOverridePriorToMiddleMouseDown;
    /// <summary>
    /// Circle-tool outline in real units. It is rebuilt on each qualifying move and sent with
    /// PolygonAreaSelectedEvent on release.
    /// </summary>
    private List<Point> _areaCircleBoundary;
    /// <summary>
    /// Vertices clicked so far by the point-to-point area tool. It must survive MouseUp and is
    /// consumed and cleared by the double-click.
    /// </summary>
    private List<Point> _areaBoundary;
    /// <summary>
    /// When set, the next left MouseDown of the area tool is swallowed once and then the flag is
    /// cleared, so the click that follows a completed polygon does not start a new boundary.
    /// </summary>
    private bool _areaSelectionJustMadeSoDontStartAnotherOnDoubleClick;
    /// <summary>
    /// Freehand outline built while dragging, shared by the freehand tool and the circle tool's
    /// MouseDown.
    /// </summary>
    private List<Point> _areaFreehandBoundary;
    /// <summary>
    /// Ruler vertices clicked so far. They are cleared by a non-left click or by switching away
    /// from the Ruler cursor.
    /// </summary>
    private List<Point> _rulerAreaBoundary;
    private bool _rulerAreaJustMadeSoDontStartAnotherOnDoubleClick;
    /// <summary>
    /// Set after the user cancels the update prompt once. A later UpdateAdvisedException then shows
    /// only a notification and no dialog.
    /// </summary>
    private bool _satelliteUpdateWarned;
    /// <summary>
    /// Temporary tool that takes precedence over _typeOfCursor. Null means no override; the setter
    /// stores MappingCursorType.Default as null.
    /// </summary>
    private MappingCursorType? _typeOfCursorOverride;
    private MappingCursorType _typeOfCursor;
    /// <summary>
    /// Backing field for UpHeading, the map's up direction handed to the converter and to every
    /// layer's Update.
    /// </summary>
    private double _rotateMap;
    /// <summary>
    /// Reads the non-public static SystemParameters.Dpi property through reflection. GetMapScale
    /// uses it to turn the control's pixel width into a physical width.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo DPIPROPERTY = typeof(SystemParameters)
      .GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// -1 means no zone has been set yet. DrawSatelliteImageryAsync refuses to fetch unless
    /// UTMManager.IsUtmZone accepts this value. AddRasterStore overwrites it with the store's zone.
    /// </summary>
    public int UTMZone { get; set; } = -1;
    public string UTMNS { get; set; } = "N";

    /// <summary>
    /// Only one of several conditions for satellite imagery; the global setting and the permission
    /// must also allow it.
    /// </summary>
    public bool ShowSatelliteImagery { get; set; }
    private SolidColorBrush _mapBorderBrush = new SolidColorBrush(Colors.White);
    public bool IndicateVectorLayerMouseover { get; set; } = true;
    /// <summary>
    /// The mouse move, down and up events below are raised after the tool-specific handling, and
    /// only when no cursor override is active. A temporary middle-button pan therefore never
    /// reaches host handlers through them. The wheel event is raised in every case.
    /// </summary>
    public event OnMouseMoveHandler OnMouseMoveEvent;

    public delegate void OnMouseMoveHandler(object sender, OnMouseMoveEventArgs e);

    public event OnMouseDownHandler OnMouseDownEvent;

    public delegate void OnMouseDownHandler(object sender, OnMouseUpOrDownEventArgs e);

    public event OnMouseUpHandler OnMouseUpEvent;

    public delegate void OnMouseUpHandler(object sender, OnMouseUpOrDownEventArgs e);

    public event OnMouseWheelHandler OnMouseWheelEvent;

    public delegate void OnMouseWheelHandler(object sender, OnMouseWheelEventArgs e);

    public event OnMouseLeaveHandler OnMouseLeaveEvent;

    public delegate void OnMouseLeaveHandler(object sender, MouseEventArgs e);

    /// <summary>
    /// Single channel for all inspect tools. Listeners tell the results apart by InspectionType:
    /// point, pass down, move and up, box, heading, or area.
    /// </summary>
    public event OnInspectHandler OnInspectEvent;

    public delegate void OnInspectHandler(object sender, OnInspectEventArgs e);

    /// <summary>
    /// Raised by the PickPoint tool on mouse down, carrying only the real position.
    /// </summary>
    public event OnPointPickedHandler OnPointPickedEvent;

    /// <summary>
    /// Raised by the magic-wand tool on a left press, with the real position and the modifier keys
    /// held. The region growing itself is left to the listener.
    /// </summary>
    public event OnPointPickedHandler MagicWandInitialPointSelectedEvent;

    public delegate void OnPointPickedHandler(object sender, OnPointPickedEventArgs e);

    /// <summary>
    /// Raised by the box tool on left release once the drag exceeds 2 units in both axes. The
    /// rectangle comes from the pin and release points.
    /// </summary>
    public event OnRectangleAreaSelectedHandler RectangleAreaSelectedEvent;

    public delegate void OnRectangleAreaSelectedHandler(object sender,
      OnRectangleAreaSelectedEventArgs e);

    /// <summary>
    /// Raised with a closed outline by the circle tool on release, the area tool on double-click
    /// and the freehand tool on release.
    /// </summary>
    public event OnPolygonAreaSelectedHandler PolygonAreaSelectedEvent;

    public delegate void OnPolygonAreaSelectedHandler(object sender,
      OnPolygonAreaSelectedEventArgs e);

    /// <summary>
    /// Raised by SetVectorLayer after each update, with the layer's current path list.
    /// </summary>
    public event OnDrawPathChangedHandler DrawPathChangedEvent;

    public delegate void OnDrawPathChangedHandler(object sender, OnDrawPathChangedEventArgs e);

    /// <summary>
    /// Paint and eyedropper events carry the button involved. The brush event also fires repeatedly
    /// while dragging with a button held.
    /// </summary>
    public event OnPointPickedHandler OnEyeDropperEvent;
    public event OnPointPickedHandler OnPaintBrushEvent;
    public event OnPointPickedHandler OnPaintBucketEvent;

    /// <summary>
    /// Raised once, on the first SizeChanged, after SizeOfMapWindowInPixels has been recorded. The
    /// EventArgs passed is null.
    /// </summary>
    public event OnFirstResizeHandler OnFirstResizeEvent;

    public delegate void OnFirstResizeHandler(object sender, EventArgs e);

    /// <summary>
    /// Raised only during a zoom-box drag, with the box area in real units squared, for example 50
    /// × 20 = 1000.
    /// </summary>
    public event OnSelectedAreaChangedHandler OnSelectedAreaChangedEvent;

    public delegate void OnSelectedAreaChangedHandler(object sender, double area);

    /// <summary>
    /// Raised with the new view rectangle by the view setters and by UpHeading.
    /// SetViewCoordinatesRealWithoutRedraw raises it only when the value actually changes.
    /// </summary>
    public event OnViewChangedChangedHandler OnViewChangedChangedEvent;

    public delegate void OnViewChangedChangedHandler(object sender, Rect viewCoords);

    /// <summary>
    /// SelectionChangedEvent, ABLinesChangedEvent and DraggablePointsChangedEvent are raised with a
    /// null sender by the layer methods further down.
    /// </summary>
    public event EventHandler SelectionChangedEvent;
    public event EventHandler SelectionClearedEvent;
    public event MeasurementChangedEventHandler MeasurementChangedEvent;
    public event EventHandler ABLinesChangedEvent;
    public event EventHandler DraggablePointsChangedEvent;
    /// <summary>
    /// The draggable-point events forward the DraggablePointsLayer as the sender, not this map. The
    /// payload pairs a point's key with its position.
    /// </summary>
    public event PointDraggedEventHandler DraggablePointMouseDownEvent;
    public event PointDraggedEventHandler DraggablePointMouseUpEvent;
    public event PointDraggedEventHandler DraggablePointDraggedEvent;
    public event PointDraggedEventHandler DraggablePointDoubleClickEvent;

    /// <summary>
    /// Forwarded from interactive vector layers, but only when no cursor override is active. With
    /// an override active the press is routed to the map's own MouseDown instead.
    /// </summary>
    public event ShapeMouseDownEventHandler ShapeMouseDown;
    public event ShapeMouseUpEventHandler ShapeMouseUp;

    public delegate void PointDraggedEventHandler(object sender,
      KeyValuePair<string, System.Windows.Point> point);
    public delegate void ShapeMouseDownEventHandler(object sender, OnShapeMouseButtonEventArgs e);
    public delegate void ShapeMouseUpEventHandler(object sender, ShapeMouseEventArgs e);

    public delegate void MeasurementChangedEventHandler(object sender, MeasurementLayer layer);

    /// <summary>
    /// When true, leaving the control removes the crosshairs layer. It is recreated on the next
    /// mouse move while ShowCrosshairs stays on.
    /// </summary>
    public bool HideCrosshairsOnMouseLeave { get; set; } = true;

    /// <summary>
    /// Satellite tiles are not hooked to the collection-changed handler in the constructor, so
    /// installing tiles does not itself kick another satellite fetch.
    /// </summary>
    public ObservableCollection<LayerBitmap> SatelliteLayers { get; set; } =
      new ObservableCollection<LayerBitmap>();

    /// <summary>
    /// Order matters for raster layers: setNewRasterLayer inserts at a given index, and
    /// moveRasterLayerByIndex relies on that index.
    /// </summary>
    public ObservableCollection<LayerBitmap> RasterLayers { get; set; }
      = new ObservableCollection<LayerBitmap>();

    public ObservableCollection<LayerImageVector> DrawingLayers { get; set; }
      = new ObservableCollection<LayerImageVector>();

    public ObservableCollection<InteractiveVectorLayer> InteractiveVectorLayers { get; set; }
      = new ObservableCollection<InteractiveVectorLayer>();

    public ObservableCollection<VectorLayer> VectorLayers { get; set; }
      = new ObservableCollection<VectorLayer>();

    /// <summary>
    /// Name of the raster whose cell grid the area, box and circle tools snap to. An empty string
    /// turns snapping off. A name with no matching raster layer also leaves snapping off, because
    /// every use checks RasterLayerExists.
    /// </summary>
    public string RasterToSnapTo { get; set; } = string.Empty;
    /// <summary>
    /// The first call to ToggleLayerWindow replaces this instance, because a window that was never
    /// shown is not IsLoaded.
    /// </summary>
    private WindowLayers _windowLayers = new WindowLayers();

    /// <summary>
    /// Settings and Permissions are read from the shared ctrlGradeDesign instance, so that instance
    /// must exist before any MapControl is constructed.
    /// </summary>
    public MapControl()
    {
      InitializeComponent();
      Settings = ctrlGradeDesign.Instance.GlobalSettings;
      Permissions = ctrlGradeDesign.Instance.Permissions;
      MouseDoubleClick += mapControl_MouseDoubleClick;
      PreviewMouseDown += mapControl_PreviewMouseDown;
      MouseDown += mapControl_MouseDown;
      MouseUp += mapControl_MouseUp;
      MouseEnter += mapControl_MouseEnter;
      MouseLeave += mapControl_MouseLeave;
      MouseMove += mapControl_MouseMove;
      MouseWheel += mapControl_MouseWheel;
      SizeChanged += mapControl_SizeChanged;
      IsVisibleChanged += mapControl_IsVisibleChanged;
      Loaded += mapControl_Loaded;
      // Only these four collections kick the satellite throttle. Any add, remove or reset can
      // change the combined extent that drives the next satellite fetch.
      RasterLayers.CollectionChanged += mapControl_OnLayerCollectionChangedEvent;
      DrawingLayers.CollectionChanged += mapControl_OnLayerCollectionChangedEvent;
      InteractiveVectorLayers.CollectionChanged += mapControl_OnLayerCollectionChangedEvent;
      VectorLayers.CollectionChanged += mapControl_OnLayerCollectionChangedEvent;
      KeyDown += mapControl_KeyDown;
      KeyUp += mapControl_KeyUp;
      // Every satellite refresh goes through this throttle. Callers kick it and never call
      // DrawSatelliteImageryAsync directly in this file.
      SatelliteImageryThrottle =
        new CommonLib.HelperCode.Throttle(100, DrawSatelliteImageryAsync, false);
      // Only the SatelliteImageryEnabled change triggers a refetch. Other settings are ignored
      // here. Turning the setting off also kicks, so the fetch routine can clear the tiles.
      Settings.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(Settings.SatelliteImageryEnabled))
          SatelliteImageryThrottle.Kick();
      };
      // Permission changes are handled like the setting: granting or revoking satellite access
      // kicks the throttle, and the fetch routine decides whether to clear or fetch.
      Permissions.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(Permissions.SatelliteImageryEnabled))
          SatelliteImageryThrottle.Kick();
      };
    }

    /// <summary>
    /// A change to any watched layer collection may move the combined layer extent, so the
    /// satellite imagery is re-evaluated.
    /// </summary>
    private void mapControl_OnLayerCollectionChangedEvent(object sender,
      NotifyCollectionChangedEventArgs e)
    {
      SatelliteImageryThrottle.Kick();
    }

    /// <summary>
    /// Releasing any key, not only Shift or Ctrl, drops a Plus or Minus variant back to its base
    /// tool. The base cursor is set, so the icon is refreshed through the setter.
    /// </summary>
    private void mapControl_KeyUp(object sender, KeyEventArgs e)
    {
      switch (ActualCursorType)
      {
        case MappingCursorType.InspectBoxPlus:
        case MappingCursorType.InspectBoxMinus:
          TypeOfCursor = MappingCursorType.InspectBox;
          return;
        case MappingCursorType.InspectCirclePlus:
        case MappingCursorType.InspectCircleMinus:
          TypeOfCursor = MappingCursorType.InspectCircle;
          return;
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
          TypeOfCursor = MappingCursorType.InspectArea;
          return;
        case MappingCursorType.InspectAreaFreehandPlus:
        case MappingCursorType.InspectAreaFreehandMinus:
          TypeOfCursor = MappingCursorType.InspectAreaFreehand;
          return;
        case MappingCursorType.InspectAreaMagicWandPlus:
        case MappingCursorType.InspectAreaMagicWandMinus:
          TypeOfCursor = MappingCursorType.InspectAreaMagicWand;
          return;
      }
    }

    /// <summary>
    /// Holding Shift selects the Plus variant of the active inspect tool and Ctrl the Minus
    /// variant. Keyboard.Modifiers is compared for equality, so Shift and Ctrl together match
    /// neither and the cursor stays as it is.
    /// </summary>
    private void mapControl_KeyDown(object sender, KeyEventArgs e)
    {
      switch (ActualCursorType)
      {
        case MappingCursorType.InspectBox:
        case MappingCursorType.InspectBoxPlus:
        case MappingCursorType.InspectBoxMinus:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.InspectBoxPlus;
          }
          else if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            TypeOfCursor = MappingCursorType.InspectBoxMinus;
          }

          break;
        case MappingCursorType.InspectCircle:
        case MappingCursorType.InspectCirclePlus:
        case MappingCursorType.InspectCircleMinus:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.InspectCirclePlus;
          }
          else if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            TypeOfCursor = MappingCursorType.InspectCircleMinus;
          }

          break;
        case MappingCursorType.InspectArea:
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.InspectAreaPlus;
          }
          else if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            TypeOfCursor = MappingCursorType.InspectAreaMinus;
          }

          break;
        case MappingCursorType.InspectAreaFreehand:
        case MappingCursorType.InspectAreaFreehandPlus:
        case MappingCursorType.InspectAreaFreehandMinus:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.InspectAreaFreehandPlus;
          }
          else if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            TypeOfCursor = MappingCursorType.InspectAreaFreehandMinus;
          }

          break;
        case MappingCursorType.InspectAreaMagicWand:
        case MappingCursorType.InspectAreaMagicWandPlus:
        case MappingCursorType.InspectAreaMagicWandMinus:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.InspectAreaMagicWandPlus;
          }
          else if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            TypeOfCursor = MappingCursorType.InspectAreaMagicWandMinus;
          }

          break;
        // DrainCross has no Minus variant here; Shift switches it to CrossA, and nothing in the
        // KeyUp handler switches it back.
        case MappingCursorType.DrainCross:
          if (Keyboard.Modifiers == ModifierKeys.Shift)
          {
            TypeOfCursor = MappingCursorType.CrossA;
          }

          break;
      }

      // Arrow keys move the view by 4% of its shorter side. A 1000 × 500 view moves 0.04 × 500 =
      // 20 units per press. Each assignment goes through the setter, so each press redraws.
      var offsetToMove =
        0.04 * Math.Min(ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
      switch (e.Key)
      {
        case Key.Right:
          ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X + offsetToMove,
            ViewCoordinatesReal.Y, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
          e.Handled = true;
          return;
        case Key.Left:
          ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X - offsetToMove,
            ViewCoordinatesReal.Y, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
          e.Handled = true;
          return;
        // Up adds to Y: real Y grows upward, the opposite of pixel Y, as the pan code also
        // assumes.
        case Key.Up:
          ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X,
            ViewCoordinatesReal.Y + offsetToMove, ViewCoordinatesReal.Width,
            ViewCoordinatesReal.Height);
          e.Handled = true;
          return;
        case Key.Down:
          ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X,
            ViewCoordinatesReal.Y - offsetToMove, ViewCoordinatesReal.Width,
            ViewCoordinatesReal.Height);
          e.Handled = true;
          return;
        // The main-keyboard plus and minus keys zoom by a factor of two about the view centre.
        // Marking the event handled stops it from bubbling further.
        case Key.OemPlus:
          ZoomMapWindowIn(ViewCoordinatesReal.GetCenter(), true);
          e.Handled = true;
          return;
        case Key.OemMinus:
          ZoomMapWindowIn(ViewCoordinatesReal.GetCenter(), false);
          e.Handled = true;
          return;
      }
    }

    /// <summary>
    /// The method checks the Visibility property rather than the event value, and redraws only once
    /// the control has loaded and its window has not started closing. UpdateLayout first gives the
    /// layers a current ActualWidth and ActualHeight.
    /// </summary>
    private void mapControl_IsVisibleChanged(object sender,
      DependencyPropertyChangedEventArgs e)
    {
      if (Visibility == Visibility.Visible && _parentIsLoaded)
      {
        UpdateLayout();
        redrawAllLayers();
      }
    }

    /// <summary>
    /// The handler is removed before it is added again, so repeated Loaded events, for example
    /// after reparenting, never subscribe twice to the same window.
    /// </summary>
    private void mapControl_Loaded(object sender, RoutedEventArgs e)
    {
      _parentIsLoaded = true;
      var foundWindow = UIHelper.TryFindParent<Window>(this);
      foundWindow.Closing -= parentWindow_Closing;
      foundWindow.Closing += parentWindow_Closing;
    }

    /// <summary>
    /// Clearing this stops the visibility handler from redrawing while the window closes.
    /// </summary>
    private void parentWindow_Closing(object sender, CancelEventArgs e)
    {
      _parentIsLoaded = false;
    }

    private void refreshView()
    {
    }

    /// <summary>
    /// Built lazily. updateMapWindowCoords may first fit the view to all layers, and the getter
    /// stays null while no layer gives an extent, so each caller must check for null. The mouse
    /// handlers return early on null, and PixelSize falls back to 1 × 1.
    /// </summary>
    public CoordConverter CoordinateConverter
    {
      get
      {
        if (_coordinateConverter == null)
        {
          updateMapWindowCoords();
          if (!ViewCoordinatesReal.IsEmpty)
          {
            _coordinateConverter =
              new CoordConverter(new Rect(new Point(0, 0), SizeOfMapWindowInPixels),
                ViewCoordinatesReal, UpHeading);
          }
        }

        return _coordinateConverter;
      }
    }

    /// <summary>
    /// Maps the pixel rectangle (0,0)–SizeOfMapWindowInPixels onto the view rectangle, rotated by
    /// UpHeading. The pixel size must therefore be current before this runs. An empty view leaves
    /// the converter null.
    /// </summary>
    private void coordinateConverterReset()
    {
      _coordinateConverter = null;
      if (!ViewCoordinatesReal.IsEmpty)
      {
        _coordinateConverter =
          new CoordConverter(new Rect(new Point(0, 0), SizeOfMapWindowInPixels),
            ViewCoordinatesReal, UpHeading);
      }
    }

    /// <summary>
    /// Assigning the same rectangle does nothing: no redraw and no event. Use
    /// SetViewCoordinatesRealWithRedraw to force a refresh.
    /// </summary>
    public Rect ViewCoordinatesReal
    {
      get => _viewCoordinatesReal;
      set
      {
        if (value != _viewCoordinatesReal)
        {
          SetViewCoordinatesRealWithRedraw(value);
        }
      }

    }

    /// <summary>
    /// Stores the rectangle without resetting the converter or redrawing. Pixel-to-real conversion
    /// keeps using the previous view until something else resets the converter.
    /// </summary>
    public void SetViewCoordinatesRealWithoutRedraw(Rect viewCoordinatesReal)
    {
      var viewCoordsChanged = viewCoordinatesReal!=_viewCoordinatesReal;
      _viewCoordinatesReal = viewCoordinatesReal;
      if(viewCoordsChanged)
        OnViewChangedChangedEvent?.Invoke(this, ViewCoordinatesReal);
    }

    /// <summary>
    /// Always raises OnViewChangedChangedEvent, even for an unchanged or empty rectangle. The
    /// converter reset and redraw are skipped for Empty, so the old converter survives until a
    /// non-empty view arrives.
    /// </summary>
    public void SetViewCoordinatesRealWithRedraw(Rect viewCoordinatesReal)
    {
      _viewCoordinatesReal = viewCoordinatesReal;
      if (_viewCoordinatesReal != Rect.Empty)
      {
        coordinateConverterReset();
        // false asks drawing layers for a partial redraw. The other layer types ignore this flag.
        redrawAllLayers(false);
      }

      OnViewChangedChangedEvent?.Invoke(this, ViewCoordinatesReal);
    }

    /// <summary>
    /// Widens or heightens the requested rectangle about its centre so its aspect ratio matches the
    /// window's pixel size. With an 800 × 400 window (ratio 2) and a 100 × 100 request, the width
    /// becomes 200 and X moves by 50 − 100 = −50, so the requested area stays centred.
    /// </summary>
    public void ScaleAndSetViewCoordinatesReal(Rect viewCoordinatesReal)
    {
      var aspectRatio = SizeOfMapWindowInPixels.Width / SizeOfMapWindowInPixels.Height;
      var curAspect = viewCoordinatesReal.Width / viewCoordinatesReal.Height;
      // Exact floating-point equality. Any tiny difference takes one of the branches below, which
      // then recomputes an essentially identical rectangle.
      if (aspectRatio == curAspect)
      {
        ViewCoordinatesReal = viewCoordinatesReal;
      }
      else if (aspectRatio > curAspect)
      {
        var newWidth = viewCoordinatesReal.Height * aspectRatio;
        ViewCoordinatesReal = new Rect(viewCoordinatesReal.X +
                                       (viewCoordinatesReal.Width / 2 - newWidth / 2),
          viewCoordinatesReal.Y, newWidth, viewCoordinatesReal.Height);
      }
      else
      {
        // The request is wider than the window, so the height grows instead. A 200 × 50 request in
        // an 800 × 400 window becomes 200 × 100, with Y moved by 25 − 50 = −25.
        var newHeight = viewCoordinatesReal.Width / aspectRatio;
        ViewCoordinatesReal = new Rect(viewCoordinatesReal.X,
          viewCoordinatesReal.Y + (viewCoordinatesReal.Height / 2 - newHeight / 2),
          viewCoordinatesReal.Width, newHeight);
      }
    }

    /// <summary>
    /// Pixel sizes are truncated to whole numbers, so 800.7 becomes 800. Later resizes rescale the
    /// view instead of just recording the size.
    /// </summary>
    private void mapControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (_firstResize)
      {
        SizeOfMapWindowInPixels = new Size((int)ActualWidth, (int)ActualHeight);
        OnFirstResizeEvent?.Invoke(this, null);
        _firstResize = false;
      }
      else
      {
        updateMapWindowCoords();
      }
    }

    /// <summary>
    /// Keeps the real-units-per-pixel scale and the view centre when the control changes size. If
    /// the old size is 800 px showing 400 m and the control grows to 1000 px, the new width is 1000
    /// / 800 × 400 = 500 m, centred on the same point. An empty view is instead fitted to all
    /// layers.
    /// </summary>
    private void updateMapWindowCoords()
    {
      var newCoordinates = ViewCoordinatesReal;
      if (newCoordinates.IsEmpty)
      {
        ViewCoordinatesReal = boundingCoordsOfAllLayers();
      }
      else
      {
        newCoordinates = new Rect();
        // Each axis is scaled by its own pixel ratio, so a change in aspect ratio never stretches
        // the map.
        newCoordinates.Width = ActualWidth / SizeOfMapWindowInPixels.Width * ViewCoordinatesReal.Width;
        newCoordinates.Height = ActualHeight / SizeOfMapWindowInPixels.Height * ViewCoordinatesReal.Height;
        newCoordinates.X = ViewCoordinatesReal.X + ViewCoordinatesReal.Width / 2 -
                           newCoordinates.Width / 2;
        newCoordinates.Y = ViewCoordinatesReal.Y + ViewCoordinatesReal.Height / 2 -
                           newCoordinates.Height / 2;
        if (ViewCoordinatesReal != newCoordinates)
        {
          // The pixel size must be updated before the view is assigned. The setter rebuilds the
          // converter from SizeOfMapWindowInPixels, and a stale size would map pixels to the wrong
          // places.
          SizeOfMapWindowInPixels = new Size((int)ActualWidth, (int)ActualHeight);
          ViewCoordinatesReal = newCoordinates;
        }
      }

      // Repeated unconditionally, so the stored size is current even when the view did not change
      // or was fitted to the layers.
      SizeOfMapWindowInPixels = new Size((int)ActualWidth, (int)ActualHeight);
    }

    /// <summary>
    /// Each of these four helpers unions the envelopes of a single collection via
    /// RectExtensions.Union.
    /// </summary>
    private Rect getBoundsOfInteractiveVectorLayers()
    {
      var boundsList = InteractiveVectorLayers.Select(L => L.Envelope).ToList();
      return RectExtensions.Union(boundsList);
    }

    private Rect getBoundsOfVectorLayers()
    {
      var boundsList = VectorLayers.Select(L => L.Envelope).ToList();
      return RectExtensions.Union(boundsList);
    }

    private Rect getBoundsOfDrawingLayers()
    {
      var boundsList = DrawingLayers.Select(L => L.Envelope).ToList();
      return RectExtensions.Union(boundsList);
    }

    private Rect getBoundsOfRasterLayers()
    {
      var boundsList = RasterLayers.Select(L => L.Envelope).ToList();
      return RectExtensions.Union(boundsList);
    }

    /// <summary>
    /// Satellite layers are left out, so fetched tiles never widen the extent that decides the next
    /// fetch. The union is expanded to the control's aspect ratio. Any exception is logged and
    /// turned into Rect.Empty, which callers read as "nothing to show".
    /// </summary>
    private Rect boundingCoordsOfAllLayers()
    {
      try
      {
        var boundsListDrawing = getBoundsOfDrawingLayers();
        var boundsListVectorInteractive = getBoundsOfInteractiveVectorLayers();
        var boundsListVector = getBoundsOfVectorLayers();
        var boundsListRaster = getBoundsOfRasterLayers();
        // Rect is a struct, and Rect.Union on an empty rectangle adopts the other operand, so
        // starting from Empty and unioning the four results leaves only the non-empty extents.
        var boundingRect = Rect.Empty;
        boundingRect.Union(boundsListDrawing);
        boundingRect.Union(boundsListVectorInteractive);
        boundingRect.Union(boundsListVector);
        boundingRect.Union(boundsListRaster);
        if (boundingRect == Rect.Empty)
        {
          return Rect.Empty;
        }

        var result = boundingRect.ExpandToAspectRatio(ActualWidth, ActualHeight);
        return result;
      }
      catch (Exception e)
      {
        Telemetry.TrackException(e);
        return Rect.Empty;
      }
    }

    /// <summary>
    /// Takes a position relative to this control, moves it into gridView's space, and converts it
    /// to real units. The converter must exist, which requires a non-empty view.
    /// </summary>
    public Point GetUtmPosition(Point pixelLocation)
    {
      var pointOnGrid = this.TranslatePoint(pixelLocation, gridView);

      // Transform to real coordinates
      var utmCoordinates = CoordinateConverter.PixelToReal_Point(pointOnGrid);
      return utmCoordinates;
    }

    /// <summary>
    /// Returns real units per physical metre of screen. ActualWidth / dpi gives inches, × 2.54
    /// gives centimetres, and / 100 gives metres. A 960 px control at 96 dpi is 0.254 m wide, so a
    /// view 254 units wide gives a scale of 1000. The method returns 0 when the control has no
    /// width.
    /// </summary>
    public double GetMapScale()
    {
      var mapWidth = ViewCoordinatesReal.Width;

      //get the DPI definition - convert to inches
      var dpi = (int)DPIPROPERTY.GetValue(null, null);
      var ctrlWidthInCenti = ActualWidth / dpi * 2.54 / 100;
      if (ctrlWidthInCenti == 0)
      {
        return 0;
      }

      var scale = mapWidth / ctrlWidthInCenti;
      return scale;
    }

    /// <summary>
    /// Only the point-to-point area tools react to a double-click. InspectAreaOutside completes the
    /// same polygon with inside = false.
    /// </summary>
    private void mapControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (CoordinateConverter == null)
      {
        return;
      }

      var converter = CoordinateConverter;
      var currPoint = e.GetPosition(gridView);
      var currPointD = converter.PixelToReal_Point(currPoint);
      switch (ActualCursorType)
      {
        case MappingCursorType.InspectArea:
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
          inspectArea_DoubleClick(currPointD, currPoint, e, true);
          return;
        case MappingCursorType.InspectAreaOutside:
          inspectArea_DoubleClick(currPointD, currPoint, e, false);
          return;
      }
    }

    /// <summary>
    /// The preview stage runs before the tool handlers, so a middle press becomes a temporary Pan
    /// before MouseDown dispatches on ActualCursorType.
    /// </summary>
    private void mapControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.MiddleButton == MouseButtonState.Pressed)
      {
        // The ??= keeps the first saved value if the middle button is pressed again. A null
        // override is stored as the enum's default value, so the field is non-null, and that is
        // what marks the pan as active.
        _typeOfCursorOverridePriorToMiddleMouseDown = _typeOfCursorOverridePriorToMiddleMouseDown ??
                                                      TypeOfCursorOverride.GetValueOrDefault();
        TypeOfCursorOverride = MappingCursorType.Pan;
        setCursorIcon();
      }
    }

    /// <summary>
    /// Converts the press to real units once and dispatches on the effective tool. Returns early
    /// while no converter exists.
    /// </summary>
    private void mapControl_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (CoordinateConverter == null)
      {
        return;
      }

      var converter = CoordinateConverter;
      var currPoint = e.GetPosition(gridView);
      var currPointD = converter.PixelToReal_Point(currPoint);
      switch (ActualCursorType)
      {
        case MappingCursorType.Magnifier when e.LeftButton == MouseButtonState.Pressed:
          zoomBox_MouseDown(currPointD, currPoint);
          break;
        // Records the start of a pan drag. Later moves measure pixel offsets from
        // PinnedPoint_Pixel against the saved MapWindowCoords.
        case MappingCursorType.Pan:
          _panValues.MouseDownTrue = true;
          _panValues.PinnedPoint_Real = currPointD;
          _panValues.PinnedPoint_Pixel = e.GetPosition(gridView);
          _panValues.MapWindowCoords = ViewCoordinatesReal;
          break;
        // Ctrl keeps earlier selections by clearing ClearPreviousSelections, which defaults to
        // true. Shift sets SelectToHere. Either Ctrl key or either Shift key counts.
        case MappingCursorType.InspectPoint:
        {
          var triggerData = new OnInspectEventArgs
          {
            location_Pixel = e.GetPosition(gridView),
            location_Real = currPointD,
            InspectionType = "InspectPoint"
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          if (Keyboard.GetKeyStates(Key.LeftShift) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightShift) == KeyStates.Down)
          {
            triggerData.SelectToHere = true;
          }
          OnInspectEvent?.Invoke(this, triggerData);
          break;
        }
        // Pass inspection fires on down, move and up with distinct InspectionType strings, so a
        // listener can track a drag.
        case MappingCursorType.InspectPass:
        {
          var triggerData = new OnInspectEventArgs
          {
            location_Pixel = e.GetPosition(gridView),
            location_Real = currPointD,
            InspectionType = "InspectPass"
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          OnInspectEvent?.Invoke(this, triggerData);
          break;
        }
        case MappingCursorType.InspectHeading:
          inspectHeading_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectBox:
        case MappingCursorType.InspectBoxPlus:
        case MappingCursorType.InspectBoxMinus:
          inspectBox_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectCircle:
        case MappingCursorType.InspectCirclePlus:
        case MappingCursorType.InspectCircleMinus:
          inspectCircle_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectArea:
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
        case MappingCursorType.InspectAreaOutside:
          inspectArea_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectAreaFreehand:
        case MappingCursorType.InspectAreaFreehandPlus:
        case MappingCursorType.InspectAreaFreehandMinus:
          inspectAreaFreehand_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectAreaMagicWand:
        case MappingCursorType.InspectAreaMagicWandPlus:
        case MappingCursorType.InspectAreaMagicWandMinus:
          inspectAreaMagicWand_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
        // PickPoint hands only the real position to OnPointPickedEvent; no button or modifier
        // information is included.
        case MappingCursorType.PickPoint:
          var pointPickedEventArguments = new OnPointPickedEventArgs
          {
            location_Real = currPointD
          };
          OnPointPickedEvent?.Invoke(this, pointPickedEventArguments);
          break;
        case MappingCursorType.EyeDropper:
          OnEyeDropperEvent?.Invoke(this, new OnPointPickedEventArgs
          {
            location_Real = currPointD,
            PressedButton = e.ChangedButton
          });
          break;
        case MappingCursorType.PaintBrush:
          OnPaintBrushEvent?.Invoke(this, new OnPointPickedEventArgs
          {
            location_Real = currPointD, PressedButton = e.ChangedButton
          });
          break;
        case MappingCursorType.PaintBucket:
          OnPaintBucketEvent?.Invoke(this, new OnPointPickedEventArgs
          {
            location_Real = currPointD, PressedButton = e.ChangedButton
          });
          break;
        case MappingCursorType.Ruler:
          ruler_MouseDown(currPointD, e.GetPosition(gridView), e);
          break;
      }

      // Host listeners see raw presses only when no override is active, so a temporary pan or tool
      // override is not reported twice.
      if (!TypeOfCursorOverride.HasValue)
      {
        OnMouseDownEvent?.Invoke(this, new OnMouseUpOrDownEventArgs
        {
          location_Pixel = e.GetPosition(gridView), location_Real = currPointD, MouseEventArgs = e
        });
      }
    }

    /// <summary>
    /// The middle-button pan ends here. The saved override is restored before the dispatch below,
    /// so the release is handled by the restored tool.
    /// </summary>
    private void mapControl_MouseUp(object sender, MouseButtonEventArgs e)
    {
      if (CoordinateConverter == null)
      {
        return;
      }

      if (_typeOfCursorOverridePriorToMiddleMouseDown.HasValue &&
          e.ChangedButton == MouseButton.Middle)
      {
        TypeOfCursorOverride = _typeOfCursorOverridePriorToMiddleMouseDown;
        _typeOfCursorOverridePriorToMiddleMouseDown = null;
        setCursorIcon();
      }

      var converter = CoordinateConverter;
      var currPoint = e.GetPosition(gridView);

      var currPointD =
        converter.PixelToReal_Point(currPoint);
      switch (ActualCursorType)
      {
        // A left release that did not draw a big enough box counts as a click and zooms in by two
        // about the release point. A right release zooms out.
        case MappingCursorType.Magnifier when e.ChangedButton == MouseButton.Left:
          if (!zoomBox_MouseUp(currPointD, e.GetPosition(gridView), e))
          {
            ZoomMapWindowIn(currPointD, true);
          }

          break;
        case MappingCursorType.Magnifier when e.ChangedButton == MouseButton.Right:
          ZoomMapWindowIn(currPointD, false);
          break;
        case MappingCursorType.MagnifierMinus:
          ZoomMapWindowIn(currPointD, false);
          break;
        // Only the flag is cleared. The view already holds the last position set by the moves.
        case MappingCursorType.Pan:
          _panValues.MouseDownTrue = false;
          break;
        case MappingCursorType.InspectPass:
        {
          var triggerData = new OnInspectEventArgs
          {
            location_Pixel = e.GetPosition(gridView),
            location_Real = currPointD,
            InspectionType = "InspectPassMouseUp"
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          OnInspectEvent?.Invoke(this, triggerData);
          break;
        }
        case MappingCursorType.InspectHeading:
          inspectHeading_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectBox:
        case MappingCursorType.InspectBoxPlus:
        case MappingCursorType.InspectBoxMinus:
          inspectBox_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectCircle:
        case MappingCursorType.InspectCirclePlus:
        case MappingCursorType.InspectCircleMinus:
          inspectCircle_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectArea:
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
        case MappingCursorType.InspectAreaOutside:
          inspectArea_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectAreaFreehand:
        case MappingCursorType.InspectAreaFreehandPlus:
        case MappingCursorType.InspectAreaFreehandMinus:
          inspectAreaFreehand_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.Ruler:
          ruler_MouseUp(currPointD, e.GetPosition(gridView), e);
          break;
      }

      if (!TypeOfCursorOverride.HasValue)
      {
        OnMouseUpEvent?.Invoke(this, new OnMouseUpOrDownEventArgs
        {
          location_Pixel = e.GetPosition(gridView), location_Real = currPointD, MouseEventArgs = e
        });
      }
    }

    /// <summary>
    /// Restores the saved override when a move arrives with the middle button up, covering a middle
    /// release that this control never received.
    /// </summary>
    private void mapControl_MouseMove(object sender, MouseEventArgs e)
    {
      if (CoordinateConverter == null)
      {
        return;
      }

      if (e.MiddleButton == MouseButtonState.Released &&
          _typeOfCursorOverridePriorToMiddleMouseDown.HasValue)
      {
        TypeOfCursorOverride = _typeOfCursorOverridePriorToMiddleMouseDown;
        _typeOfCursorOverridePriorToMiddleMouseDown = null;
        setCursorIcon();
      }

      var converter = CoordinateConverter;
      var currPoint = e.GetPosition(gridView);
      var currPointD = converter.PixelToReal_Point(currPoint);
      switch (ActualCursorType)
      {
        case MappingCursorType.Magnifier:
          if (e.LeftButton == MouseButtonState.Pressed)
          {
            zoomBox_MouseMove(currPointD, e.GetPosition(gridView), e);
          }
          break;
        // Pans only while a button is held and a pan drag started in this control. A drag that
        // entered from outside has no pinned point and is ignored.
        case MappingCursorType.Pan:
        {
          if (MouseHelpers.PressedMouseButtons != MouseButtonType.None &&
              _panValues.MouseDownTrue)
          {
            // Converts the pixel offset since the press into real units. A view 1000 units wide on
            // a 1000 px control dragged 50 px right gives curX = 50. X then drops by 50, so the
            // map follows the cursor. Y is added because pixel Y runs down while real Y runs up.
            var curX = ViewCoordinatesReal.Width * (e.GetPosition(gridView).X - _panValues.PinnedPoint_Pixel.X) /
                       ActualWidth;
            var curY = ViewCoordinatesReal.Height * (e.GetPosition(gridView).Y - _panValues.PinnedPoint_Pixel.Y) /
                       ActualHeight;
            ViewCoordinatesReal = new Rect(
              _panValues.MapWindowCoords.X - curX,
              _panValues.MapWindowCoords.Y + curY,
              ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
          }

          break;
        }
        // Pass moves are forwarded with the raw MouseArgs, so the listener can check which buttons
        // are held.
        case MappingCursorType.InspectPass:
        {
          var triggerData = new OnInspectEventArgs
          {
            location_Pixel = e.GetPosition(gridView),
            location_Real = currPointD,
            InspectionType = "InspectPassMouseMove",
            MouseArgs = e
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          OnInspectEvent?.Invoke(this, triggerData);
          break;
        }
        case MappingCursorType.InspectHeading:
          inspectHeading_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectBox:
        case MappingCursorType.InspectBoxPlus:
        case MappingCursorType.InspectBoxMinus:
          inspectBox_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectCircle:
        case MappingCursorType.InspectCirclePlus:
        case MappingCursorType.InspectCircleMinus:
          inspectCircle_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectArea:
        case MappingCursorType.InspectAreaPlus:
        case MappingCursorType.InspectAreaMinus:
        case MappingCursorType.InspectAreaOutside:
          inspectArea_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
        case MappingCursorType.InspectAreaFreehand:
        case MappingCursorType.InspectAreaFreehandPlus:
        case MappingCursorType.InspectAreaFreehandMinus:
          inspectAreaFreehand_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
        // The brush keeps painting while the left or right button is held. The button reported
        // prefers Left over Right, so with both held the event reports Left.
        case MappingCursorType.PaintBrush:
          if (e.LeftButton == MouseButtonState.Pressed ||
              e.RightButton == MouseButtonState.Pressed)
          {
            if (OnPaintBrushEvent != null)
            {
              var changedButton = MouseButton.XButton2;
              if (e.LeftButton == MouseButtonState.Pressed)
              {
                changedButton = MouseButton.Left;
              }
              else if (e.RightButton == MouseButtonState.Pressed)
              {
                changedButton = MouseButton.Right;
              }
              else if (e.MiddleButton == MouseButtonState.Pressed)
              {
                changedButton = MouseButton.Middle;
              }
              else if (e.XButton1 == MouseButtonState.Pressed)
              {
                changedButton = MouseButton.XButton1;
              }
              else if (e.XButton2 == MouseButtonState.Pressed)
              {
                changedButton = MouseButton.XButton2;
              }

              OnPaintBrushEvent.Invoke(this, new OnPointPickedEventArgs
              {
                location_Real = currPointD, PressedButton = changedButton
              });
            }
          }

          break;
        case MappingCursorType.Ruler:
          ruler_MouseMove(currPointD, e.GetPosition(gridView), e);
          break;
      }

      // Like down and up, the host move event is suppressed while an override is active.
      if (!TypeOfCursorOverride.HasValue)
      {
        OnMouseMoveEvent?.Invoke(this, new OnMouseMoveEventArgs
        {
          location_Pixel = e.GetPosition(gridView), location_Real = currPointD, MouseEventArgs = e
        });
      }

      // Crosshairs follow the pointer in real units. The layer is created on the first move after
      // ShowCrosshairs is turned on.
      if (ShowCrosshairs)
      {
        SetCrosshairs(currPointD);
      }
    }

    /// <summary>
    /// Zooms by two about the pointer on each wheel notch. With Ctrl or Alt held there is no zoom,
    /// and only OnMouseWheelEvent fires, so hosts can give modified wheel turns their own meaning.
    /// </summary>
    private void mapControl_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      if (CoordinateConverter == null)
      {
        return;
      }

      //workaround for odd issue
      var oldOverride = TypeOfCursor;

      var converter = CoordinateConverter;
      var currPoint = e.GetPosition(gridView);
      var currPointD = converter.PixelToReal_Point(currPoint);

      if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) &&
          !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt))
      {
        // Any positive delta zooms in and any negative delta zooms out, whatever its size, so one
        // event is always a single factor-of-two step.
        if (e.Delta >= 1)
        {
          ZoomMapWindowIn(currPointD, true);
        }
        else if (e.Delta <= -1)
        {
          ZoomMapWindowIn(currPointD, false);
        }

        //workaround for odd bug
        TypeOfCursor = oldOverride;
      }

      // Unlike the other host mouse events, this one fires even while a cursor override is active.
      OnMouseWheelEvent?.Invoke(this, new OnMouseWheelEventArgs
      {
        location_Pixel = e.GetPosition(gridView), location_Real = currPointD, Delta = e.Delta
      });
    }


    /// <summary>
    /// Taking focus on enter is what lets the KeyDown and KeyUp handlers see keys without a click
    /// first.
    /// </summary>
    private void mapControl_MouseEnter(object sender, MouseEventArgs e)
    {
      Focus();
    }

    /// <summary>
    /// The crosshairs layer is removed rather than hidden. The next move after re-entry recreates
    /// it.
    /// </summary>
    private void mapControl_MouseLeave(object sender, MouseEventArgs e)
    {
      if (ShowCrosshairs && HideCrosshairsOnMouseLeave)
      {
        DeleteCrosshairsLayer();
      }

      OnMouseLeaveEvent?.Invoke(this, e);
    }

    /// <summary>
    /// Auto-scrolls while dragging near an edge. A point inside the outer 5% of the view shifts the
    /// view 2.5% of its size toward that edge. For a view from X = 0 to 1000, a point at X = 30
    /// (&lt; 50) moves the view to start at −25.
    /// </summary>
    private void scrollEdgeAwayFromCoordinate(Point point)
    {
      var startPoint = new Rect(ViewCoordinatesReal.Location, ViewCoordinatesReal.Size);
      if (point.X < startPoint.X + startPoint.Width / 20)
      {
        startPoint.X = startPoint.X - 0.025f * startPoint.Width;
      }
      else if (point.X > startPoint.X + 19 * startPoint.Width / 20)
      {
        startPoint.X = startPoint.X + 0.025f * startPoint.Width;
      }

      if (point.Y < startPoint.Y + startPoint.Height / 20)
      {
        startPoint.Y = startPoint.Y - 0.025f * startPoint.Height;
      }
      else if (point.Y > startPoint.Y + 19 * startPoint.Height / 20)
      {
        startPoint.Y = startPoint.Y + 0.025f * startPoint.Height;
      }

      // Each call moves the view by at most one step per axis, so scrolling continues only as long
      // as move events arrive.
      ViewCoordinatesReal = startPoint;
    }

    private void zoomBox_MouseDown(Point currPointD, Point currPoint)
    {
      _zoomBoxPinPoint = currPointD;
    }

    /// <summary>
    /// The box is drawn only after moving more than 10 real units on both axes. A pure horizontal
    /// or vertical drag shows nothing. Edge scrolling applies even before the threshold is reached.
    /// </summary>
    private void zoomBox_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        if (Math.Abs(currPointD.X - _zoomBoxPinPoint.X) > 10 &&
            Math.Abs(currPointD.Y - _zoomBoxPinPoint.Y) > 10)
        {
          var boxMinX = Math.Min(currPointD.X, _zoomBoxPinPoint.X);
          var boxMinY = Math.Min(currPointD.Y, _zoomBoxPinPoint.Y);
          var boxMaxX = boxMinX + Math.Abs(currPointD.X - _zoomBoxPinPoint.X);
          var boxMaxY = boxMinY + Math.Abs(_zoomBoxPinPoint.Y - currPointD.Y);
          var boundary = new List<Point>
          {
            new Point(boxMinX, boxMinY),
            new Point(boxMaxX, boxMinY),
            new Point(boxMaxX, boxMaxY),
            new Point(boxMinX, boxMaxY)
          };
          // The zoom box reuses the shared inspection-area overlay, so it replaces any preview
          // another tool was showing.
          SetInspectionArea(boundary);
          OnSelectedAreaChangedEvent?.Invoke(this, (boxMaxX - boxMinX) * (boxMaxY - boxMinY));
        }

        scrollEdgeAwayFromCoordinate(currPointD);
      }
    }

    /// <summary>
    /// Returns true if the release zoomed to a box. The caller then skips its click-to-zoom
    /// fallback. The overlay is removed on any left release.
    /// </summary>
    private bool zoomBox_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
    {
      var returnVar = false;
      if (e.ChangedButton == MouseButton.Left)
      {
        if (Math.Abs(currPointD.X - _zoomBoxPinPoint.X) > 10 &&
            Math.Abs(currPointD.Y - _zoomBoxPinPoint.Y) > 10)
        {
          var boxMinX = Math.Min(currPointD.X, _zoomBoxPinPoint.X);
          var boxMinY = Math.Min(currPointD.Y, _zoomBoxPinPoint.Y);
          var zoomBoxRect = new Rect(
            new Point(boxMinX, boxMinY),
            new Size(Math.Abs(currPointD.X - _zoomBoxPinPoint.X),
              Math.Abs(_zoomBoxPinPoint.Y - currPointD.Y)));

          // The box is grown, never shrunk, to the window's height/width ratio about its centre.
          // In a 1000 × 500 window (ratio 0.5), a 100 × 100 box has 1.0 > 0.5, so its width
          // becomes 100 / 0.5 = 200 and X moves by 50 − 100 = −50.
          var aspectRatio = ActualHeight / ActualWidth;

          if (zoomBoxRect.Height / zoomBoxRect.Width > aspectRatio)
          {
            var tmpWidth = zoomBoxRect.Width;
            zoomBoxRect.Width = zoomBoxRect.Height / aspectRatio;
            zoomBoxRect.X = zoomBoxRect.X + tmpWidth / 2 - zoomBoxRect.Width / 2;
          }
          else
          {
            var tmpHeight = zoomBoxRect.Height;
            zoomBoxRect.Height = zoomBoxRect.Width * aspectRatio;
            zoomBoxRect.Y = zoomBoxRect.Y + tmpHeight / 2 -
                            zoomBoxRect.Height / 2;
          }

          ViewCoordinatesReal = zoomBoxRect;
          // Re-syncs the stored pixel size with ActualWidth and ActualHeight after the zoom.
          updateMapWindowCoords();

          returnVar = true;
        }

        DeleteInspectionAreaLayer();
      }

      return returnVar;
    }

    /// <summary>
    /// A left press pins the first corner, snapped to the raster grid when snapping is active,
    /// unless a corner is already pinned. Any other button clears the selection and the overlay.
    /// </summary>
    private void inspectBox_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        if (_inspectBoxPinPoint.X < 0 && _inspectBoxPinPoint.Y < 0)
        {
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            _inspectBoxPinPoint = snapPointToRaster(currPointD, RasterToSnapTo);
          }
          else
          {
            _inspectBoxPinPoint = currPointD;
          }
        }
      }
      else
      {
        ClearSelection();
      }
    }

    /// <summary>
    /// Clears the overlay, the box pin and the selection layer, then raises SelectionClearedEvent.
    /// DeleteSelectionLayer also raises SelectionChangedEvent.
    /// </summary>
    public void ClearSelection()
    {
      DeleteInspectionAreaLayer();
      _inspectBoxPinPoint = new Point(-1, -1);
      DeleteSelectionLayer();
      SelectionClearedEvent?.Invoke(this, new EventArgs());
    }

    /// <summary>
    /// Works only while the left button is held and a corner is pinned. The preview appears once
    /// the drag exceeds 2 real units on both axes.
    /// </summary>
    private void inspectBox_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed && _inspectBoxPinPoint.X >= 0 &&
          _inspectBoxPinPoint.Y >= 0)
      {
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
        }

        if (Math.Abs(currPointD.X - _inspectBoxPinPoint.X) > 2 &&
            Math.Abs(currPointD.Y - _inspectBoxPinPoint.Y) > 2)
        {
          var boxMinX = Math.Min(currPointD.X, _inspectBoxPinPoint.X);
          var boxMinY = Math.Min(currPointD.Y, _inspectBoxPinPoint.Y);
          var boxMaxX = boxMinX + Math.Abs(currPointD.X - _inspectBoxPinPoint.X);
          var boxMaxY = boxMinY + Math.Abs(_inspectBoxPinPoint.Y - currPointD.Y);
          var boundary = new List<Point>
          {
            new Point(boxMinX, boxMinY),
            new Point(boxMaxX, boxMinY),
            new Point(boxMaxX, boxMaxY),
            new Point(boxMinX, boxMaxY)
          };
          SetInspectionArea(boundary);
        }

        scrollEdgeAwayFromCoordinate(currPointD);
      }
    }

    /// <summary>
    /// On left release the box is reported twice. OnInspectEvent gets Rectangle_Real, placed at the
    /// minimum X and maximum Y, the upper-left corner when real Y points up.
    /// RectangleAreaSelectedEvent gets new Rect(pin, release), which Rect normalises itself.
    /// </summary>
    private void inspectBox_MouseUp(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        if (Math.Abs(currPointD.X - _inspectBoxPinPoint.X) > 2 &&
            Math.Abs(currPointD.Y - _inspectBoxPinPoint.Y) > 2)
        {
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          }

          // Snapping can move the release onto the pin's X or Y. The inspect event is then
          // skipped, but RectangleAreaSelectedEvent below still fires.
          if (currPointD.X != _inspectBoxPinPoint.X && currPointD.Y != _inspectBoxPinPoint.Y)
          {
            var triggerData = new OnInspectEventArgs
            {
              location_Pixel = e.GetPosition(gridView),
              location_Real = currPointD,
              InspectionType = "InspectBox",
              Rectangle_Real = new Rect(
                new Point(Math.Min(currPointD.X, _inspectBoxPinPoint.X), Math.Max(currPointD.Y, _inspectBoxPinPoint.Y)),
                new Size(Math.Abs(currPointD.X - _inspectBoxPinPoint.X), Math.Abs(_inspectBoxPinPoint.Y - currPointD.Y)))
            };
            if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
                Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
            {
              triggerData.ClearPreviousSelections = false;
            }

            OnInspectEvent?.Invoke(this, triggerData);
          }

          RectangleAreaSelectedEvent?.Invoke(this,
            new OnRectangleAreaSelectedEventArgs
            {
              Rectangle = new Rect(_inspectBoxPinPoint, currPointD),
              ModifierKeysKeyDown = Keyboard.Modifiers
            });
        }

        // The pin is reset on every left release, so the next press starts a new box.
        DeleteInspectionAreaLayer();
        _inspectBoxPinPoint = new Point(-1, -1);
        refreshView();
      }
    }

    /// <summary>
    /// A left press records the circle centre, snapped when snapping is active, and starts an empty
    /// outline. Other buttons clear everything and raise SelectionClearedEvent.
    /// </summary>
    private void inspectCircle_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        if (_areaCircleCenter.X < 0 && _areaCircleCenter.Y < 0)
        {
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            _areaCircleCenter = snapPointToRaster(currPointD, RasterToSnapTo);
          }
          else
          {
            _areaCircleCenter = currPointD;
          }

          _areaCircleBoundary = new List<Point>();
        }
      }
      else
      {
        DeleteInspectionAreaLayer();
        DeleteSelectionLayer();
        _areaCircleCenter = new Point(-1, -1);
        _areaCircleBoundary = null;
        SelectionClearedEvent?.Invoke(this, new EventArgs());
        SelectionClearedEvent?.Invoke(this, new EventArgs());
      }

      //Freehand Area should also open if this tool is active
      if (e.ChangedButton == MouseButton.Left)
      {
        // A left press also seeds a one-point freehand outline, snapped like the circle centre.
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
        }

        _areaFreehandBoundary = new List<Point> { currPointD };
      }
    }

    /// <summary>
    /// Rebuilds the circle outline on each move once the pointer is farther from the centre than 2
    /// units, or than one raster cell when snapping.
    /// </summary>
    private void inspectCircle_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (_areaCircleBoundary != null &&
          e.LeftButton == MouseButtonState.Pressed && _areaCircleCenter.X >= 0 &&
          _areaCircleCenter.Y >= 0)
      {
        var pointDelta = 2.0;
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          pointDelta = getLayerRaster(RasterToSnapTo).PixelSize;
        }

        if (Math.Pow(currPointD.X - _areaCircleCenter.X, 2) +
            Math.Pow(currPointD.Y - _areaCircleCenter.Y, 2) >
            pointDelta * pointDelta)
        {
          // Radius and vertices come from GeoCalcs: one vertex every 10 degrees from 0 to 350, 36
          // in all. With snapping, repeated vertices are skipped, and gaps are filled by staircase
          // paths along the raster grid.
          var radius = GeoCalcs.Distance(currPointD, _areaCircleCenter);
          var boundary = new List<Point>();
          for (var circleCoord = 0; circleCoord < 360; circleCoord += 10)
          {
            var newPoint = GeoCalcs.MovePoint(_areaCircleCenter, circleCoord, radius);
            if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
            {
              newPoint = snapPointToRaster(newPoint, RasterToSnapTo);
            }

            if (circleCoord == 0)
            {
              boundary.Add(newPoint);
            }
            else if (!boundary.Contains(newPoint))
            {
              if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
              {
                var points = snapPathBetweenPoints(boundary[boundary.Count - 1],
                  newPoint,
                  RasterToSnapTo);
                boundary.AddRange(points);
              }
              else
              {
                boundary.Add(newPoint);
              }
            }

            // With snapping, after the 350° vertex a staircase path back to the first vertex is
            // appended. It ends with a copy of that vertex.
            if (circleCoord == 350 && RasterToSnapTo.Length > 0 &&
                RasterLayerExists(RasterToSnapTo))
            {
              var points = snapPathBetweenPoints(boundary[boundary.Count - 1], boundary[0],
                RasterToSnapTo);
              boundary.AddRange(points);
            }
          }

          // The last point is dropped. With snapping it is the copy of the first vertex. Without
          // snapping it is the 350° vertex, so the outline has 35 vertices.
          boundary.RemoveAt(boundary.Count - 1);
          _areaCircleBoundary = boundary;
          SetInspectionArea(_areaCircleBoundary);
          scrollEdgeAwayFromCoordinate(currPointD);
          refreshView();
        }
      }
    }

    /// <summary>
    /// The outline is reported only if the release lies more than 0.5 units from the centre on both
    /// axes. It is the last outline built during the moves. If no move passed the threshold, it is
    /// the empty list created on press.
    /// </summary>
    private void inspectCircle_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        if (Math.Abs(currPointD.X - _areaCircleCenter.X) > 0.5 &&
            Math.Abs(currPointD.Y - _areaCircleCenter.Y) > 0.5)
        {
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          }

          PolygonAreaSelectedEvent?.Invoke(this,
            new OnPolygonAreaSelectedEventArgs
            {
              Boundary = _areaCircleBoundary,
              ModifierKeysKeyDown = Keyboard.Modifiers
            });
        }
        else
        {
          Console.WriteLine("Circle too small");
        }

        DeleteInspectionAreaLayer();
        _areaCircleCenter = new Point(-1, -1);
        refreshView();
      }
    }

    /// <summary>
    /// Pins the start of a heading line once per gesture, and creates the temporary drawing layer
    /// that holds the line.
    /// </summary>
    private void inspectHeading_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (_inspectHeadingPinPoint.X < 0 && _inspectHeadingPinPoint.Y < 0)
      {
        _inspectHeadingPinPoint = currPointD;
        AddDrawingLayer("zInspectHeading");
      }
    }

    /// <summary>
    /// Draws a blue dashed preview line once the pointer is more than 2 units from the pin. The
    /// distance is checked squared against 2 × 2.
    /// </summary>
    private void inspectHeading_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        if (Math.Pow(currPointD.X - _inspectHeadingPinPoint.X, 2) +
            Math.Pow(currPointD.Y - _inspectHeadingPinPoint.Y, 2) >
            2 * 2)
        {
          var shapePath =
            new ShapeLine(_inspectHeadingPinPoint, currPointD, Colors.Blue, 1, DashStyles.Dash,
              PenLineCap.Triangle, "InspectHeading");
          SetLine("zInspectHeading", shapePath);
          refreshView();
        }

        scrollEdgeAwayFromCoordinate(currPointD);
      }
    }

    /// <summary>
    /// On a left release more than 2 units away, the line is redrawn in red, and the bearing from
    /// pin to release is sent as an InspectHeading event. The temporary layer is deleted straight
    /// afterwards, and the pin reset.
    /// </summary>
    private void inspectHeading_MouseUp(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left &&
          Math.Pow(currPointD.X - _inspectHeadingPinPoint.X, 2) +
          Math.Pow(currPointD.Y - _inspectHeadingPinPoint.Y, 2) >
          2 * 2)
      {
        // Both coordinates must differ. A release directly north, south, east or west of the pin
        // sends no heading.
        if (currPointD.X != _inspectHeadingPinPoint.X && currPointD.Y != _inspectHeadingPinPoint.Y)
        {
          var shapePath =
            new ShapeLine(_inspectHeadingPinPoint, currPointD, Colors.Red, 1, DashStyles.Dash,
              PenLineCap.Triangle, "InspectHeading");
          SetLine("zInspectHeading", shapePath);
          refreshView();
          var triggerData = new OnInspectEventArgs
          {
            Heading = points2Bearing(_inspectHeadingPinPoint.X,
              _inspectHeadingPinPoint.Y, currPointD.X, currPointD.Y),
            InspectionType = "InspectHeading"
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          OnInspectEvent?.Invoke(this, triggerData);
        }

        DeleteDrawingLayer("zInspectHeading");
        _inspectHeadingPinPoint = new Point(-1, -1);
        refreshView();
      }
    }

    /// <summary>
    /// Returns a compass bearing in degrees: 0 along +Y, clockwise. From (0,0) to (1,1) the slope
    /// is 1 and atan gives 45, so 90 − 45 = 45. To (−1,1) atan gives −45, so 270 + 45 = 315. To
    /// (1,−1) it gives 135. Straight up is 0, straight down 180, and identical points 0.
    /// </summary>
    private double points2Bearing(double startX, double startY, double endX, double endY)
    {
      double heading;
      if (endX > startX)
      {
        var slope = (endY - startY) / (endX - startX);
        heading = 90 - UnitConversions.Rad2Deg(Math.Atan(slope));
      }
      else if (endX < startX)
      {
        var slope = (endY - startY) / (endX - startX);
        heading = 270 - UnitConversions.Rad2Deg(Math.Atan(slope));
      }
      else if (endY > startY)
      {
        heading = 0;
      }
      else if (endY < startY)
      {
        heading = 180;
      }
      else
      {
        heading = 0;
      }

      return heading;
    }

    /// <summary>
    /// Point-to-point polygon. The first left click starts the outline, and each later click adds a
    /// vertex if it lies farther than one cell (2 units unsnapped) from the last one. With
    /// snapping, the preview also closes back to the start along the grid. Any other button clears
    /// everything.
    /// </summary>
    private void inspectArea_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        // Swallows the first left press after a polygon was completed by double-click, then clears
        // the flag.
        if (_areaSelectionJustMadeSoDontStartAnotherOnDoubleClick)
        {
          _areaSelectionJustMadeSoDontStartAnotherOnDoubleClick = false;
          return;
        }

        var pixelSize = 2.0;
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          pixelSize = getLayerRaster(RasterToSnapTo).PixelSize;
        }

        if (_areaBoundary == null || _areaBoundary.Count == 0)
        {
          _areaBoundary = new List<Point> { currPointD };
        }
        else if (Math.Pow(currPointD.X - _areaBoundary[_areaBoundary.Count - 1].X, 2) +
                 Math.Pow(currPointD.Y - _areaBoundary[_areaBoundary.Count - 1].Y, 2) >
                 pixelSize * pixelSize)
        {
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            var newPoints = snapPathBetweenPoints(_areaBoundary[_areaBoundary.Count - 1],
              currPointD, RasterToSnapTo);
            _areaBoundary.AddRange(newPoints);
            // Only the preview gets the closing staircase back to the first vertex. The stored
            // outline stays open until the double-click closes it.
            var tempPoints = new List<Point>(_areaBoundary);
            newPoints = snapPathBetweenPoints(currPointD, tempPoints[0],
              RasterToSnapTo);
            tempPoints.AddRange(newPoints);
            SetInspectionArea(tempPoints);
          }
          else
          {
            _areaBoundary.Add(currPointD);
            SetInspectionArea(_areaBoundary);
          }
        }
      }
      else
      {
        // A non-left press cancels the polygon being drawn and clears the current selection.
        DeleteInspectionAreaLayer();
        DeleteSelectionLayer();
        _areaBoundary = null;
        SelectionClearedEvent?.Invoke(this, new EventArgs());
      }
    }

    /// <summary>
    /// Rubber-band preview: the stored vertices plus the pointer. With snapping, it adds staircase
    /// paths to the pointer and back to the first vertex. The stored list is copied, so moves never
    /// change it.
    /// </summary>
    private void inspectArea_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (_areaBoundary != null && _areaBoundary.Any())
      {
        var tempPoints = new List<Point>(_areaBoundary);
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          var newPoints =
            snapPathBetweenPoints(tempPoints[tempPoints.Count - 1],
              currPointD, RasterToSnapTo);
          tempPoints.AddRange(newPoints);
          newPoints =
            snapPathBetweenPoints(currPointD, tempPoints[0],
              RasterToSnapTo);
          tempPoints.AddRange(newPoints);
        }
        else
        {
          tempPoints.Add(currPointD);
        }

        SetInspectionArea(tempPoints);
        scrollEdgeAwayFromCoordinate(currPointD);
      }
    }

    private void inspectArea_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        //DO NOT CLEAR THE AREABOUNDARY VARIABLE HERE - IT MUST SURVIVE TO THE DOUBLE CLICK
      }
    }

    /// <summary>
    /// Completes the area polygon on a left double-click with more than two vertices. The outline
    /// and overlay are cleared afterwards in every case, so a double-click with too few vertices
    /// abandons the polygon.
    /// </summary>
    private void inspectArea_DoubleClick(Point currPointD, Point currPoint,
      MouseButtonEventArgs e, bool inside)
    {
      if (_areaBoundary == null)
      {
        return;
      }

      if (_areaBoundary.Count > 2 && e.LeftButton == MouseButtonState.Pressed)
      {
        // OnInspectEvent is called directly after this null check, not with ?.Invoke. The polygon
        // is a dashed black ShapePolyLine, and inside selects inside or outside inspection.
        if (OnInspectEvent != null)
        {
          var triggerData = new OnInspectEventArgs
          {
            location_Pixel = e.GetPosition(gridView),
            location_Real = currPointD,
            InspectionType = "InspectArea",
            Polygon = new ShapePolyLine(_areaBoundary.ToArray(), Colors.Black, 1, DashStyles.Dash,
              PenLineCap.Flat),
            InspectInside = inside
          };
          if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
              Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
          {
            triggerData.ClearPreviousSelections = false;
          }

          OnInspectEvent(this, triggerData);
        }

        // Makes the next left press a no-op, so the press that follows the double-click does not
        // start a new polygon.
        _areaSelectionJustMadeSoDontStartAnotherOnDoubleClick = true;
        // With snapping, the stored outline is closed along the grid before it is reported. The
        // inspect event above got the outline before this closing path was added.
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          var newPoints = snapPathBetweenPoints(_areaBoundary[_areaBoundary.Count - 1],
            _areaBoundary[0], RasterToSnapTo);
          _areaBoundary.AddRange(newPoints);
        }

        PolygonAreaSelectedEvent?.Invoke(this, new OnPolygonAreaSelectedEventArgs
        {
          Boundary = _areaBoundary, ModifierKeysKeyDown = Keyboard.Modifiers
        });
        refreshView();
      }

      DeleteInspectionAreaLayer();
      _areaBoundary = null;
    }

    /// <summary>
    /// A left press starts a new one-point freehand outline, replacing any old one. Other buttons
    /// clear the overlay, the selection and the outline.
    /// </summary>
    private void inspectAreaFreehand_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
        }

        _areaFreehandBoundary = new List<Point> { currPointD };
      }
      else
      {
        DeleteInspectionAreaLayer();
        DeleteSelectionLayer();
        _areaFreehandBoundary = null;
        SelectionClearedEvent?.Invoke(this, new EventArgs());
      }
    }

    /// <summary>
    /// Adds a point only when the pointer is farther than 2 units (or one cell when snapping) from
    /// the last stored point, which thins the raw mouse samples.
    /// </summary>
    private void inspectAreaFreehand_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (_areaFreehandBoundary != null && _areaFreehandBoundary.Any() &&
          e.LeftButton == MouseButtonState.Pressed)
      {
        var pointDelta = 2.0;
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
          pointDelta = getLayerRaster(RasterToSnapTo).PixelSize;
        }

        if (Math.Pow(
              currPointD.X - _areaFreehandBoundary[_areaFreehandBoundary.Count - 1].X,
              2) +
            Math.Pow(
              currPointD.Y - _areaFreehandBoundary[_areaFreehandBoundary.Count - 1].Y,
              2) >
            pointDelta * pointDelta)
        {
          var tempPoints = new List<Point>(_areaFreehandBoundary);
          if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
          {
            var newPoints =
              snapPathBetweenPoints(tempPoints[tempPoints.Count - 1],
                currPointD,
                RasterToSnapTo);
            tempPoints.AddRange(newPoints);
            // With snapping, the staircase to the pointer is stored, but the closing path back to
            // the start goes only into the preview copy.
            _areaFreehandBoundary.AddRange(newPoints);
            newPoints =
              snapPathBetweenPoints(currPointD, tempPoints[0],
                RasterToSnapTo);
            tempPoints.AddRange(newPoints);
            SetInspectionArea(tempPoints);
          }
          else
          {
            _areaFreehandBoundary.Add(currPointD);
            SetInspectionArea(_areaFreehandBoundary);
          }

          scrollEdgeAwayFromCoordinate(currPointD);
          refreshView();
        }
      }
    }

    /// <summary>
    /// On left release, a snapped outline is closed along the grid and reported as is. An unsnapped
    /// outline is simplified first and reported only if at least three points remain. The overlay
    /// and outline are cleared on any release.
    /// </summary>
    private void inspectAreaFreehand_MouseUp(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left && _areaFreehandBoundary != null)
      {
        if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
        {
          var tempPoints =
            snapPathBetweenPoints(_areaFreehandBoundary[_areaFreehandBoundary.Count - 1],
              _areaFreehandBoundary[0], RasterToSnapTo);
          _areaFreehandBoundary.AddRange(tempPoints);
          PolygonAreaSelectedEvent?.Invoke(this, new OnPolygonAreaSelectedEventArgs
          {
            Boundary = _areaFreehandBoundary, ModifierKeysKeyDown = Keyboard.Modifiers
          });
        }
        else
        {
          // Colinear points are removed first, then Douglas–Peucker with a tolerance of 1.0 real
          // units drops points that deviate less than that from the simplified line.
          var points = LineSimplifier.RemoveColinearPointsFromRing(_areaFreehandBoundary);
          points = LineSimplifier.DouglasPeuckerReduction(points, 1.0);
          if (points.Count >= 3)
          {
            PolygonAreaSelectedEvent?.Invoke(this, new OnPolygonAreaSelectedEventArgs
            {
              Boundary = points, ModifierKeysKeyDown = Keyboard.Modifiers
            });
          }
        }
      }

      DeleteInspectionAreaLayer();
      _areaFreehandBoundary = null;
    }

    /// <summary>
    /// The wand only reports the seed point and modifier keys. A non-left press clears the
    /// selection instead.
    /// </summary>
    private void inspectAreaMagicWand_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        MagicWandInitialPointSelectedEvent?.Invoke(this, new OnPointPickedEventArgs
        {
          location_Real = currPointD, ModifierKeysKeyDown = Keyboard.Modifiers
        });
      }
      else
      {
        DeleteSelectionLayer();
        SelectionClearedEvent?.Invoke(this, new EventArgs());
      }
    }

    /// <summary>
    /// Same click-to-add pattern as the area tool. A vertex is added only if it lies more than 2
    /// units from the last one (squared distance &gt; 4), and the measurement layer gets a copy of
    /// the list.
    /// </summary>
    private void ruler_MouseDown(Point currPointD, Point currPoint,
      MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        if (_rulerAreaJustMadeSoDontStartAnotherOnDoubleClick)
        {
          _rulerAreaJustMadeSoDontStartAnotherOnDoubleClick = false;
          return;
        }

        if (_rulerAreaBoundary == null || _rulerAreaBoundary.Count == 0)
        {
          _rulerAreaBoundary = new List<Point> { currPointD };
        }
        else if (Math.Pow(currPointD.X - _rulerAreaBoundary[_rulerAreaBoundary.Count - 1].X, 2) +
                 Math.Pow(currPointD.Y - _rulerAreaBoundary[_rulerAreaBoundary.Count - 1].Y, 2) >
                 4)
        {
          _rulerAreaBoundary.Add(currPointD);
          SetMeasurementLayer(new List<Point>(_rulerAreaBoundary));
        }
      }
      else
      {
        // A non-left press discards the measurement and its layer.
        DeleteMeasurementLayer();
        _rulerAreaBoundary = null;
      }
    }

    /// <summary>
    /// Preview: the stored vertices plus the pointer, sent as a fresh list so the stored vertices
    /// stay unchanged.
    /// </summary>
    private void ruler_MouseMove(Point currPointD, Point currPoint,
      MouseEventArgs e)
    {
      if (_rulerAreaBoundary != null && _rulerAreaBoundary.Any())
      {
        var tempPoints = new List<Point>(_rulerAreaBoundary) { currPointD };
        SetMeasurementLayer(new List<Point>(tempPoints));
        scrollEdgeAwayFromCoordinate(currPointD);
      }
    }

    private void ruler_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        //DO NOT CLEAR THE AREABOUNDARY VARIABLE HERE - IT MUST SURVIVE TO THE DOUBLE CLICK
      }
    }

    /// <summary>
    /// Public reset, also called when the cursor leaves the Ruler tool. It clears the measurement
    /// layer and raises MeasurementChangedEvent with a null layer.
    /// </summary>
    public void ResetRulerMeasurement()
    {
      DeleteMeasurementLayer();
      _rulerAreaBoundary = null;
    }

    /// <summary>
    /// Run by the throttle. If imagery is switched off, not permitted, or the zone is not valid,
    /// the tiles are removed and the extent forgotten. Otherwise tiles are fetched for the combined
    /// layer extent and swapped in on the UI thread.
    /// </summary>
    public async Task DrawSatelliteImageryAsync(
      CancellationToken token = default(CancellationToken))
    {
      try
      {
        //If they're not even looking at this...we might as well just return
        if (!ShowSatelliteImagery ||
            ctrlGradeDesign.Instance.Permissions.SatelliteImageryEnabled !=
            Permission.Granted ||
            !ctrlGradeDesign.Instance.GlobalSettings.SatelliteImageryEnabled || !UTMManager.IsUtmZone(this.UTMZone))
        {
          // Clearing goes through the UI dispatcher because this method may run off the UI thread.
          DispatcherHelper.RunOnUI(() => { SatelliteLayers.Clear(); });
          SatImageExtent = Rect.Empty;
          return;
        }

        Rect extent = boundingCoordsOfAllLayers();
        // Skips the fetch when the tiles already cover this exact extent, or when the extent has a
        // non-positive X or Y.
        if (SatImageExtent == extent ||
            extent.X <= 0 || extent.Y <= 0)
        {
          return;
        }

        //The images here are frozen and then shared across threads to improve performance.
        var images = await SatelliteImage.Get(extent, UTMZone, UTMNS,
          "SatelliteImage", true, 17, token);
        foreach (var image in images)
        {
          token.ThrowIfCancellationRequested();
          //NOTE:  This only freezes the image if it is not already frozen.
          if (!image.Bitmap.IsFrozen)
          {
            image.Bitmap.Freeze();
          }
        }

        // Old tiles are replaced on the UI thread. SatImageExtent is set only after every tile has
        // been added, so a cancellation part-way leaves it Empty, and the next kick fetches again.
        DispatcherHelper.RunOnUI(() =>
        {
          SatelliteLayers.Clear();
          SatImageExtent = Rect.Empty;
          foreach (var image in images)
          {
            var layerSatImage = new LayerBitmap(image.Name)
            {
              Tag = image
            };
            layerSatImage
              .SetImageData(image.Extent, image.Bitmap);
            // Each tile is positioned for the current view and heading before it is added, so it
            // appears in the right place without waiting for the next redraw.
            layerSatImage.Update(ViewCoordinatesReal, UpHeading);
            token.ThrowIfCancellationRequested();
            SatelliteLayers.AddAll(layerSatImage);
          }

          SatImageExtent = extent;
        });
      }
      catch (UpdateAdvisedException e)
      {
        // After one cancelled prompt, later failures only show a notification.
        if (_satelliteUpdateWarned)
        {
          Notifier.Info(_(
            "Failed to load satellite images. Try updating to resolve the issue."));
          return;
        }

        // Three choices: Update runs the online update command on the UI thread if it can execute,
        // Turn off disables satellite imagery globally, and Cancel marks the warning as shown.
        var result =  MessageBoxHelper.ShowChoices(
          $"{e.Message}\n{_("Please update to see if it is fixed in the latest version. Alternatively, turn off satellite imagery.")}",
          _("Update"), _("Turn off"), _("Cancel"));
        switch (result)
        {
          case MessageBoxResult.Yes:
            DispatcherHelper.RunOnUI(() =>
            {
              if (OnlineUpdate.CanExecute(null, null))
              {
                OnlineUpdate.Execute(this, null);
              }
            });
            break;
          case MessageBoxResult.No:
            ctrlGradeDesign.Instance.GlobalSettings.SatelliteImageryEnabled =
              false;//this will prevent future updates and retries after some upate that fixes the issue
            break;
          default:
            _satelliteUpdateWarned = true;//to prevenet users from asking them to update as soon as they cancel. Just bug them again if it fails...if they say no the second time we'll disable it.
            break;
        }
      }
      catch (ArgumentException e) when (e.Message.Contains("lon") &&
                                        e.Message.Contains("lat"))
      {
        // Only argument errors whose message mentions both lon and lat are turned into a
        // notification. Other exceptions leave this method.
        Notifier.Info(_(
          "Failed to load satellite images. Please check validity of location of project or turn off the satellite option."));
      }
    }

    /// <summary>
    /// Setting Default clears the override, so ActualCursorType falls back to TypeOfCursor. Leaving
    /// the Ruler tool discards any measurement in progress.
    /// </summary>
    public MappingCursorType? TypeOfCursorOverride
    {
      get => _typeOfCursorOverride;
      set
      {
        var oldOverride = TypeOfCursorOverride;
        _typeOfCursorOverride = value == MappingCursorType.Default ? null : value;
        setCursorIcon();
        if (oldOverride == MappingCursorType.Ruler && TypeOfCursorOverride != MappingCursorType.Ruler)
          ResetRulerMeasurement();
      }
    }

    /// <summary>
    /// The base tool. Changing it refreshes the icon, and moving off Ruler discards the
    /// measurement, as with the override.
    /// </summary>
    public MappingCursorType TypeOfCursor
    {
      get => _typeOfCursor;
      set
      {
        var oldCursor = TypeOfCursor;
        _typeOfCursor = value;
        setCursorIcon();
        if (oldCursor == MappingCursorType.Ruler && TypeOfCursor != MappingCursorType.Ruler)
          ResetRulerMeasurement();
      }
    }

    /// <summary>
    /// The tool every input handler dispatches on: the override when set, otherwise the base
    /// cursor.
    /// </summary>
    public MappingCursorType ActualCursorType => TypeOfCursorOverride ?? TypeOfCursor;

    /// <summary>
    /// Maps the effective tool to a cursor, using either a stock WPF cursor or one loaded from
    /// ImageLib resources. Tools not listed keep the current cursor.
    /// </summary>
    private void setCursorIcon()
    {
      switch (ActualCursorType)
      {
        case MappingCursorType.Default:
          Cursor = Cursors.Arrow;
          break;
        case MappingCursorType.Magnifier:
        case MappingCursorType.MagnifierMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorMagnify);
          break;
        case MappingCursorType.Pan:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorHandOpen);
          break;
        case MappingCursorType.DragObject:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.DragObject);
          break;
        case MappingCursorType.InspectBox:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragBox);
          break;
        case MappingCursorType.InspectBoxPlus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragBoxPlus);
          break;
        case MappingCursorType.InspectBoxMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragBoxMinus);
          break;
        case MappingCursorType.InspectCircle:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragCircle);
          break;
        case MappingCursorType.InspectCirclePlus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragCirclePlus);
          break;
        case MappingCursorType.InspectCircleMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragCircleMinus);
          break;
        case MappingCursorType.InspectArea:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragPt2Pt);
          break;
        case MappingCursorType.InspectAreaPlus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragPt2PtPlus);
          break;
        case MappingCursorType.InspectAreaMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragPt2PtMinus);
          break;
        case MappingCursorType.InspectAreaOutside:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragPt2Pt);
          break;
        case MappingCursorType.InspectAreaFreehand:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragFreehand);
          break;
        case MappingCursorType.InspectAreaFreehandPlus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragFreehandPlus);
          break;
        case MappingCursorType.InspectAreaFreehandMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorDragFreehandMinus);
          break;
        case MappingCursorType.InspectAreaMagicWand:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorWand);
          break;
        case MappingCursorType.InspectAreaMagicWandPlus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorWandPlus);
          break;
        case MappingCursorType.InspectAreaMagicWandMinus:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorWandMinus);
          break;
        case MappingCursorType.ScrollAll:
          Cursor = Cursors.ScrollAll;
          break;
        case MappingCursorType.SizeAll:
          Cursor = Cursors.SizeAll;
          break;
        case MappingCursorType.EyeDropper:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorEyeDropper);
          break;
        case MappingCursorType.PaintBrush:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorPaintBrush);
          break;
        case MappingCursorType.PaintBucket:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorPaintBucket);
          break;
        case MappingCursorType.Ruler:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorRuler);
          break;
        case MappingCursorType.SlopeCross:
        case MappingCursorType.HandCross:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorSlopeCross);
          break;
        case MappingCursorType.SlopeCrossPlus:
        case MappingCursorType.HandPlusCross:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorSlopeCrossPlus);
          break;
        case MappingCursorType.SlopeCrossMinus:
        case MappingCursorType.HandMinusCross:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorSlopeCrossMinus);
          break;
        case MappingCursorType.NoCross:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorNoCross);
          break;
        case MappingCursorType.InspectPoint:
        case MappingCursorType.InspectPass:
        case MappingCursorType.InspectHeading:
        case MappingCursorType.DrawBoundary:
        case MappingCursorType.PickPoint:
        case MappingCursorType.Pencil:
        case MappingCursorType.DrainCross:
        case MappingCursorType.Cross:
          Cursor = Cursors.Cross;
          break;
        case MappingCursorType.CrossA:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorCrossA);
          break;
        case MappingCursorType.CrossR:
          Cursor = ImageLib.Cursors.GetCursor(ImageLib.Properties.Resources.CursorCrossR);
          break;
        default:
          return;
      }
    }

    /// <summary>
    /// The setter also pushes the brush into the border element's BorderBrush, so the change shows
    /// at once.
    /// </summary>
    public SolidColorBrush MapBorderBrush
    {
      get => _mapBorderBrush;
      set
      {
        _mapBorderBrush = value;
        mapBorderBrush.BorderBrush = _mapBorderBrush;
      }
    }

    /// <summary>
    /// Renders gridView through a VisualBrush into a 96-dpi Pbgra32 bitmap of its own pixel size.
    /// Returns null if either dimension is zero. trimWhitespace crops white margins via TrimEdges.
    /// </summary>
    private BitmapSource getSnapShot(bool trimWhitespace)
    {
      var surfaceHeight = (int)gridView.ActualHeight;
      var surfaceWidth = (int)gridView.ActualWidth;
      if (surfaceHeight * surfaceWidth <= 0)
      {
        return null;
      }

      var rendBitmap = new RenderTargetBitmap(surfaceWidth, surfaceHeight, 96d, 96d,
        PixelFormats.Pbgra32);
      var dVisual = new DrawingVisual();
      using (var dContext = dVisual.RenderOpen())
      {
        var vBrush = new VisualBrush(gridView);
        dContext.DrawRectangle(vBrush, null,
          new Rect(new Point(0d, 0d), new Point(surfaceWidth, surfaceHeight)));
      }

      rendBitmap.Render(dVisual);
      Int32Rect imageSizeRect = default;
      return trimWhitespace ? rendBitmap.TrimEdges(Colors.White, out imageSizeRect) : rendBitmap;
    }

    /// <summary>
    /// Refuses when no layer of any kind exists. Otherwise it asks for the export mode and a layer
    /// name, and captures the view before the name prompt. A blank name falls back to the built-in
    /// default, and cancelling the prompt aborts.
    /// </summary>
    public void ExportCurrentViewAsKmz()
    {
      if (RasterLayers.Count <= 0 && DrawingLayers.Count <= 0 &&
          InteractiveVectorLayers.Count <= 0 && VectorLayers.Count <= 0)
      {
        MessageBoxHelper.ShowNonblocking(_(
          "Not much point in exporting a blank screen, old chap? Select a layer and try again..."));
        return;
      }

      var googleDialog = new WindowGoogleExportDialog
      {
        ShowInTaskbar = false,
        Owner = UIHelper.TryFindParent<Window>(this)
      };
      if (googleDialog.ShowDialog() == true)
      {
        // The snapshot and view are captured once, so the dialogs that follow cannot change what
        // is exported.
        var snapshot = getSnapShot(false);
        var pixelSize = PixelSize;
        var currentViewableArea = ViewCoordinatesReal;
        const string defaultLayername = "SOLRORA Design screen capture";
        var layerNameWindowResult =
          WindowInput.Show("Name your layer:", "", defaultLayername);
        if (!layerNameWindowResult.OK) return;
        var layerName = layerNameWindowResult.Text;
        if (layerName.Trim().Length == 0)
        {
          layerName = defaultLayername;
        }

        if (googleDialog.GoogleExportType == GoogleExportTypes.SaveAsKmz)
        {
          try
          {
            saveImageToKmz(snapshot, currentViewableArea, layerName);
          }
          catch (OverflowException)
          {
            // Saving as KMZ can throw OverflowException for a very large area. It is shown as a
            // message instead of propagating.
            MessageBoxHelper.ShowNonblocking(
              _("Woah there, this is too large an area to export as a KML/KMZ."));
          }
        }
        else if (googleDialog.GoogleExportType == GoogleExportTypes.OpenInGoogleEarth)
        {
          openSnapshotInGoogleEarth(snapshot, currentViewableArea, layerName);
        }
      }
    }

    /// <summary>
    /// Writes the snapshot as a KMZ with white as the background colour. The zone string is the
    /// zone number followed by the hemisphere letter, for example 14 and "N" give "14N".
    /// </summary>
    private void saveImageToKmz(BitmapSource bmp, Rect bounds, string layerName)
    {
      var saveFileDialog = new Microsoft.Win32.SaveFileDialog
      {
        Filter = "KMZ files (*.KMZ)|*.KMZ",
        RestoreDirectory = true,
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
      };
      if (saveFileDialog.ShowDialog(UIHelper.GetLogicalParent<Window>(this)) == true)
      {
        KmzRelated.SaveImageAsKmz(saveFileDialog.FileName, layerName, bmp,
          Colors.White,
          bounds, UTMZone + UTMNS);
        MessageBoxHelper.ShowNonblocking(_("Layer exported!"));
      }
    }

    /// <summary>
    /// Saves the KMZ under a fixed subfolder of the temp directory with a random file name, then
    /// opens it through the shell's file association.
    /// </summary>
    private void openSnapshotInGoogleEarth(BitmapSource bmp, Rect bounds, string layerName)
    {
      try
      {
        var tempPath = Path.Combine(Path.GetTempPath(), "TorvoRixTemp");
        if (!Directory.Exists(tempPath))
        {
          Directory.CreateDirectory(tempPath);
        }

        var fileName = Path.Combine(tempPath, GuidEncoder.Encode(Guid.NewGuid().ToString()) + ".kmz");

        KmzRelated.SaveImageAsKmz(fileName, layerName, bmp,
          Colors.White,
          bounds, UTMZone + UTMNS);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName) { UseShellExecute = true });
      }
      catch (System.ComponentModel.Win32Exception winEx)
      {
        // A Win32Exception, raised for example when no program is associated with .kmz, is shown
        // without telemetry. Any other error is logged as well.
        MessageBoxHelper.ShowNonblocking(winEx.Message,
          "Could not open snapshot in Google Earth");
      }
      catch (Exception e)
      {
        Telemetry.TrackException(e);
        MessageBoxHelper.ShowNonblocking(e.Message,
          "Could not open snapshot in Google Earth");
      }
    }

    /// <summary>
    /// Saves the current view as an image plus world file, and returns the chosen path, or an empty
    /// string if nothing was saved. The user picks UTM, which resamples the view onto a
    /// latitude/longitude grid, or LatLon, which writes the snapshot with the view's own pixel
    /// size.
    /// </summary>
    public string SaveGeoreferencedSnapShot(string name)
    {
      var saved = string.Empty;
      if (RasterLayers.Any() || DrawingLayers.Any() || InteractiveVectorLayers.Any() ||
          VectorLayers.Any())
      {
        var snapshot = getSnapShot(false);
        // The coordinate dialog is modal. If it closes without a choice, the method returns empty
        // before any file dialog opens.
        var window = new WindowUtmOrLlDialog { Owner = UIHelper.TryFindParent<Window>(this), ShowInTaskbar = false };
        window.ShowDialog();

        // Real size of one screen pixel, taken from the converter.
        var pixelSize = PixelSize;
        var currentViewableArea = ViewCoordinatesReal;
        var worldFileContents = new StringBuilder();
        BitmapSource outputBitmap = null;
        if (!window.GeographicCoordinateType.HasValue)
        {
          return string.Empty;
        }

        if (window.GeographicCoordinateType==CoordinateType.Utm)
        {
          // Convert the image extent
          var pixelData = snapshot.ConvertToBytes();
          // The snapshot's pixels are copied into one byte array, so source pixels can be looked
          // up by row and column below.
          var pixelBytesPerRow = pixelData.BytesPerRow;
          var allPixelData = new byte[pixelBytesPerRow * snapshot.PixelHeight];
          snapshot.CopyPixels(Int32Rect.Empty, allPixelData, pixelBytesPerRow, 0);

          double latD1=default;
          double lonD1=default;
          double latD2=default;
          double lonD2=default;

          double pixelTopRightLatitude=default;
          double pixelTopRightLongitude=default;
          double pixelBottomLeftLatitude=default;
          double pixelBottomLeftLongitude=default;

          // Upper-left corner of the view in real units: minimum X, maximum Y.
          double tlX=currentViewableArea.X;
          double tlY=currentViewableArea.Y+currentViewableArea.Height;

          // A one-pixel step at the view centre is converted to latitude/longitude to estimate the
          // size of one output pixel in degrees.
          double midx = (currentViewableArea.X + currentViewableArea.Width / 2);    //mid x-coord
          double midy = (currentViewableArea.Y + currentViewableArea.Height / 2);   //mid y-coord

          double midxplus = midx + pixelSize.Width;   //mid x-coord plus one pixel
          double midyminus = midy + pixelSize.Height; //mid y-coord minus one pixel

          double botrightX = (currentViewableArea.X + currentViewableArea.Width);    //bottom right x-coord
          double botrightY = (currentViewableArea.Y);                                //bottom right y-coord

          string utmnsz = $"{UTMZone.ToString()}{UTMNS}";
          //get the lat/longs of the corner coords at the middle of the pixel
          CoordsConvert.IUTM2LatLon(midyminus, midx, utmnsz, ref pixelBottomLeftLatitude, ref pixelBottomLeftLongitude);
          CoordsConvert.IUTM2LatLon(midy, midxplus, utmnsz, ref pixelTopRightLatitude, ref pixelTopRightLongitude);

          // The view's upper-left and lower-right corners are converted to latitude/longitude to
          // find the output extent.
          CoordsConvert.IUTM2LatLon(tlY, tlX, utmnsz, ref latD1, ref lonD1);
          CoordsConvert.IUTM2LatLon(botrightY, botrightX, utmnsz, ref latD2, ref lonD2);

          var pixelWidthInDegrees = Math.Abs(pixelTopRightLongitude - pixelBottomLeftLongitude);     //pixel width in degrees
          var pixelHeightInDegrees = Math.Abs(pixelTopRightLatitude - pixelBottomLeftLatitude);      //pixel height in degrees

          // By their use below, the "Width" values count latitude steps, which are output rows,
          // and the "Height" values count longitude steps, which are output columns. The counts
          // are rounded up so the grid covers the whole span.
          int newImageWidthInPixels =(int)Math.Abs(Math.Ceiling((latD1-latD2)/pixelWidthInDegrees));        //image width in pixels
          int newImageHeightInPixels =(int)Math.Abs(Math.Ceiling((lonD1-lonD2)/pixelHeightInDegrees));      //image height in pixels

          // The far corner is re-derived from the start corner and the whole-pixel counts, so the
          // grid is an exact multiple of the pixel size.
          latD2 = latD1 - newImageWidthInPixels*pixelWidthInDegrees;  //decremental adjustment of latD2

          lonD2 = lonD1 + newImageHeightInPixels*pixelHeightInDegrees;//incremental adjustment of lonD2

          //save file
          var bitmap = new WriteableBitmap(newImageHeightInPixels, newImageWidthInPixels, 96d, 96d,
            PixelFormats.Pbgra32, null);
          // Convert to a byte-array so we can set some of the pixels without updating all values, which is slower
          var pixelData2 = bitmap.ConvertToBytes();
          // The output is assembled in a byte array and copied into the bitmap once.
          var pixelBytesPerRow2 = pixelData2.BytesPerRow;
          var allPixelData2 = new byte[pixelBytesPerRow2 * bitmap.PixelHeight];
          var imageRectangle = new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
          // Despite the names, imageDeltaY is the view width and imageDeltaX the view height. They
          // scale real offsets into source pixel columns and rows below.
          var imageDeltaY = ViewCoordinatesReal.Width;
          var imageDeltaX = ViewCoordinatesReal.Height;
          int allPixelCounter = 0;

          // The outer loop walks output rows from north to south and the inner loop walks columns
          // from west to east. Bytes are written in that order, four per pixel.
          for (int x=0;x<newImageWidthInPixels;x++)
          {
            // Each output row samples at its pixel centre, half a step below the row's top edge.
            double latitudeValueOfCurrentRow=latD1-(pixelWidthInDegrees*x) -(pixelWidthInDegrees/2);
            for(int y=0;y<newImageHeightInPixels;y++)
            {
              // Each output pixel centre is converted back to UTM and mapped to the nearest source
              // pixel, rounding halves away from zero. For example, a point a quarter of the view
              // width east of the left edge in a 1000 px snapshot lands on column 250.
              Point utmPoint = CoordsConvert.ConvertLlToUtm(new Point(lonD1+(pixelHeightInDegrees*y)+(pixelHeightInDegrees/2), latitudeValueOfCurrentRow), UTMZone,"");
              //transform latitude and longitude to pixel xy values
              int imageX = (int)Math.Round((pixelData.PixelWidth * (utmPoint.X - tlX) / imageDeltaY), 0,  MidpointRounding.AwayFromZero);
              int imageY = (int)Math.Round((pixelData.PixelHeight * (tlY - utmPoint.Y) / imageDeltaX), 0, MidpointRounding.AwayFromZero);

              int width = pixelData.PixelWidth;
              int height = pixelData.PixelHeight;
              //if pixels are out of image view range, fill them with 255
              if(imageX<0||imageY<0||imageX>=width||imageY>=height) {
                // Output pixels that map outside the snapshot get 255 in all four bytes, which is
                // opaque white in Pbgra32.
                allPixelData2[allPixelCounter++]=255;
                allPixelData2[allPixelCounter++]=255;
                allPixelData2[allPixelCounter++]=255;
                allPixelData2[allPixelCounter++]=255;
              }else
              {
                // The four bytes are copied in the snapshot's B, G, R, A order.
                allPixelData2[allPixelCounter++]=allPixelData[imageY*pixelBytesPerRow+imageX*pixelData.BytesPerPixel+0];	//b
                allPixelData2[allPixelCounter++]=allPixelData[imageY*pixelBytesPerRow+imageX*pixelData.BytesPerPixel+1];	//g
                allPixelData2[allPixelCounter++]=allPixelData[imageY*pixelBytesPerRow+imageX*pixelData.BytesPerPixel+2];	//r
                allPixelData2[allPixelCounter++]=allPixelData[imageY*pixelBytesPerRow+imageX*pixelData.BytesPerPixel+3];	//a
              }
            }
          }
          bitmap.CopyFromBytes(imageRectangle, allPixelData2, pixelBytesPerRow2);
          outputBitmap = bitmap;
          // Frozen once complete, so the bitmap is read-only when it is encoded.
          outputBitmap.Freeze();
          // World file lines: x pixel size, two rotation terms (0), negative y pixel size, then X
          // and Y of the upper-left pixel centre, here in degrees.
          worldFileContents.AppendLine(pixelHeightInDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine("0");
          worldFileContents.AppendLine("0");
          worldFileContents.AppendLine((-1 * pixelWidthInDegrees).ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine((lonD1 + (pixelHeightInDegrees / 2)).ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine((latD1 - (pixelWidthInDegrees / 2)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (window.GeographicCoordinateType==CoordinateType.LatLon)
        {
          // LatLon writes the snapshot unchanged. The world file uses the view's pixel size in
          // real units, with the origin half a pixel in from the view's upper-left corner.
          outputBitmap=snapshot;
          worldFileContents.AppendLine(pixelSize.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine("0");
          worldFileContents.AppendLine("0");
          worldFileContents.AppendLine((-1 * pixelSize.Height).ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine(
            (currentViewableArea.X + pixelSize.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
          worldFileContents.AppendLine(
            (currentViewableArea.Y + currentViewableArea.Height - (pixelSize.Width / 2)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
          // With any other choice the snapshot is saved without a world file.
          outputBitmap = snapshot;
        }

        var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
        if (name.Length > 0)
        {
          saveFileDialog.FileName = name;
        }

        // The filter index is 1-based, so 1 preselects PNG. The world file extension is chosen
        // later from the extension the user actually picks.
        saveFileDialog.Filter =
          "png files (*.png)|*.png|tif files (*.tif)|*.tif|gif files (*.gif)|*.gif|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|All files (*.*)|*.*";
        saveFileDialog.FilterIndex = 1;
        saveFileDialog.RestoreDirectory = true;
        if (saveFileDialog.ShowDialog(UIHelper.GetLogicalParent<Window>(this)) == true)
        {
          // The world file is written only if the image saved and there is something to write.
          saved = saveFileDialog.FileName;
          //save file
          if (saveSnapshotImage(saved, outputBitmap))
          {
            //save world file if file was saved 
            if (worldFileContents.Length > 0)
            {
              saveSnapshotWorldfile(saved, worldFileContents.ToString());
            }
          }
        }
      }
      else
      {
        MessageBoxHelper.ShowNonblocking(
          _("Not much point in snapshotting a blank screen, old chap? Select a layer and try again..."));
      }

      return saved;
    }

    /// <summary>
    /// Picks the encoder from the file extension, case-insensitively. JPEG is saved at quality 100
    /// and TIFF uncompressed. Pixels are converted to Bgra32 before encoding. Returns false after
    /// showing a message if the extension is unsupported or anything throws.
    /// </summary>
    private bool saveSnapshotImage(string filename, BitmapSource bmp)
    {
      try
      {
        // FileMode.Create truncates an existing file, and FileShare.None blocks other access while
        // the image is written.
        using (Stream stream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          var ext = Path.GetExtension(filename).ToLowerInvariant();
          BitmapEncoder encoder;
          switch (ext)
          {
            case ".gif":
              encoder = new GifBitmapEncoder();
              break;
            case ".png":
              encoder = new PngBitmapEncoder();
              break;
            case ".jpg":
              encoder = new JpegBitmapEncoder();
              ((JpegBitmapEncoder)encoder).QualityLevel = 100;
              break;
            case ".bmp":
              encoder = new BmpBitmapEncoder();
              break;
            case ".tif":
              encoder = new TiffBitmapEncoder();
              ((TiffBitmapEncoder)encoder).Compression = TiffCompressOption.None;
              break;
            default:
              MessageBoxHelper.ShowNonblocking(_("Sorry, that file type is not supported!"));
              return false;
          }


          var convertedBmp = new FormatConvertedBitmap();
          convertedBmp.BeginInit();
          convertedBmp.Source = bmp;
          convertedBmp.DestinationFormat = PixelFormats.Bgra32;
          convertedBmp.EndInit();

          encoder.Frames.Add(BitmapFrame.Create(convertedBmp));
          encoder.Save(stream);
        }
      }
      catch (Exception ex)
      {
        // IOExceptions, such as a locked or read-only file, are shown to the user but not sent to
        // telemetry. All other errors are also logged.
        if (!(ex is IOException))
        {
          Telemetry.TrackException(ex);
        }
        
        MessageBoxHelper.ShowNonblocking($"{_("There was an error writing the image file.")}{Environment.NewLine}{ex.Message}");
        return false;
      }

      return true;
    }

    /// <summary>
    /// The world file is named after the image, with the matching world-file extension: .gfw, .pgw,
    /// .jgw, .bpw or .tfw.
    /// </summary>
    private void saveSnapshotWorldfile(string filename, string worldFileContents)
    {
      switch (Path.GetExtension(filename).ToLowerInvariant())
      {
        case ".gif":
          filename = Path.ChangeExtension(filename, ".gfw");
          break;
        case ".png":
          filename = Path.ChangeExtension(filename, ".pgw");
          break;
        case ".jpg":
          filename = Path.ChangeExtension(filename, ".jgw");
          break;
        case ".bmp":
          filename = Path.ChangeExtension(filename, ".bpw");
          break;
        case ".tif":
          filename = Path.ChangeExtension(filename, ".tfw");
          break;
        default:
          MessageBoxHelper.ShowNonblocking(_("Sorry, that file type is not supported!"));
          return;
      }

      // An existing world file is deleted first. If that fails, writing is abandoned with a
      // warning, so a stale world file is never silently kept next to the new image.
      if (File.Exists(filename))
      {
        try
        {
          File.Delete(filename);
        }
        catch (Exception ex)
        {
          Telemetry.TrackException(ex);
          MessageBoxHelper.ShowNonblocking(
            _("Error: The file ({0}) already exists and could not be deleted!", filename)
            + Environment.NewLine + Environment.NewLine +
            _("This may mean that this image will have an incorrect world file associated with it. You should attempt to delete this file manually and then re-export the image.") + Environment.NewLine + Environment.NewLine + ex.Message);
          return;
        }
      }

      try
      {
        File.WriteAllText(filename, worldFileContents);
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex);
        MessageBoxHelper.ShowNonblocking($"{_("There was an error writing the world file.")}{Environment.NewLine}{ex.Message}");
      }
    }

    #region Properties

    /// <summary>
    /// MapRotation changes only the north arrow's visibility; the view is turned through UpHeading.
    /// </summary>
    public static readonly DependencyProperty MapRotationProperty =
      DependencyProperty.Register("MapRotation", typeof(double), typeof(MapControl),
        new FrameworkPropertyMetadata(0.0, OnMapRotationChanged));

    public double MapRotation
    {
      get => (double)GetValue(MapRotationProperty);
      set => SetValue(MapRotationProperty, value);
    }

    public static void OnMapRotationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // The arrow is hidden only at exactly 0 or 360. Any other value, including 720 or −0.5,
      // shows it.
      if (Convert.ToDouble(e.NewValue) == 0.0 || Convert.ToDouble(e.NewValue) == 360)
      {
        ((MapControl)d).pathNorthArrow.Visibility = Visibility.Hidden;
      }
      else
      {
        ((MapControl)d).pathNorthArrow.Visibility = Visibility.Visible;
      }
    }

    #endregion Properties

    #region Layering functions (public functions operating on main 2D mapping layers)
    /// <summary>
    /// Returns an empty string if a layer with this name exists, leaving the existing layer
    /// unchanged. Otherwise it creates the layer with this map as its owner, hooks its shape mouse
    /// events, adds it (which kicks the satellite throttle) and returns the name.
    /// </summary>
    private String setNewInteractiveVectorLayer(String sLayerNameKey)
    {

      foreach (var i in InteractiveVectorLayers.Where(i => i.LayerName == sLayerNameKey))
      {
        return string.Empty;
      }
      var ivl = new InteractiveVectorLayer(sLayerNameKey, this);
      ivl.ShapeMouseDown += vectorLayer_ShapeMouseDown;
      ivl.ShapeMouseUp += vectorLayer_ShapeMouseUp;
      InteractiveVectorLayers.Add(ivl);
      onPropertyChanged("InteractiveVectorLayers");
      UpdateLayout();
      return sLayerNameKey;
    }
    /// <summary>
    /// Returns null for a duplicate name. SetVectorLayer looks the name up first, so in that path
    /// it only creates new layers.
    /// </summary>
    private VectorLayer addVectorLayer(String name)
    {
      if (VectorLayers.Any(L => L.LayerName == name))
      {
        //already exists
        return null;
      }

      var newLayer = new VectorLayer(name);
      VectorLayers.Add(newLayer);
      onPropertyChanged("VectorLayers");
      UpdateLayout();

      return newLayer;
    }
    /// <summary>
    /// Shape presses are first sent through the preview handler, so a middle press over a shape
    /// still starts a temporary pan.
    /// </summary>
    private void vectorLayer_ShapeMouseDown(object sender, OnShapeMouseButtonEventArgs e)
    {
      mapControl_PreviewMouseDown(sender, e.MouseButtonEventArgs);
      // With an override active, the press is marked unhandled and handed to the map's own
      // MouseDown, so the tool keeps working over shapes. Host shape listeners do not see it.
      if (TypeOfCursorOverride != null)
      {
        e.MouseButtonEventArgs.Handled = false;
        mapControl_MouseDown(sender, e.MouseButtonEventArgs);
        return;
      }
      ShapeMouseDown?.Invoke(this, e);
    }
    private void vectorLayer_ShapeMouseUp(object sender, ShapeMouseEventArgs e)
    {
      ShapeMouseUp?.Invoke(this, e);
    }
    /// <summary>
    /// Returns an empty string for a duplicate name. Otherwise it adds an empty drawing layer and
    /// returns the name.
    /// </summary>
    private String setNewDrawingLayer(String sLayerNameKey)
    {
      foreach (var i in DrawingLayers.Where(i => i.LayerName == sLayerNameKey))
      {
        return string.Empty;
      }

      var dl = new LayerImageVector(sLayerNameKey);
      DrawingLayers.Add(dl);
      onPropertyChanged("DrawingLayers");
      return sLayerNameKey;
    }
    /// <summary>
    /// A duplicate name shows a message and returns an empty string. An insertIndex past the end
    /// appends, which is how AddRasterData's 999999 default works.
    /// </summary>
    private String setNewRasterLayer(String name, int insertIndex)
    {
      foreach(var i in RasterLayers.Where(i => i.LayerName == name))
      {
        MessageBoxHelper.ShowNonblocking(_("already exists"));
        return string.Empty;
      }

      var b = new LayerBitmap(name);
      setNewRasterLayer(b, insertIndex);
      return name;
    }

    private void setNewRasterLayer(LayerBitmap layer, int insertIndex)
    {
      if (RasterLayers.Count > insertIndex)
      {
        RasterLayers.Insert(insertIndex, layer);
      }
      else
      {
        RasterLayers.Add(layer);
      }

      onPropertyChanged("RasterLayers");
      layer.UpdateLayout();
    }

    /// <summary>
    /// The crosshairs, inspection-area, selection and measurement layers are single children of
    /// their own grids, found by fixed names and stretched over the map. Creating one that already
    /// exists is refused.
    /// </summary>
    private String setNewCrosshairsLayer()
    {
      var name = "CrosshairsLayer";
      foreach (var i in gridCrosshairsLayers.Children.OfType<CrosshairsLayer>().Where(i => i.Name == name))
      {
        MessageBoxHelper.ShowNonblocking(_("already exists"));
        return string.Empty;
      }

      var layerCrosshairs = new CrosshairsLayer(name)
        { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
      gridCrosshairsLayers.Children.Add(layerCrosshairs);
      layerCrosshairs.UpdateLayout();
      return name;
    }

    private String setNewInspectionAreaLayer()
    {
      var name = "InspectionAreaLayer";
      foreach (var i in gridInspectionAreaLayers.Children.OfType<InspectionAreaLayer>().Where(i => i.Name == name))
      {
        MessageBoxHelper.ShowNonblocking("already exists");
        return string.Empty;
      }

      var layerInspectionArea =
        new InspectionAreaLayer(name)
        { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
      gridInspectionAreaLayers.Children.Add(layerInspectionArea);
      layerInspectionArea.UpdateLayout();
      return name;
    }
    

    private String setNewSelectionLayer()
    {
      var name = "SelectionLayer";
      // Unlike the other creators, this returns silently for an existing selection layer.
      // SetSelectionLayer can call it while the layer exists but holds no selection.
      foreach (var i in gridSelectionLayers.Children.OfType<SelectionLayer>().Where(i => i.Name == name))
      {
        return string.Empty;
      }

      var layerSelection = new SelectionLayer(name)
        { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
      gridSelectionLayers.Children.Add(layerSelection);
      layerSelection.UpdateLayout();
      return name;
    }

    private String setNewMeasurementLayer()
    {
      var name = "MeasurementLayer";
      foreach (var i in gridMeasurementLayers.Children.OfType<MeasurementLayer>().Where(i => i.Name == name))
      {
        MessageBoxHelper.ShowNonblocking(_("already exists"));
        return string.Empty;
      }

      // The measurement layer is given the zone string current at creation. Later zone changes do
      // not reach an existing layer.
      var layerMeasurement =
        new MeasurementLayer(name) { UtmZoneNs = UTMZone + UTMNS, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
      gridMeasurementLayers.Children.Add(layerMeasurement);
      layerMeasurement.UpdateLayout();
      return name;
    }

    /// <summary>
    /// AB-line names are compared case-insensitively here and in getABLinesLayer. The area of
    /// interest is the raster extent at creation time.
    /// </summary>
    private String setNewABLinesLayer(String name)
    {
      foreach (var i in gridABLinesLayers.Children.OfType<ABLinesLayer>().Where(i => i.LayerName.ToUpperInvariant() == name.ToUpperInvariant()))
      {
        MessageBoxHelper.ShowNonblocking(_("already exists"));
        return string.Empty;
      }

      var layerABLines = new ABLinesLayer(name) { AOICoordinatesReal = getBoundsOfRasterLayers(), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch};
      gridABLinesLayers.Children.Add(layerABLines);
      layerABLines.UpdateLayout();
      return name;
    }

    private String setNewDraggablePointsLayer(String name)
    {
      foreach (var i in gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().Where(i => i.LayerName == name))
      {
        MessageBoxHelper.ShowNonblocking(_("already exists"));
        return string.Empty;
      }

      var layerDragPonts = new DraggablePointsLayer(name, this);
      // The default boundary is the rectangle around all raster layers, listed from (X,Y) through
      // (X,Y+H) and (X+W,Y+H) to (X+W,Y).
      var bounds = getBoundsOfRasterLayers();
      layerDragPonts.BoundaryCoordinatesReal = new List<Point>
      {
        new Point(bounds.X, bounds.Y), new Point(bounds.X, bounds.Y+bounds.Height), new Point(bounds.X + bounds.Width, bounds.Y+bounds.Height),
        new Point(bounds.X + bounds.Width, bounds.Y)
      };
      layerDragPonts.HorizontalAlignment = HorizontalAlignment.Stretch;
      layerDragPonts.VerticalAlignment = VerticalAlignment.Stretch;
      // Each point event is re-raised on this map's matching event with the layer as sender.
      layerDragPonts.PointMouseDownEvent += delegate (object sender, KeyValuePair<string, System.Windows.Point> point)
      {
        var eventName = ((DraggablePointsLayer)sender).NameOfDragPoint;
        DraggablePointMouseDownEvent?.Invoke(sender, point);
      };
      layerDragPonts.PointMouseUpEvent += delegate (object sender, KeyValuePair<string, System.Windows.Point> point)
      {
        var eventName = ((DraggablePointsLayer)sender).NameOfDragPoint;
        if (DraggablePointMouseUpEvent != null)
        {
          // A mouse-up reporting (0,0) is logged to the console but still forwarded.
          if (point.Value.X == 0 && point.Value.Y == 0)
          {
            Console.WriteLine($"DraggablePointMouseUpEvent fired with no mouse coords");
          }

          DraggablePointMouseUpEvent(sender, point);
        }
      };
      layerDragPonts.PointMouseDoubleClickEvent += delegate (object sender, KeyValuePair<string, System.Windows.Point> point)
      {
        var eventName = ((DraggablePointsLayer)sender).NameOfDragPoint;
        DraggablePointDoubleClickEvent?.Invoke(sender, point);
      };
      layerDragPonts.PointDraggedEvent += delegate (object sender, KeyValuePair<string, System.Windows.Point> point)
      {
        var eventName = ((DraggablePointsLayer)sender).NameOfDragPoint;
        DraggablePointDraggedEvent?.Invoke(sender, point);
      };
      gridDraggablePointsLayers.Children.Add(layerDragPonts);
      layerDragPonts.UpdateLayout();
      return name;
    }

    /// <summary>
    /// Moving removes the layer and inserts a fresh, empty LayerBitmap with the same name at the
    /// target index. The image data is not carried over; AddRasterData sets it again right after.
    /// </summary>
    private void moveRasterLayerByIndex(String name, int targetIndex)
    {
      var layer = getLayerRaster(name);
      if (layer != null)
      {
        RasterLayers.Remove(layer);
        setNewRasterLayer(name, targetIndex);
      }
    }

    private InteractiveVectorLayer getInteractiveVectorLayer(String name)
    {
      return InteractiveVectorLayers.FirstOrDefault(i => i.LayerName == name);
    }
    private VectorLayer getVectorLayer(String name)
    {
      return VectorLayers.FirstOrDefault(i => i.LayerName == name);
    }
    private LayerImageVector getLayerImageVector(String name)
    {
      return DrawingLayers.FirstOrDefault(i => i.LayerName == name);
    }

    private LayerBitmap getLayerRaster(String name)
    {
      return RasterLayers.FirstOrDefault(i => i.LayerName == name);
    }

    /// <summary>
    /// Looks up by the element's Name, while the other raster lookups use LayerName.
    /// </summary>
    private Int32 getLayerRasterIndex(String name)
    {
      return RasterLayers.IndexOf(r => r.Name == name);
    }

    private CrosshairsLayer getLayerImageCrosshairs()
    {
      return gridCrosshairsLayers.Children.OfType<CrosshairsLayer>().FirstOrDefault(i => i.Name == "CrosshairsLayer");
    }

    private InspectionAreaLayer getLayerImageInspectionArea()
    {
      return gridInspectionAreaLayers.Children.OfType<InspectionAreaLayer>().FirstOrDefault(i => i.Name == "InspectionAreaLayer");
    }

    private SelectionLayer getSelectionLayer()
    {
      return gridSelectionLayers.Children.OfType<SelectionLayer>().FirstOrDefault(i => i.Name == "SelectionLayer");
    }

    private MeasurementLayer getMeasurementLayer()
    {
      return gridMeasurementLayers.Children.OfType<MeasurementLayer>().FirstOrDefault(i => i.Name == "MeasurementLayer");
    }

    private ABLinesLayer getABLinesLayer(String name)
    {
      return gridABLinesLayers.Children.OfType<ABLinesLayer>().FirstOrDefault(i => i.LayerName.ToUpperInvariant() == name.ToUpperInvariant());
    }

    private List<ABLinesLayer> getABLinesLayers()
    {
      return gridABLinesLayers.Children.OfType<ABLinesLayer>().ToList();
    }

    private DraggablePointsLayer getDraggablePointsLayer(String name)
    {
      return gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().FirstOrDefault(i => i.LayerName == name);
    }

    #endregion

    #region Redrawing

    /// <summary>
    /// Pushes the current view and heading into every layer. Only drawing layers receive the pixel
    /// size and the fullRedraw flag. The crosshairs and inspection overlays are not refreshed here;
    /// they update on the next mouse move.
    /// </summary>
    private void redrawAllLayers(bool fullRedraw = true)
    {
      foreach (var l in DrawingLayers)
      {
        l.Update(ViewCoordinatesReal, UpHeading, new Size((int)ActualWidth, (int)ActualHeight), fullRedraw);
      }
      foreach (var l in InteractiveVectorLayers)
      {
        l.Update(ViewCoordinatesReal, UpHeading);
      }
      foreach (var l in VectorLayers)
      {
        l.Update(ViewCoordinatesReal, UpHeading);
      }
      foreach (var l in RasterLayers)
      {
        l.Update(ViewCoordinatesReal, UpHeading);
      }
      foreach (var l in SatelliteLayers)
      {
        l.Update(ViewCoordinatesReal, UpHeading);
      }

      // SelectionLayerExists is false for a layer that holds no selection, so an empty selection
      // layer is skipped.
      if (SelectionLayerExists())
      {
        getSelectionLayer().Update(ViewCoordinatesReal, UpHeading);
      }

      if (MeasurementLayerExists())
      {
        getMeasurementLayer().Update(ViewCoordinatesReal, UpHeading);
      }

      if (ABLinesLayersExist())
      {
        foreach (var abLinesLayer in getABLinesLayers())
        {
          abLinesLayer.Update(ViewCoordinatesReal, UpHeading);
        }
      }

      foreach (var l in gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().Select(i => i))
      {
        l.Update(ViewCoordinatesReal, UpHeading);
      }
    }

    /// <summary>
    /// Fits the view to all layers. The &amp; evaluates both sides. When forceRedraw is set and the
    /// view already equals the extent, the setter would do nothing, so a redraw is forced
    /// explicitly.
    /// </summary>
    public void ZoomToFullExtent(bool forceRedraw = false)
    {
      //workaround for child controls not resizing properly

      UpdateLayout();
      var maxExtent = boundingCoordsOfAllLayers();
      if (ViewCoordinatesReal == maxExtent & forceRedraw)
      {
        ViewCoordinatesReal = maxExtent;
        SetViewCoordinatesRealWithRedraw(this.ViewCoordinatesReal);
      }
      else
      {
        ViewCoordinatesReal = maxExtent;
      }
    }

    /// <summary>
    /// Sets the view to the layer extent scaled about its centre. Scale 1.5 on a 1000 × 500 extent
    /// centred at (500,250) gives 1500 × 750 starting at (−250,−125). Negative scales become 1. An
    /// empty extent logs a message and leaves the view unchanged.
    /// </summary>
    public void ZoomToScaledExtent(double scale)
    {
      if (scale < 0)
      {
        scale = 1;
      }

      var boundingCoords = boundingCoordsOfAllLayers();
      if (boundingCoords == Rect.Empty)
      {
        Console.WriteLine("Why are all layers empty?");
        return;
      }

      var newWidth = boundingCoords.Width * scale;
      var newHeight = boundingCoords.Height * scale;
      var midX = boundingCoords.X + boundingCoords.Width / 2;
      var midY = boundingCoords.Y + boundingCoords.Height / 2;
      var scaledBoundingCoords = new Rect(
        midX - newWidth / 2,
        midY - newHeight / 2, newWidth, newHeight);
      ViewCoordinatesReal = scaledBoundingCoords;
      UpdateLayout();
    }

    #endregion

    #region Dependency Properties / Observables

    /// <summary>
    /// Every assignment, even of the same value, rebuilds the converter, fully redraws all layers
    /// and raises OnViewChangedChangedEvent.
    /// </summary>
    public double UpHeading
    {
      get => _rotateMap;
      set
      {
        _rotateMap = value;
        if (_viewCoordinatesReal != Rect.Empty)
        {
          coordinateConverterReset();
          redrawAllLayers();
        }

        OnViewChangedChangedEvent?.Invoke(this, ViewCoordinatesReal);
      }
    }

    /// <summary>
    /// Zooms the map in or out by a factor of two around the given point.
    /// </summary>
    /// <param name="currPointD"></param>
    /// <param name="zoomIn">True to zoom in, false to zoom out</param>
    public void ZoomMapWindowIn(Point currPointD, bool zoomIn)
    {
      if (ViewCoordinatesReal.IsEmpty)
      {
        //dont attempt zoom if ViewCoordinatesReal is empty.
        //possible scenario: satellite imagery updating causes zoom to some non-zero tiny rect
        return;
      }
      // Works on a copy, so the view setter sees a single change.
      var newCoordinates = new Rect(ViewCoordinatesReal.Location, ViewCoordinatesReal.Size);
      if (newCoordinates.IsEmpty)
      {
        return;
      }

      // Halves the view so the point under the cursor keeps its screen position. With the point at
      // X = 100 and the view at X = 0, width 400, the new X is 100 − 100/2 = 50 and the width 200.
      // Zooming in stops once a pixel covers 0.0025 real units or less.
      if (zoomIn) //zoom in
      {
        if ((newCoordinates.Width) / ActualWidth > 2.5 / 1000)
        {
          newCoordinates.X = currPointD.X - (currPointD.X - newCoordinates.X) / 2;
          newCoordinates.Y = currPointD.Y - (currPointD.Y - newCoordinates.Y) / 2;
          newCoordinates.Width = newCoordinates.Width / 2;
          newCoordinates.Height = newCoordinates.Height / 2;
        }
      }
      else //zoom out
      {
        // Doubling mirrors the zoom-in formula. Zooming out stops once a pixel covers 100 real
        // units or more.
        if ((newCoordinates.Width) / ActualWidth < 100)
        {
          newCoordinates.X = currPointD.X - (currPointD.X - newCoordinates.X) * 2;
          newCoordinates.Y = currPointD.Y + (newCoordinates.Y - currPointD.Y) * 2;
          newCoordinates.Width = newCoordinates.Width * 2;
          newCoordinates.Height = newCoordinates.Height * 2;
        }
      }

      ViewCoordinatesReal = newCoordinates;
    }

    #endregion
    /// <summary>
    /// Removes raster, drawing, selection, vector, AB-line and draggable-point layers. Crosshairs,
    /// inspection area, measurement and satellite layers are kept. A forced garbage collection
    /// follows, so freed bitmaps are reclaimed at once.
    /// </summary>
    public void DeleteAllLayers()
    {
      DeleteAllRasterLayers();
      DeleteAllDrawingLayers();
      DeleteSelectionLayer();
      DeleteAllInteractiveVectorLayers();
      DeleteAllVectorLayers();
      DeleteABLinesLayers();
      DeleteAllDraggablePointsLayers();

      GC.Collect();
    }

    /// <summary>
    /// Names are searched in a fixed order: raster, drawing, interactive vector, vector, then
    /// draggable points. If several layer types share a name, only the first match changes.
    /// </summary>
    public void SetLayerOpacity(String name, Double opacity)
    {
      var rLayer = getLayerRaster(name);
      if (rLayer != null)
      {
        rLayer.Opacity = opacity;
        return;
      }

      var dLayer = getLayerImageVector(name);
      if (dLayer != null)
      {
        dLayer.Opacity = opacity;
        return;
      }

      var iaLayer = getInteractiveVectorLayer(name);
      if (iaLayer != null)
      {
        iaLayer.Opacity = opacity;
        return;
      }
      var vLayer = getVectorLayer(name);
      if (vLayer != null)
      {
        vLayer.Opacity = opacity;
        return;
      }

      var dragPointLayer = getDraggablePointsLayer(name);
      if (dragPointLayer != null)
      {
        dragPointLayer.Opacity = opacity;
        return;
      }
    }

    /// <summary>
    /// Uses the same search order as SetLayerOpacity, and sets the Panel.ZIndex attached property
    /// only when the layer found is a UIElement.
    /// </summary>
    public void SetLayerZIndex(String name, Int32 zIndex)
    {
      object layer = null;

      layer = getLayerRaster(name);

      if (layer == null)
      {
        layer = getLayerImageVector(name);
      }
      if (layer == null)
      {
        layer = getInteractiveVectorLayer(name);
      }
      if (layer == null)
      {
        layer = getVectorLayer(name);
      }
      if (layer == null)
      {
        layer = getDraggablePointsLayer(name);
      }

      if (layer != null)
      {
        if (layer is UIElement)
        {
          Panel.SetZIndex((UIElement)layer, zIndex);
        }
      }
    }

    /// <summary>
    /// AB-line names are case-insensitive. Unknown names are ignored.
    /// </summary>
    public void SetABLinesLayerOpacity(String name, Double opacity)
    {
      if (ABLinesLayerExists(name))
      {
        getABLinesLayer(name).Opacity = opacity;
      }
    }

    public void SetDraggablePointsVisibility(String name, Visibility visibility)
    {
      var layer = getDraggablePointsLayer(name);
      if (layer != null)
        layer.Visibility = visibility;
    }

    #region Layer functions exposed to classes that inherit from this one

    public Boolean RasterLayerExists(String name)
    {
      return getLayerRaster(name) != null;
    }

    /// <summary>
    /// The removal is marshalled to the UI thread, while the property-change notice is raised
    /// straight away on the calling thread.
    /// </summary>
    public void DeleteRasterLayer(String name)
    {
      var layer = getLayerRaster(name);
      if (layer != null)
      {
        DispatcherHelper.RunOnUI(() => RasterLayers.Remove(layer));
        onPropertyChanged("RasterLayers");
      }
    }

    public void DeleteAllRasterLayers()
    {
      RasterLayers.Clear();
      onPropertyChanged("RasterLayers");
    }

    /// <summary>
    /// Unlike SetLayerOpacity, this looks only at raster layers, and it re-runs the layer's Update
    /// afterwards.
    /// </summary>
    public void setOpacityByName(String name, Double opacity)
    {
      if (RasterLayerExists(name))
      {
        var layer = getLayerRaster(name);
        layer.Opacity = opacity;
        layer.Update(ViewCoordinatesReal, UpHeading);
      }
    }

    /// <summary>
    /// An existing layer keeps its position and only gets new image data. A new name is appended
    /// via the large insert index.
    /// </summary>
    public void AddRasterData(String name, Rect coordsReal, ImageSource bitmap)
    {
      if (RasterLayerExists(name))
      {
        var layer = getLayerRaster(name);
        layer.SetImageData(coordsReal, bitmap);
        layer.Update(ViewCoordinatesReal, UpHeading);

        return;
      }

      this.AddRasterData(name, coordsReal, bitmap, 999999);
    }

    /// <summary>
    /// Creates the layer at insertIndex, or moves an existing one there when its index differs. It
    /// then sets the image data and positions the layer for the current view.
    /// </summary>
    public void AddRasterData(String name, Rect coordsReal, ImageSource bitmap, int insertIndex)
    {
      if (!RasterLayerExists(name))
      {
        setNewRasterLayer(name, insertIndex);
      }
      else
      {
        if (getLayerRasterIndex(name) != insertIndex)
        {
          moveRasterLayerByIndex(name, insertIndex);
        }
      }
      var layer = getLayerRaster(name);
      layer.SetImageData(coordsReal, bitmap);
      layer.Update(ViewCoordinatesReal, UpHeading);
    }

    /// <summary>
    /// Adopts the store's zone and hemisphere for the whole map before rendering. Thematic colours
    /// are used when the store's discrete colour tables are valid, continuous colours otherwise.
    /// Returns the bitmap it added.
    /// </summary>
    public WriteableBitmap AddRasterStore(RasterStore rasterStore)
    {
      UTMNS = rasterStore.UTMNS;
      UTMZone = rasterStore.UTMZone;
      WriteableBitmap wBitmap;
      if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
      {
        wBitmap = RasterBitmapHelpers.CreateBitmapUsingThematicColors(rasterStore, true);
        AddRasterData(rasterStore.RasterName, rasterStore.Envelope, wBitmap);
      }
      else
      {
        wBitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore, true);
        AddRasterData(rasterStore.RasterName, rasterStore.Envelope, wBitmap);
      }
      return wBitmap;
    }

    public String AddInteractiveVectorLayer(String layerName)
    {
      return setNewInteractiveVectorLayer(layerName);
    }
    public Boolean InteractiveVectorLayerExists(String layerName)
    {
      return getInteractiveVectorLayer(layerName) != null;
    }
    /// <summary>
    /// An unknown name does nothing. Removing the layer changes the collection, which kicks the
    /// satellite throttle.
    /// </summary>
    public void DeleteInteractiveVectorLayer(String layerName)
    {
      var layer = getInteractiveVectorLayer(layerName);
      if (layer != null)
      {
        InteractiveVectorLayers.Remove(layer);
        onPropertyChanged("InteractiveVectorLayers");
      }
    }
    public void DeleteAllInteractiveVectorLayers()
    {
      InteractiveVectorLayers.Clear();
      onPropertyChanged("InteractiveVectorLayers");
    }

    public Boolean VectorLayerExists(String layerName)
    {
      return getVectorLayer(layerName) != null;
    }
    public void DeleteVectorLayer(String layerName)
    {
      var layer = getVectorLayer(layerName);
      if (layer != null)
      {
        VectorLayers.Remove(layer);
        onPropertyChanged("VectorLayers");
      }
    }
    public void DeleteAllVectorLayers()
    {
      VectorLayers.Clear();
      onPropertyChanged("VectorLayers");
    }

    public String AddDrawingLayer(String drawingLayerName)
    {
      return setNewDrawingLayer(drawingLayerName);
    }

    public Boolean DrawingLayerExists(String name)
    {
      return getLayerImageVector(name) != null;
    }

    /// <summary>
    /// Deletes the drawing layer with the passed in name
    /// </summary>
    /// <param name="drawingLayerName"></param>
    public void DeleteDrawingLayer(String drawingLayerName)
    {
      // An unknown name does nothing.
      LayerImageVector dLayer = getLayerImageVector(drawingLayerName);
      if (dLayer != null)
      {
        DrawingLayers.Remove(dLayer);
        onPropertyChanged("DrawingLayers");
      }
    }

    /// <summary>
    /// Deletes all drawing layers
    /// </summary>
    public void DeleteAllDrawingLayers()
    {
      DrawingLayers.Clear();
      onPropertyChanged("DrawingLayers");
    }

    /// <summary>
    /// The drawing layer is created on demand. With refresh false, the circles are stored but not
    /// drawn until the next redraw.
    /// </summary>
    public void SetCircles(String drawingLayerName, List<ShapeCircle> circles, Boolean refresh = true)
    {
      if (!DrawingLayerExists(drawingLayerName))
      {
        AddDrawingLayer(drawingLayerName);
      }
      var dl = getLayerImageVector(drawingLayerName);
      dl.SetCircles(circles);
      if (refresh)
      {
        dl.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
      }
    }

    public void SetPolygonFromPolyLine(String drawingLayerName, ShapePolyLine polyLine)
    {
      SetPolygonFromPolyLine(drawingLayerName, polyLine, false);
    }

    /// <summary>
    /// Creates the layer on demand and redraws it at gridView's pixel size. The two-argument
    /// overload passes filled = false.
    /// </summary>
    public void SetPolygonFromPolyLine(String drawingLayerName, ShapePolyLine polyLine, bool filled)
    {
      if (!DrawingLayerExists(drawingLayerName))
      {
        AddDrawingLayer(drawingLayerName);
      }
      var layer = getLayerImageVector(drawingLayerName);
      layer.SetPolygonFromPolyLine(polyLine, filled);
      layer.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
    }

    /// <summary>
    /// SetLine replaces whatever line the layer held, which is how the heading tool moves its
    /// single preview line.
    /// </summary>
    public void SetLine(String drawingLayerName, ShapeLine sl)
    {
      if (!DrawingLayerExists(drawingLayerName))
      {
        AddDrawingLayer(drawingLayerName);
      }
      var layer = getLayerImageVector(drawingLayerName);
      layer.SetLine(sl);
      layer.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
    }
    /// <summary>
    /// Replaces the layer's shapes. While no view exists, the shapes are stored first, then the
    /// view is fitted to all interactive layers, which redraws everything. After that the layer is
    /// updated for the new view.
    /// </summary>
    public void SetInteractiveShapes(String layerName, IEnumerable<IShape> shapes)
    {
      if (!InteractiveVectorLayerExists(layerName))
      {
        AddInteractiveVectorLayer(layerName);
      }
      var layer = getInteractiveVectorLayer(layerName);
      if (ViewCoordinatesReal == Rect.Empty)
      {
        layer.SetShapes(shapes);
        ViewCoordinatesReal = getBoundsOfInteractiveVectorLayers().ExpandToAspectRatio(ActualWidth, ActualHeight); 
        layer.Update(ViewCoordinatesReal, UpHeading);
      }
      else
      {
        layer.Update(ViewCoordinatesReal, shapes, UpHeading);
      }
    }
    /// <summary>
    /// Same as SetInteractiveShapes while no view exists. Otherwise the shapes are appended to the
    /// layer with Add instead of replacing its contents.
    /// </summary>
    public void UpdateInteractiveShapes(String layerName, IEnumerable<IShape> shapes)
    {
      if (!InteractiveVectorLayerExists(layerName))
      {
        AddInteractiveVectorLayer(layerName);
      }
      var layer = getInteractiveVectorLayer(layerName);
      if (ViewCoordinatesReal == Rect.Empty)
      {
        layer.SetShapes(shapes);
        ViewCoordinatesReal = getBoundsOfInteractiveVectorLayers().ExpandToAspectRatio(ActualWidth, ActualHeight);
        layer.Update(ViewCoordinatesReal, UpHeading);
      }
      else
      {
        layer.Add(ViewCoordinatesReal, shapes);
      }
    }

    /// <summary>
    /// A missing layer is ignored.
    /// </summary>
    public void UpdateInteractiveShapeTooltip(string layerName, IShape shape)
    {
      var layer = getInteractiveVectorLayer(layerName);
      layer?.UpdateShapeTooltip(shape);
    }

    /// <summary>
    /// Creates the layer if needed. With no view yet, the path, colour and thickness are stored,
    /// and the view is fitted to all vector layers. Otherwise they are passed to Update.
    /// DrawPathChangedEvent then reports the layer's stored path either way.
    /// </summary>
    public void SetVectorLayer(string layerName, List<List<Point>> boundariesList, Color color, double thickness)
    {
      var layer = getVectorLayer(layerName) ?? addVectorLayer(layerName);
      if (ViewCoordinatesReal == Rect.Empty)
      {
        layer.DrawPathCoordinatesReal = boundariesList;
        layer.PathColor = color;
        layer.PathThickness = thickness;

        ViewCoordinatesReal = getBoundsOfVectorLayers().ExpandToAspectRatio(ActualWidth, ActualHeight);
        layer.Update(ViewCoordinatesReal, UpHeading);
      }
      else
      {
        layer.Update(ViewCoordinatesReal, UpHeading, boundariesList, color, thickness);
      }

      DrawPathChangedEvent?.Invoke(this, new OnDrawPathChangedEventArgs() { Path = layer.DrawPathCoordinatesReal });
    }

    /// <summary>
    /// Tells the class whether to draw the Crosshairs layer or not.  Setting it to false removes the layer.
    /// </summary>
    public bool ShowCrosshairs
    {
      get => _showCrosshairs;
      set
      {
        if (_showCrosshairs != value)
        {
          _showCrosshairs = value;
          // Turning the property off removes the layer at once. Turning it on creates nothing
          // until the next mouse move calls SetCrosshairs.
          if (!_showCrosshairs)
          {
            DeleteCrosshairsLayer();
          }
        }
      }
    }

    /// <summary>
    /// Returns whether the crosshairs layer exists.
    /// </summary>
    /// <returns>True if the layer exists.</returns>
    public Boolean CrosshairsLayerExists()
    {
      if (getLayerImageCrosshairs() == null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Removes the crosshairs layer if it exists.
    /// </summary>
    public void DeleteCrosshairsLayer()
    {
      CrosshairsLayer layer = getLayerImageCrosshairs();
      if (layer != null)
      {
        gridCrosshairsLayers.Children.Remove(layer);
        layer = null;
      }
    }

    /// <summary>
    /// The crosshairs layer is created on first use and then positioned at the given real location.
    /// </summary>
    public void SetCrosshairs(Point location)
    {
      if (!CrosshairsLayerExists())
      {
        setNewCrosshairsLayer();
      }
      getLayerImageCrosshairs().Update(ViewCoordinatesReal, location, UpHeading);
    }

    /// <summary>
    /// Returns whether the inspection layer exists.
    /// </summary>
    /// <returns>True if the layer exists.</returns>
    public Boolean InspectionAreaLayerExists()
    {
      if (getLayerImageInspectionArea() == null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Removes the inspection layer if it exists.
    /// </summary>
    public void DeleteInspectionAreaLayer()
    {
      InspectionAreaLayer layer = getLayerImageInspectionArea();
      if (layer != null)
      {
        gridInspectionAreaLayers.Children.Remove(layer);
        layer = null;
      }
    }

    /// <summary>
    /// Every inspect tool and the zoom box share this one overlay, so only one preview shows at a
    /// time.
    /// </summary>
    public void SetInspectionArea(List<Point> boundaryList)
    {
      if (!InspectionAreaLayerExists())
      {
        setNewInspectionAreaLayer();
      }
      getLayerImageInspectionArea().Update(ViewCoordinatesReal, boundaryList, UpHeading);
    }

    /// <summary>
    /// Returns whether the selection layer exists.
    /// </summary>
    /// <returns>True if the layer exists.</returns>
    public Boolean SelectionLayerExists()
    {
      SelectionLayer layer = getSelectionLayer();
      if (layer == null)
      {
        return false;
      }

      // Returns true only when the layer exists and holds a selection. An empty layer counts as
      // absent.
      return layer.SelectionExists;
    }

    /// <summary>
    /// Removes the selection layer if it exists.
    /// </summary>
    public void DeleteSelectionLayer()
    {
      SelectionLayer layer = getSelectionLayer();
      if (layer != null)
      {
        gridSelectionLayers.Children.Remove(layer);
        layer = null;
      }

      // Raised even when no selection layer existed.
      SelectionChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Sets the boundary of the selected area for this and anything else listening to this class.
    /// </summary>
    /// <param name="boundariesList"></param>
    public void SetSelectionLayer(List<List<Point>> boundariesList)
    {
      // If the layer exists but is empty, the create call finds it by name and returns without
      // adding a duplicate, so the existing layer is then updated.
      if (!SelectionLayerExists())
      {
        setNewSelectionLayer();
      }
      getSelectionLayer().Update(ViewCoordinatesReal, UpHeading, boundariesList);
      SelectionChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Returns an empty list when there is no selection, never null.
    /// </summary>
    public List<List<Point>> GetSelectionBoundaries()
    {
      if (!SelectionLayerExists())
      {
        return new List<List<Point>>();
      }

      return getSelectionLayer().SelectionCoordinatesReal;
    }

    /// <summary>
    /// The getter reports the first AB-lines layer's setting and false when there are none. The
    /// setter applies the value to every AB-lines layer.
    /// </summary>
    public Boolean ShowABLineOffsets
    {
      get
      {
        if (ABLinesLayersExist())
        {
          foreach (var abLinesLayer in getABLinesLayers())
          {
            return abLinesLayer.ShowABLineOffsets;
          }

          return false;
        }

        return false;
      }
      set
      {
        if (ABLinesLayersExist())
        {
          foreach (var abLinesLayer in getABLinesLayers())
          {
            abLinesLayer.ShowABLineOffsets = value;
          }
        }
      }
    }

    /// <summary>
    /// Used by redrawAllLayers and by the ShowABLineOffsets getter and setter to skip work when no
    /// AB-lines layer exists.
    /// </summary>
    public Boolean ABLinesLayersExist()
    {
      return gridABLinesLayers.Children.OfType<ABLinesLayer>().Count() > 0;
    }

    public Boolean ABLinesLayerExists(String name)
    {
      if (getABLinesLayer(name) == null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// ABLinesChangedEvent is raised even when no layer with that name existed.
    /// </summary>
    public void DeleteABLinesLayer(String name)
    {
      ABLinesLayer layer = getABLinesLayer(name);
      if (layer != null)
      {
        gridABLinesLayers.Children.Remove(layer);
        layer = null;
      }

      ABLinesChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Removes every AB-lines layer from the grid, then raises ABLinesChangedEvent once, even if
    /// there were none.
    /// </summary>
    public void DeleteABLinesLayers()
    {
      List<ABLinesLayer> layers = getABLinesLayers();
      if (layers != null)
      {
        for (int counter = 0; counter < layers.Count; counter++)
        {
          if (layers[counter] != null)
          {
            gridABLinesLayers.Children.Remove(layers[counter]);
            layers[counter] = null;
          }
        }
      }

      ABLinesChangedEvent?.Invoke(null, new EventArgs());
    }

    public void SetABLinesLayer(String name, KeyValuePair<Point[], Double> aBParameters)
    {
      if (!ABLinesLayerExists(name))
      {
        setNewABLinesLayer(name);
      }
      getABLinesLayer(name).Update(ViewCoordinatesReal, aBParameters, UpHeading);
      ABLinesChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Returns whether the draggablepoints layer exists.
    /// </summary>
    /// <returns>True if the layer exists.</returns>
    public Boolean DraggablePointsLayerExists(String name)
    {
      if (getDraggablePointsLayer(name) == null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Clears the whole grid and raises no DraggablePointsChangedEvent, unlike the single-layer
    /// delete.
    /// </summary>
    public void DeleteAllDraggablePointsLayers()
    {
      gridDraggablePointsLayers.Children.Clear();
    }

    public void DeleteDraggablePointsLayers(String name)
    {
      DraggablePointsLayer layer = getDraggablePointsLayer(name);
      if (layer != null)
      {
        gridDraggablePointsLayers.Children.Remove(layer);
        layer = null;
      }

      DraggablePointsChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Convenience overload that always moves points when dragged, at full opacity during the drag.
    /// </summary>
    public void SetDraggablePointsLayer(String name, List<DraggablePoint> draggablePoints,
      Boolean pointsAreDraggable)
    {
      SetDraggablePointsLayer(name, draggablePoints, pointsAreDraggable, true, 1.0);
    }

    /// <summary>
    ///     Sets the layer containing the draggable points.  They must already be in UTM
    /// </summary>
    /// <param name="name"></param>
    /// <param name="draggablePoints"></param>
    /// <param name="pointsAreDraggable"></param>
    public void SetDraggablePointsLayer(String name, List<DraggablePoint> draggablePoints,
      Boolean pointsAreDraggable = true, Boolean movePointWhenDragged = true, Double layerOpacityDuringDrag = 1.0)
    {
      // With no view yet, the view is fitted to the points' bounding box padded by 10 units on
      // each side and matched to the window's aspect. Points at (100,200) and (300,260) give a 220
      // × 80 rectangle from (90,190) before widening.
      if (!DraggablePointsLayerExists(name))
      {
        setNewDraggablePointsLayer(name);
      }
      var dpl = getDraggablePointsLayer(name);
      dpl.PointsAreDraggable = pointsAreDraggable;
      dpl.MovePointWhenDragged = movePointWhenDragged;
      dpl.LayerOpacityDuringDrag = layerOpacityDuringDrag;
      if (ViewCoordinatesReal == Rect.Empty && draggablePoints.Any())
      {
        var minE = draggablePoints[0].CenterUtm.X;
        var maxE = draggablePoints[0].CenterUtm.X;
        var minN = draggablePoints[0].CenterUtm.Y;
        var maxN = draggablePoints[0].CenterUtm.Y;
        if (draggablePoints.Count > 1)
        {
          for (var counter = 1; counter < draggablePoints.Count; counter++)
          {
            minE = Math.Min(minE, draggablePoints[counter].CenterUtm.X);
            maxE = Math.Max(maxE, draggablePoints[counter].CenterUtm.X);
            minN = Math.Min(minN, draggablePoints[counter].CenterUtm.Y);
            maxN = Math.Max(maxN, draggablePoints[counter].CenterUtm.Y);
          }
        }

        ScaleAndSetViewCoordinatesReal(
          new Rect(new Point(minE - 10, minN - 10),
            new Size(maxE - minE + 20, maxN - minN + 20)));
      }
      // The layer is redrawn with the full point list, and listeners are told the points changed.
      dpl.Update(ViewCoordinatesReal, draggablePoints, UpHeading);
      DraggablePointsChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// A missing layer is created with SetDraggablePointsLayer. An existing one only moves its
    /// points via UpdatePointPosition and gets the new drag settings.
    /// </summary>
    public void UpdateDraggablePointsLayer(String name, List<DraggablePoint> draggablePoints, 
      Boolean pointsAreDraggable = true, Boolean movePointWhenDragged = true, Double layerOpacityDuringDrag = 1.0)
    {
      if (!DraggablePointsLayerExists(name))
      {
        SetDraggablePointsLayer(name, draggablePoints, pointsAreDraggable, movePointWhenDragged, layerOpacityDuringDrag);
        return;
      }
      DraggablePointsLayer layer = getDraggablePointsLayer(name);
      if (layer == null)
      {
        throw new ArgumentNullException("draggablePointsLayer");
      }
      layer.PointsAreDraggable = pointsAreDraggable;
      layer.MovePointWhenDragged = movePointWhenDragged;
      layer.LayerOpacityDuringDrag = layerOpacityDuringDrag;
      layer.UpdatePointPosition(ViewCoordinatesReal, draggablePoints, UpHeading);
      DraggablePointsChangedEvent?.Invoke(null, new EventArgs());
    }

    /// <summary>
    ///     Returns the draggable points currently on the map.  They will be in UTM
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public List<DraggablePoint> DraggablePoints(String name)
    {
      // Returns an empty list for an unknown layer name, never null.
      if (!DraggablePointsLayerExists(name))
      {
        return new List<DraggablePoint>();
      }

      return getDraggablePointsLayer(name).DraggablePoints;
    }

    /// <summary>
    /// Returns whether the measurement layer exists.
    /// </summary>
    /// <returns>True if the layer exists.</returns>
    public Boolean MeasurementLayerExists()
    {
      if (getMeasurementLayer() == null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Removes the measurement layer if it exists.
    /// </summary>
    public void DeleteMeasurementLayer()
    {
      // The tooltip is closed before the layer is removed, so it does not stay on screen after its
      // owner is gone. MeasurementChangedEvent is always raised, with a null layer.
      MeasurementLayer layer = getMeasurementLayer();
      if (layer != null)
      {
        (layer.ToolTip as System.Windows.Controls.ToolTip).IsOpen = false;
        gridMeasurementLayers.Children.Remove(layer);
        layer = null;
      }

      MeasurementChangedEvent?.Invoke(this, null);
    }

    /// <summary>
    /// Sets the measured path for this and anything else listening to this class.
    /// </summary>
    /// <param name="boundariesList"></param>
    public void SetMeasurementLayer(List<Point> boundariesList)
    {
      // The measurement layer is created on demand, then redrawn for the current view, and
      // listeners get the layer itself.
      if (!MeasurementLayerExists())
      {
        setNewMeasurementLayer();
      }

      MeasurementLayer layer = getMeasurementLayer();
      layer.Update(ViewCoordinatesReal, UpHeading, boundariesList);
      MeasurementChangedEvent?.Invoke(this, layer);
    }

    #endregion

    #region For internal use and design use - can't be sure of what permissions the user has

    /// <summary>
    /// Real size of one screen pixel from the converter, or 1 × 1 while no converter exists. A view
    /// 500 units wide on 1000 px gives 0.5 per pixel.
    /// </summary>
    public Size PixelSize
    {
      get
      {
        return CoordinateConverter != null
          ? CoordinateConverter.PixelToReal_Size(new Size(1.0, 1.0))
          : new Size(1.0, 1.0);
      }
    }

    /// <summary>
    /// Pixel size the converter maps from. It is set on resize and must be current before any
    /// converter reset.
    /// </summary>
    public Size SizeOfMapWindowInPixels { get; set; }

    #endregion

    #region Layer Window Methods

    public Throttle SatelliteImageryThrottle { get; }

    public Settings Settings {
      get;
    }

    public Permissions Permissions
    {
      get;
    }

    /// <summary>
    /// Opens a new layer window bound to the raster layers when none is open, otherwise closes it.
    /// Returns true when a window is now open.
    /// </summary>
    public bool ToggleLayerWindow()
    {
      if (_windowLayers == null || !_windowLayers.IsLoaded)
      {
        _windowLayers = new WindowLayers() { RasterLayers = RasterLayers, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        _windowLayers.Show();
        return true;
      }
      else
      {
        _windowLayers.Close();
        _windowLayers = null;
        return false;
      }
    }

    #endregion

    /// <summary>
    /// Moves the drawing-layer items control to the first child of gridView. Unless a ZIndex says
    /// otherwise, earlier children render beneath later ones, so drawings end up under the other
    /// layers.
    /// </summary>
    public void SendDrawingLayersToBack()
    {
      gridView.Children.RemoveAt(gridView.Children.IndexOf(itemsControlDrawingLayers));
      gridView.Children.Insert(0, itemsControlDrawingLayers);
    }

    #region helper functions - move to geometry lib?
    /// <summary>
    /// Rounds a point to the nearest grid node measured from the raster's envelope origin, using
    /// one cell size for both axes. With the origin at 1000 and a cell size of 2, X = 1003.4 gives
    /// 3.4/2 = 1.7, which rounds to 2, so X becomes 1004. Math.Round sends halves to the even
    /// neighbour.
    /// </summary>
    private Point snapPointToRaster(Point point, string rasterLayerName)
    {
      LayerBitmap raster = getLayerRaster(rasterLayerName);
      double pixelSize = raster.PixelSize;
      var env = raster.Envelope;
      point.X = env.X + (Math.Round((point.X - env.X) / pixelSize, 0) * pixelSize);
      point.Y = env.Y + (Math.Round((point.Y - env.Y) / pixelSize, 0) * pixelSize);
      return point;
    }

    /// <summary>
    /// Builds a staircase path along the raster grid from point1 to point2, excluding point1, for
    /// appending to a list that already ends there. It steps across X one cell at a time, snaps Y
    /// to the line through both points, and inserts corner points so every segment runs
    /// horizontally or vertically.
    /// </summary>
    private List<Point> snapPathBetweenPoints(Point point1, Point point2, string rasterLayerName)
    {
      LayerBitmap raster = getLayerRaster(rasterLayerName);
      double resY = raster.PixelSize;
      var env = raster.Envelope;

      List<Point> path = new List<Point>();
      // Line y = m·x + c through both points. For a vertical segment m is infinite but steps is 0,
      // so the loop is skipped and only point2 is added.
      double m = (point2.Y - point1.Y) / (point2.X - point1.X);
      double c = point1.Y - m * point1.X;
      int steps = Convert.ToInt32(Math.Abs(point2.X - point1.X) / resY);
      int sgn = Math.Sign(point2.X - point1.X);

      if (sgn == 0){
        sgn = 1;
      }
      Point tmpPoint = new Point(point1.X, point1.Y);
      // Example with cells of 1, the origin at 0, and points (0,0) to (4,2): m = 0.5, 4 steps. The
      // loop adds (1,0), then the corner (1,1) and (2,1), then (2,2) and (3,2). The final part
      // adds (4,2), and colinear removal drops (3,2).
      for (int i=0; i < steps; i++){
        if (i > 0){
          double nextX = point1.X + sgn * i * resY;
          double nextY = env.Y + (Math.Round(((m * nextX + c) - env.Y) / resY, 0) * resY);
          if (nextX != tmpPoint.X && nextY != tmpPoint.Y){
            // A Y jump of more than one cell between columns is split at its snapped midpoint,
            // with a vertical step in each of the two columns.
            if (Math.Abs(Math.Round((nextY - tmpPoint.Y) / resY, 0)) > 1.0){
              double tmpYMidPoint = env.Y + (Math.Round(((nextY + tmpPoint.Y) / 2 - env.Y) / resY, 0) * resY);
              path.Add(new Point(tmpPoint.X, tmpYMidPoint));
              path.Add(new Point(nextX, tmpYMidPoint));
            }else if (Math.Sign(tmpPoint.X - nextX) > 0){
              path.Add(new Point(nextX, tmpPoint.Y));
            }else{
              path.Add(new Point(tmpPoint.X, nextY));
            }
          }
          path.Add(new Point(nextX, nextY));
          tmpPoint = new Point(nextX, nextY);
        }
      }

      // The last grid column is joined to point2 by the same corner rules, so the staircase ends
      // exactly at point2.
      if (point2.X != tmpPoint.X && point2.Y != tmpPoint.Y){
        if (Math.Abs(Math.Round((point2.Y - tmpPoint.Y) / resY, 0)) > 1.0){
          double tmpYMidPoint = env.Y + (Math.Round(((point2.Y + tmpPoint.Y) / 2 - env.Y) / resY, 0) * resY);
          path.Add(new Point(tmpPoint.X, tmpYMidPoint));
          path.Add(new Point(point2.X, tmpYMidPoint));
        }else if (Math.Sign(tmpPoint.X - point2.X) > 0){
          path.Add(new Point(point2.X, tmpPoint.Y));
        }else{
          path.Add(new Point(tmpPoint.X, point2.Y));
        }
      }

      path.Add(point2);
      // Runs of points along one straight line are merged, leaving only the corners.
      return LineSimplifier.RemoveColinearPointsFromLine(path);
    }
    #endregion

    /// <summary>
    /// Called after the zone changes. Forgetting the extent stops the next fetch from being skipped
    /// as unchanged, and the old tiles are removed straight away.
    /// </summary>
    internal void RedrawSatelliteNewUtmZone()
    {
      SatImageExtent = Rect.Empty;
      SatelliteLayers.Clear();
      SatelliteImageryThrottle.Kick();
    }

    public class OnMouseUpOrDownEventArgs : EventArgs
    {
      public Point location_Real;
      public Point location_Pixel;
      public MouseButtonEventArgs MouseEventArgs;
    }

    public class OnMouseMoveEventArgs : EventArgs
    {
      public Point location_Real;
      public Point location_Pixel;
      public MouseEventArgs MouseEventArgs;
    }

    public class OnMouseWheelEventArgs : EventArgs
    {
      public Point location_Real;
      public Point location_Pixel;
      public int Delta;
      public bool Flag;
    }

    /// <summary>
    /// Shared payload for every inspection. By default a new inspection replaces previous
    /// selections and inspects inside the polygon; holding Ctrl clears ClearPreviousSelections.
    /// </summary>
    public class OnInspectEventArgs : EventArgs
    {
      public Point location_Real;
      public Point location_Pixel;
      public Rect Rectangle_Real;
      public double Heading;
      public bool SelectToHere;
      public MouseEventArgs MouseArgs;
      /// <summary>
      /// The default value matches the point tool. Every other tool overwrites it.
      /// </summary>
      public string InspectionType = "InspectPoint";
      public ShapePolyLine Polygon = new ShapePolyLine();
      public bool ClearPreviousSelections = true;
      public bool InspectInside = true;
    }

    /// <summary>
    /// PressedButton is filled only by the paint and eyedropper tools, and ModifierKeysKeyDown only
    /// by the magic wand.
    /// </summary>
    public class OnPointPickedEventArgs : EventArgs
    {
      public Point location_Real;
      public MouseButton PressedButton;
      public ModifierKeys ModifierKeysKeyDown;
    }

    /// <summary>
    /// Rectangle stays Empty unless the box tool fills it.
    /// </summary>
    public class OnRectangleAreaSelectedEventArgs : EventArgs
    {
      public MouseButton PressedButton;
      public ModifierKeys ModifierKeysKeyDown;
      public Rect Rectangle = Rect.Empty;
    }

    /// <summary>
    /// The boundary list is the tool's own list, passed as is, and is not closed with a repeated
    /// first point.
    /// </summary>
    public class OnPolygonAreaSelectedEventArgs : EventArgs
    {
      public MouseButton PressedButton;
      public ModifierKeys ModifierKeysKeyDown;
      public List<Point> Boundary = new List<Point>();
    }

    /// <summary>
    /// Path holds one list of points per boundary, as stored by the vector layer.
    /// </summary>
    public class OnDrawPathChangedEventArgs : EventArgs
    {
      public MouseButton PressedButton;
      public ModifierKeys ModifierKeysKeyDown;
      public List<List<Point>> Path = new List<List<Point>>();
    }
  }
}
