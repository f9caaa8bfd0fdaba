/*
 * Supplies two WPF value converters and a map editor for a layer of labelled point symbols. EnumTo
 * maps an enum value to and from an integer index, and ShapePointTo renders a 16x16 preview bitmap
 * of one point symbol. PointOverlayEditor keeps three index-aligned lists (draggable nodes, label
 * texts and symbol shapes) matched to the layer's Items, and Update rewrites them whenever Items,
 * SelectedItem or a watched property of the selected item changes. Node mouse handlers drag,
 * select or right-click-delete points, while a map or shape click in Create mode adds one point
 * through a command.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlOverlays.Models;
using CommonWindows.Extensions;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ControlOverlays
{
  /// <summary>
  /// Converts between an enum value and an integer index, clamping on the way back.
  /// </summary>
  public class EnumTo : IValueConverter
  {
    /// <summary>
    /// Shared instance, so bindings can reference the converter without creating their own.
    /// </summary>
    public static EnumTo Index = new EnumTo();
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var t = value.GetType();
      if (!Enum.IsDefined(t, value)) return 0; // error
      var idx = Enum.GetValues(t);
      var s = value.ToString();
      int i = -1;
      // Looks up names by underlying numbers 0 to Length-1, so the result is the value's number
      // when that number falls in this range. For A=0, B=1, C=2, the value C matches at k=2 and
      // gives 2. A value whose number is outside the range returns -1.
      for (int k = 0; k < idx.Length; k++)
      {
        if (Enum.GetName(t, k) == s)
        {
          i = k;
          break;
        }
      }
      return i;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var idx = Enum.GetValues(targetType);
      if (value is int)
      {
        var v = (int)value;
        // Clamps the index into the enum's range, so for a three-member enum 5 becomes 2 and -1
        // becomes 0, before looking up the name for that number.
        if (v < 0) v = 0;
        if (v >= idx.Length) v = idx.Length - 1;
        return Enum.Parse(targetType, Enum.GetName(targetType, v));
      }
      // A non-int value gives PointTypes.Plus whatever the target type is.
      return PointTypes.Plus;
    }
  }

  /// <summary>
  /// Builds a preview image from the bound symbol size in points (values[0], default 8) and fill
  /// colour (values[1], default white), with the symbol type named by the string parameter.
  /// </summary>
  public class ShapePointTo : IMultiValueConverter
  {
    public static ShapePointTo Image = new ShapePointTo();
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      double size = 8;
      if (values[0] is double)
      {
        size = (double)values[0];
      }
      Color colorFill = Colors.White;
      if (values[1] is Color)
      {
        colorFill = (Color)values[1];
      }
      PointTypes pointType = PointTypes.Plus;
      if (parameter is string)
      {
        Enum.TryParse((string)parameter, out pointType);
      }
      ShapePoint btn = new ShapePoint(pointType, OverlayEditor.PointsToUnits(size), colorFill);
      var path = new System.Windows.Shapes.Path
      {
        Fill = new SolidColorBrush(colorFill),
        Stroke = Brushes.Black,
        StrokeThickness = 0.8
      };
      // OT symbols draw their outline in the fill colour at a fifth of the size, e.g. size 8 gives
      // a 1.6 stroke.
      if (btn.PointType == PointTypes.MinusOT || btn.PointType == PointTypes.PlusOT)
      {
        path.Stroke = path.Fill;
        path.StrokeThickness = size / 5;
      }

      // Centres the geometry at (8,8), the middle of the 16x16 bitmap rendered below.
      path.Data = btn.GetGeometry(new Point(8, 8));
      var cnv = new Canvas
      {
        SnapsToDevicePixels = true,
        Children = { path }
      };
      return cnv.RenderToBitmap(new Size(16, 16));
    }

    /// <summary>
    /// One-way converter: there is no conversion back.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
      return null;
    }
  }
  public class PointOverlayEditor : OverlayEditor
  {
    #region -------------------------------- Constructors --------------------------------
    public PointOverlayEditor(Mapper.MapControl mapper, PointOverlay layer)
      : base(mapper, layer)
    {
    }
    #endregion

    #region -------------------------------- Fields --------------------------------
    /// <summary>
    /// Set when a right-click deletes a node, so the mouse-up that follows skips the node whose
    /// index is no longer in Items.
    /// </summary>
    private bool _ignoreNodeMouseUp;
    #endregion

    #region -------------------------------- Properties --------------------------------

    /// <summary>
    /// Null when Layer is not a PointOverlay.
    /// </summary>
    private PointOverlay _layer
    {
      get
      {
        return Layer as PointOverlay;
      }
    }

    public WindowPointLabelControls _ControlWindow
    {
      get { return wx as WindowPointLabelControls; }
      set { wx = value; }
    }

    /// <summary>
    /// These three lists are created on first use, and entry i of each belongs to _layer.Items[i];
    /// updateShapesCount keeps their lengths equal to the item count.
    /// </summary>
    private NodeList _locationNodes_;
    private NodeList _locationNodes
    {
      get
      {
        if (_locationNodes_ == null)
          _locationNodes_ = new NodeList(Layer.MapperId);
        return _locationNodes_;
      }
    }

    private ShapeList _symbolShapes_;
    private ShapeList _symbolShapes
    {
      get
      {
        if (_symbolShapes_ == null)
          _symbolShapes_ = new ShapeList();
        return _symbolShapes_;
      }
    }

    private TextList _labelTexts_;
    private TextList _labelTexts
    {
      get
      {
        if (_labelTexts_ == null)
          _labelTexts_ = new TextList();
        return _labelTexts_;
      }
    }

    public override MappingCursorType CreateCursor
    {
      get { return MappingCursorType.PickPoint; }
    }
    #endregion

    #region -------------------------------- Methods --------------------------------

    #region Mouse Events
    /// <summary>
    /// Right-click deletes the point unless it is the last one, which beeps instead. Left-click
    /// records the start location for undo and selects the point.
    /// </summary>
    protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
    {
      _ignoreNodeMouseUp = false;

      // get selected node
      string nodeName = dragData.Key;
      int nodeIdx = _locationNodes.GetIndexByName(nodeName);

      if (Mouse.RightButton == MouseButtonState.Pressed)
      {
        // right click > delete node
        if (_layer.Items.Count > 1)
        {
          _ignoreNodeMouseUp = true; // node will no longer be defined, ignore mouseup event
          var data = Tuple.Create(_layer, nodeIdx);
          Commands.DeletePoint.Execute(data, MapControl);
        }
        else
          Beeper.Beep(800, 200);
      }
      else
      {
        // left click
        base.MapControl_DraggablePointMouseDown(sender, dragData);

        // save reference point
        try
        {
          var point = _layer.Items[nodeIdx];
          DragUndoPoint = point.Location;

          // make this point selected
          _layer.SelectedItem = point;
        }
        catch (ArgumentOutOfRangeException ex)
        {
          // Reached when the node name resolves to an index outside Items, and records both counts
          // with the exception.
          Telemetry.TrackException(ex, true,
            ("_locationNodes count", _locationNodes_?.Count.ToString() ?? "NULL"),
            ("Layer items count", _layer?.Items?.Count.ToString() ?? "NULL")
          );
        }
      }
    }

    /// <summary>
    /// Moves the point on every drag step, passing true, while mouse-up passes false for the final
    /// position.
    /// </summary>
    protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      base.MapControl_DraggablePointDraggedEvent(sender, dragData);

      // get selected node
      Point point = dragData.Value;
      string nodeName = dragData.Key;
      int nodeIdx = _locationNodes.GetIndexByName(nodeName);
      MoveVertex(nodeIdx, point.X, point.Y, true);
    }

    protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      if (_ignoreNodeMouseUp)
      {
        _ignoreNodeMouseUp = false;
        return;
      }

      base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

      // check this node was ever dragged
      if (!WasNodeDragged) return;

      // get selected node
      Point point = dragData.Value;
      string nodeName = dragData.Key;
      int nodeIdx = _locationNodes.GetIndexByName(nodeName);
      MoveVertex(nodeIdx, point.X, point.Y, false);
    }

    protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
    {
      // ignore if not in create mode
      if (EditMode != OverlayEditMode.Create) return;
      // Only the first create step accepts a click, so the map position is taken directly from the
      // event.
      if (CreateState != 0) return;

      var m = e.location_Real;
      processMouseDown(m);
    }
    protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
    {
      // ignore if not in create mode
      if (EditMode != OverlayEditMode.Create) return;

      // Clicks that land on a shape arrive in pixels and are converted to real map coordinates
      // before adding the point.
      Point pt = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
      processMouseDown(pt);

    }
    /// <summary>
    /// A right-click clears the editor's map layers. A left-click first leaves Create mode, so only
    /// one point is added per create. It then adds the point with elevation 0 if the map gives none
    /// and with the default text "Label", and executes CreatePoint on the layer.
    /// </summary>
    private void processMouseDown(Point geoLocation)
    {
      // mouse clicked on map, draw new point
      if (Mouse.RightButton == MouseButtonState.Pressed)
        // right click - cancel
        Clear();
      else
      {
        // left click - continue
        EditMode = OverlayEditMode.None;

        // get elevation from back map
        var elev = _layer.GetElevation(geoLocation);

        // add point at mouse location
        _layer.AddItem(geoLocation, elev ?? 0, "Label");

        Commands.CreatePoint.Execute(_layer, MapControl);
      }
    }
    protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
    {
    }

    #endregion

    public override void Update()
    {
      // Resizes the three lists first, so the indexes used below exist for every item.
      updateShapesCount();

      for (int collectionIdx = 0; collectionIdx < _layer.Items.Count; collectionIdx++)
      {
        PointLabel pointLabel = _layer.Items[collectionIdx];
        DraggablePoint node = _locationNodes[collectionIdx];
        node.CenterUtm = pointLabel.Location;

        // determine node fill color
        node.FillColor = pointLabel == _layer.SelectedItem ? NODE_COLOR : NODE_COLOR_INACTIVE;


        // update text value
        ShapeText text = _labelTexts[collectionIdx];
        text.Text = pointLabel.Label;
        text.Location = pointLabel.Location;
        text.TextAngle = pointLabel.TextRotation;
        text.OffsetAngle = 90;
        text.Size = OverlayEditor.PointsToUnits(pointLabel.TextSize);
        // Pushes the label clear of the symbol: half the text height plus half the symbol size
        // plus 4, e.g. text 12 and symbol 8 in units gives 6 + 4 + 4 = 14.
        text.Offset = text.Size / 2 + OverlayEditor.PointsToUnits(pointLabel.SymbolSize) / 2 + 4;
        // update shape
        var shape = _symbolShapes[collectionIdx] as ShapePoint;
        shape.Center = pointLabel.Location;
        shape.FillColor = pointLabel.SymbolColor;
        shape.PointType = pointLabel.Symbol;
        shape.Size = OverlayEditor.PointsToUnits(pointLabel.SymbolSize);
        // Symbols of 3 points or less get no outline.
        shape.LineThickness = pointLabel.SymbolSize <= 3 ? 0 : 0.5;
      }

      // update on map
      MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_locationNodes.GetList()));
      MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>(_labelTexts.GetList()));
      MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_symbolShapes.GetList()));

      // set visibility
      if (EditMode != OverlayEditMode.Edit)
        MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

      // set z indexes
      SetZIndex(ZIndex);

      // Skips thumbnail regeneration while a node is being dragged, and in the print editor.
      if (!_isPrintEditor && !IsDraggingNode)
        _layer.UpdateThumbview();
    }
    /// <summary>
    /// Draws labels lowest, symbols above them and the draggable nodes on top.
    /// </summary>
    protected override void SetZIndex(int zIndex)
    {
      MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
      MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
      MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
    }
    /// <summary>
    /// Adds or removes list entries until all three lists match the item count.
    /// </summary>
    private void updateShapesCount()
    {
      // clear old lines
      int totalNodeCount = _layer.Items.Count;

      // if fewer shapes were requested, remove old lines from map
      if (_locationNodes.Count > totalNodeCount)
      {
        // Passes the surplus count, e.g. 5 entries and 3 items gives 2, then clears the map layers
        // so Update can redraw them from the shortened lists.
        _locationNodes.Remove(_locationNodes.Count - totalNodeCount);
        _labelTexts.Remove(_labelTexts.Count - totalNodeCount);
        _symbolShapes.Remove(_symbolShapes.Count - totalNodeCount);
        Clear();
      }

      // if more shapes are requested, add them
      while (_locationNodes.Count < totalNodeCount)
      {
        _locationNodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12, "Click and drag (right-click to delete)");
        // Each new text and symbol gets a z index one above the current list length.
        _labelTexts.Add("", Colors.Black, size: 12, z_index: _labelTexts.Count + 1);
        _symbolShapes.AddPoint(_symbolShapes.Count + 1);
      }
    }

    /// <summary>
    /// Removes the node layer and both shape layers from the map.
    /// </summary>
    public override void Clear()
    {
      MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
      MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
      MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
    }

    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      // check base class for updates
      base.OnLayerPropertyChanged(sender, args);

      switch (args.PropertyName)
      {
        case nameof(_layer.Items):
          {
            Update();
            break;
          }
        case nameof(_layer.SelectedItem):
          {
            // Hands the new selection to the control window and subscribes to its changes. The
            // previous selection is unsubscribed by its own handler on its next change.
            if (_ControlWindow != null) _ControlWindow.PointLabel = _layer.SelectedItem;
            if (_layer.SelectedItem != null)
            {
              _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;
            }

            Update();
            break;
          }
      }
    }

    /// <summary>
    /// Removes itself from a point the first time that point changes after it is no longer
    /// selected; otherwise redraws on changes to location, text or symbol.
    /// </summary>
    private void selectedItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender is PointLabel pt)
      {
        // unsubscribe when no longer active pointlabel
        if (_layer.SelectedItem != pt)
        {
          pt.PropertyChanged -= selectedItem_PropertyChanged;
          return;
        }
        // active pointlabel changed
        switch (e.PropertyName)
        {
          case nameof(pt.Location):
          case nameof(pt.TextSize):
          case nameof(pt.TextFont):
          case nameof(pt.Label):
          case nameof(pt.Symbol):
          case nameof(pt.SymbolSize):
          case nameof(pt.SymbolColor):
            Update();
            break;
        }
      }
    }

    public override Window CreateControlWindow()
    {
      // check if a focus location was given
      Point utmPoint;
      // With a focus location and at least two points, the point nearest that location becomes
      // selected, measured by straight-line distance.
      if (OpenFocusLocation is { } fl)
      {
        utmPoint = fl;
        // select closest pt
        if (_layer.Items.Count >= 2)
          _layer.SelectedItem = _layer.Items.MinItem(p => (p.Location - utmPoint).Length).Item1;
      }

      if (_layer.SelectedItem != null)
      {
        _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;
      }

      // The window is built for the layer's UTM zone and shows the selected point. Its owner is
      // ParentWindow only if that is a Window, otherwise null.
      var w = new WindowPointLabelControls(_layer.UtmZone, _layer.UtmNs)
      {
        PointLabel = _layer.SelectedItem,
        Owner = ParentWindow as Window
      };

      return w;

    }
    #endregion
  }
}
