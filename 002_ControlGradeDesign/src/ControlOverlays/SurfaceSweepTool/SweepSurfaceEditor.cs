/*
 * Edits sweep-line designs on a map. Mouse handlers on draggable points and on the map insert,
 * move, append and delete vertices of the selected sweep line through undoable commands. Drawing
 * methods render vertex markers, line names, guide lines, profile ticks and the line paths.
 * Changes to the overlay, its sweep lines or the selected line lead to Update, mostly through a
 * throttle; Update redraws and, when auto-update is on and no drag or apply is running, recomputes
 * the design. ApplyDesign clones and simplifies each line, carves the clones into a copy of the
 * source raster on a worker task, and writes per-line earthwork and per-point statistics back onto
 * the original lines through each clone's Tag. The result is shown as a temporary design elevation
 * layer, with an optional cut/fill bitmap, which PersistChangesAsync later makes permanent or
 * DeleteDesignedSurfaces removes.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Xml.Serialization;
using CommonWindows.HelperCode;
using ScriptableActions;

namespace ControlOverlays.SurfaceSweepTool
{
  /// <summary>
  /// Editor for one SweepSurfaceOverlay, reached through _data; the overrides below hook the base
  /// class's map mouse, edit-mode, z-index and activation handlers.
  /// </summary>
  public class SweepSurfaceEditor : OverlayEditor
  {
    /// <summary>
    /// Name of the raster layer that holds the cut/fill preview; it is deleted before every redraw,
    /// so at most one such layer is on the map.
    /// </summary>
    public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

    /// <summary>
    /// Markers for the selected line's vertices, kept between redraws so existing markers can be
    /// moved in place; null forces drawDragPoints to rebuild the list.
    /// </summary>
    List<DraggablePoint> _listOfDragPoints
    {
      get;
      set;
    }
    /// <summary>
    /// One polyline shape per sweep line, index-aligned with _data.SweepLines; drawDrainPaths
    /// recreates the array whenever the line count changes.
    /// </summary>
    Shapes.ShapePolyLine[] _drainPaths;

    /// <summary>
    /// Name of the hover marker; the mouse-down and mouse-up handlers recognise it by exact
    /// equality.
    /// </summary>
    private const string POTENTIAL_NODE_NAME = "DrainsPNode";
    private const string POTENTIAL_NODE_LAYER_NAME = "DrainsPotentialNode";
    /// <summary>
    /// Draggable points whose names start with this prefix or with GEOMETRY_POTENTIAL_NODE_NAME are
    /// ignored by all three drag handlers here.
    /// </summary>
    public static string GEOMETRY_NODE_PREXIF = "GNode";
    private const string GEOMETRY_POTENTIAL_NODE_NAME = "PNode";

    /// <summary>
    /// Nearest point on the selected line to the last mouse position, and the index of the segment
    /// it lies on; the index is -1 when the mouse was more than 100 units away.
    /// </summary>
    System.Windows.Point _potentialPoint;
    int _potentialPointIndex;
    /// <summary>
    /// Button state at the last mouse-down on a draggable point; mouse-up commits a move only when
    /// this was exactly LeftButton, so right-click deletions never also commit a move.
    /// </summary>
    MouseButtonType _lastDraggablePointMouseDownButton = MouseButtonType.None;

    private readonly bool _ignoreLayerPropertyChanges = false;

    /// <summary>
    /// Temporary elevation layer holding the latest preview raster; showPreviewLayer replaces it on
    /// every preview.
    /// </summary>
    public ElevationLayerVariables ActiveDesignSurface;

    /// <summary>
    /// Collapses bursts of change notifications into single Update calls; constructed with 50 in
    /// the constructor.
    /// </summary>
    private readonly DispatcherThrottle _throttle;

    /// <summary>
    /// Clones and results from the last ApplyDesign, kept index-aligned so statistics can be
    /// rebuilt when only the compaction ratio changes.
    /// </summary>
    private List<SweepLine> _applyLinesClone;
    private SweepDesignResult[] _applyResultsSummaries;

    public string activeDesignSurfaceNameOrId => ActiveDesignSurface?.NameOrId;

    /// <summary>
    /// True while no temporary created surface exists and the overlay has not been added to its own
    /// OverlayLayers collection, which PersistChangesAsync does.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    internal bool IsNewDesign => !_data.createdDesignSurfaces.Any(s => s.IsTemporaryLayer) && !_data.OverlayLayers.Contains(_data);

    /// <summary>
    /// Wires the throttle to Update, listens recursively to the sweep lines and their children, and
    /// subscribes to the selected line's own changes.
    /// </summary>
    public SweepSurfaceEditor(Mapper.MapControl mapper, SweepSurfaceOverlay layer) : base(mapper, layer)
    {
      _throttle = new DispatcherThrottle(50, _ => { Update(); });

      // Property paths containing ".SweepNode." or ".SweepBatter.", or ending in Distance,
      // Guidelines or .Count, schedule an Update; other paths, such as a name change, are ignored.
      var notified = new NotifyPropertyChangedRecursive<System.Collections.ObjectModel.ObservableCollection<SweepLineExtended>>(_data.SweepLines);
      notified.PropertyChangedRecursive += (s, propertyNames) =>
      {
        {
          if (propertyNames.Contains("." + nameof(MapLib.Design_Tools.SweepNode) + ".") || propertyNames.EndsWith("Distance") ||
            propertyNames.EndsWith(nameof(SweepLine.Guidelines)) ||
            propertyNames.Contains("." + nameof(SweepBatter) + "."))
            _throttle.Kick();
          else if (propertyNames.EndsWith(".Count"))
            _throttle.Kick();
        }
      };

      // Any change of IsDraggingNode cancels a running background apply, so a stale design does
      // not finish mid-drag.
      PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(IsDraggingNode))
          _data.BusyStatus.Cancel();
      };
      // Only the line selected at construction is subscribed here; later selections are subscribed
      // in OnLayerPropertyChanged.
      if (_data.SelectedSweepLine != null)
        _data.SelectedSweepLine.PropertyChanged += sweepLine_PropertyChanged;
    }

    /// <summary>
    /// Routes overlay property changes either to a throttled Update or to a statistics-only
    /// refresh.
    /// </summary>
    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (_ignoreLayerPropertyChanges)
        return;

      base.OnLayerPropertyChanged(sender, args);

      switch (args.PropertyName)
      {
        case nameof(SweepSurfaceOverlay.SelectedSweepLine):
          if (_data.SelectedSweepLine != null)
          {
            // Removing before adding keeps a single subscription when the same line is selected
            // again.
            _data.SelectedSweepLine.PropertyChanged -= sweepLine_PropertyChanged;
            _data.SelectedSweepLine.PropertyChanged += sweepLine_PropertyChanged;
          }
          _throttle.Kick();
          break;
        case nameof(SweepSurfaceOverlay.SelectedSurface):
          // Changes of SelectedSurface are ignored while IsApplyingUpdates is set, so an apply in
          // progress does not schedule another.
          if (!_data.IsApplyingUpdates)
            _throttle.Kick();
          break;
        case nameof(SweepSurfaceOverlay.CompactionRatio):
          // With a volumetric balance the ratio feeds the design itself and a full recompute is
          // scheduled; otherwise only statistics use it, so they are rebuilt from the cached
          // clones and results without re-running the design.
          if (_data.Balance.IsVolumetric)
            _throttle.Kick();
          else
            updateAllStats(_data.SelectedSurfaceRaster, _data.DesignRaster, _applyLinesClone, _applyResultsSummaries, _data.Balance.CompactionRatio, _data.Balance.ImportExportCubicMetersEffective);
          break;
        case nameof(SweepSurfaceOverlay.Balance):
        case nameof(SweepSurfaceOverlay.SweepLines):
          _throttle.Kick();
          break;
      }
    }

    private DraggablePoint _potentialNode_;
    /// <summary>
    /// Hover marker, created on first use and reused; mouse move only shifts its centre and
    /// republishes it.
    /// </summary>
    private DraggablePoint _potentialNode
    {
      get
      {
        if (_potentialNode_ == null)
        {
          _potentialNode_ = new DraggablePoint
          {
            CenterUtm = new Point(0, 0),
            DisplayName = false,
            PointName = POTENTIAL_NODE_NAME,
            PointToolTip = "Click to insert vertex at this location",
            DraggablePointType = DraggablePointTypes.Circle,
            FillColor = Colors.Red,
            PixelWidth = 10.5,
            PixelHeight = 10.5,
          };
        }
        return _potentialNode_;
      }
    }

    /// <summary>
    /// Null whenever Layer is not a SweepSurfaceOverlay.
    /// </summary>
    private SweepSurfaceOverlay _data => Layer as SweepSurfaceOverlay;

    [JsonIgnore, XmlIgnore]
    private bool _hasSentInsertionDiscrepancy = false;

    public bool IsDeleted
    {
      get; private set;
    }
    /// <summary>
    /// Records an undo step from geometryStateOld to the overlay's current geometry state; callers
    /// must capture the old state before mutating.
    /// </summary>
    internal void PushChangeToUndoStack(GeometryState geometryStateOld)
    {
      Commands.UpdateGeometryParameters.Execute(
         Tuple.Create(
            (LayerVariables)_data,
            geometryStateOld,
            _data.GetGeometryState()
         ), MapControl
      );
    }

    /// <summary>
    /// Left-click on the hover marker inserts a vertex; right-click on a vertex marker deletes it;
    /// left-click on a vertex marker starts a drag.
    /// </summary>
    protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
    {
      // Editing needs a source raster to design against; without one the click is refused with a
      // message.
      if (_data.SelectedSurfaceRaster == null)
      {
        MessageBoxHelper.ShowNonblocking("Unable to modify the path when there aren't any surfaces active. (other than the one output by this tool)");
        return;
      }
      if (dragData.Key.StartsWith(GEOMETRY_NODE_PREXIF) || dragData.Key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
        return;

      _lastDraggablePointMouseDownButton = MouseHelpers.PressedMouseButtons;
      if (dragData.Key == POTENTIAL_NODE_NAME)
      {
        if (MouseHelpers.IsOnlyLeftPressed)
        {
          // Converts the segment index within the selected line into an index over all lines'
          // vertices, which the vertex commands expect.
          int insertPointIndex = _data.GetTotalPointIndex(_potentialPointIndex, _data.SelectedSweepLine);

          if(!_hasSentInsertionDiscrepancy)
          {
            _hasSentInsertionDiscrepancy = true;

            try
            {
              var leadPoint = _data.Vertices[insertPointIndex];
              // The trailing point is clamped to the last vertex so an insert after the final
              // vertex still has a second point to measure against.
              var trailingPoint = _data.Vertices[Math.Min(_data.VertexCount - 1, insertPointIndex + 1)];
              var insertDist = PolyLineUtils.DistanceOfPointToLineSquared(leadPoint, trailingPoint, _potentialPoint);

              //make sure insert point isn't soo far away from segment and add it as a discrepancy
              //put here instead of after insertion, since we'd need the bigger insertIndex values before the insertion count 
              //shifts the index potentially, and it may be impossible to ponder exactly which point the user wanted to add to
              if(insertDist>(50*50))
              {
                CommonLib.Telemetry.Warn("Inserting a point when click was far away from insert position",
                         ("DistanceMeters", $"{Math.Sqrt(insertDist)}"),
                         ("Insert point", $"{_potentialPoint.X}\t{_potentialPoint.Y}"),
                         ("Point1", $"{leadPoint.X}\t{leadPoint.Y}"),
                         ("Point2", $"{trailingPoint.X}\t{trailingPoint.Y}"),
                         ("Cached index", $"{_potentialPointIndex}"),
                         ("Sweep line count", $"{_data.SweepLines.Count}"),
                         ("Selected sweep line index", $"{_data.SweepLines.IndexOf(_data.SelectedSweepLine)}"),
                         ("Selected sweep line count", $"{_data.SelectedSweepLine.Points.Count()}"),
                         ("Intended Insertion Index", $"{insertPointIndex}"),
                         ("VertexCount", $"{_data.VertexCount}")
                );
              }
            }
            catch (Exception)
            {
              //ignore any sort of error that will happen with index out of range or such
            }
          }

          // Passing insertPointIndex and insertPointIndex + 1 places the new vertex between the
          // two ends of the hovered segment.
          var textArgs = Tuple.Create(
             (LayerVariables)_data,
             insertPointIndex,
             insertPointIndex + 1,
             _potentialPoint
          );
          Commands.InsertVertex.Execute(textArgs, MapControl);
        }
      }
      else
      {
        if (string.IsNullOrWhiteSpace(dragData.Key))
          throw new ArgumentException("point name can't be null or empty.", nameof(dragData.Key));
        // Vertex markers are named by ABCPointNames.IndexToName in drawDragPoints; this decodes
        // the index, and names outside the selected line's range are ignored.
        int index = ABCPointNames.NameToIndex(dragData.Key);
        if (index < 0 || index >= _data.SelectedSweepLine.Points.Count())
          return;

        // Only a right button pressed alone deletes; the line must keep at least two points, so at
        // two or fewer the request beeps instead.
        if (MouseHelpers.PressedMouseButtons == MouseButtonType.RightButton)
        {
          if (_data.SelectedSweepLine.Points.Count() <= 2)
            Beeper.Beep(470, 100);
          else
          {
            int vertexIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);
            Commands.DeleteVertex.Execute(Tuple.Create((LayerVariables)_data, vertexIndex), MapControl);
          }
          return;
        }
        else
        {
          base.MapControl_DraggablePointMouseDown(sender, dragData);
          // Stores the vertex's position before the drag so the move can be undone.
          DragUndoPoint = _data.SelectedSweepLine.Points.ElementAt(index).ToPoint();
        }
      }
    }

    /// <summary>
    /// Moves the vertex live while it is dragged, passing true to MoveVertex; the mouse-up handler
    /// repeats the move with false.
    /// </summary>
    protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      if (dragData.Key.StartsWith(GEOMETRY_NODE_PREXIF) || dragData.Key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
        return;

      Point e = dragData.Value;
      if (string.IsNullOrWhiteSpace(dragData.Key))
        throw new ArgumentException("point name can't be null or empty..", nameof(dragData.Key));
      int index = ABCPointNames.NameToIndex(dragData.Key);

      if (index < 0)
        return;

      int pointIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);
      MoveVertex(pointIndex, e.X, e.Y, true);
    }

    /// <summary>
    /// Ends a left-button drag by re-applying the vertex's final position with false; hover-marker
    /// clicks and non-left presses end here with nothing to do.
    /// </summary>
    protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      if (dragData.Key.StartsWith(GEOMETRY_NODE_PREXIF) || dragData.Key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
        return;

      if (dragData.Key == POTENTIAL_NODE_NAME)
      {
        // nothing to do
        return;
      }
      else if (_lastDraggablePointMouseDownButton != MouseButtonType.LeftButton)
      {
        return;
      }

      base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

      if (string.IsNullOrWhiteSpace(dragData.Key))
        throw new ArgumentException("point name can't be null or empty...", nameof(dragData.Key));
      int index = ABCPointNames.NameToIndex(dragData.Key);
      if (index < 0)
        return;
      if (index > _data.SelectedSweepLine.Points.Count())
        throw new IndexOutOfRangeException("Unable to drag the point to move. There might have been some issue drawing the points on screen. Try closing the drain designer and opening it again");
      int vertexIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);

      // The final position is read back from the line's own points rather than from dragData.
      var newPt = _data.SelectedSweepLine.Points.ElementAt(index);
      MoveVertex(vertexIndex, newPt.X, newPt.Y, false);
    }

    /// <summary>
    /// A click on the map adds a vertex: with Shift held it prepends to the selected line,
    /// otherwise it appends through AddVertex.
    /// </summary>
    protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
    {
      if (EditMode == OverlayEditMode.None || !MouseHelpers.IsOnlyLeftPressed)
        return;

      Point dragPoint = e.location_Real;

      if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) && _data.SelectedSweepLine.Points.Any())
      {
        //add a point to the beginning of the drain
        if (_data.SelectedSurface.GetElevation(dragPoint) != null)
        {
          // Index of the first vertex of the selected line; passing it as both indices inserts
          // before that vertex.
          int insertPointIndex = _data.GetTotalPointIndex(0, _data.SelectedSweepLine);
          var textArgs = Tuple.Create(
             (LayerVariables)_data,
             insertPointIndex,
             insertPointIndex,
              dragPoint
          );
          Commands.InsertVertex.Execute(textArgs, MapControl);
        }
        else
        {
          Beeper.Beep(470, 100);
        }
      }
      else
      {
        //add a point to the end of the drain
        int sweepLineIndex = _data.SweepLines.IndexOf(_data.SelectedSweepLine);
        var textArgs = Tuple.Create(
           (LayerVariables)_data,
           dragPoint,
           sweepLineIndex
        );
        Commands.AddVertex.Execute(textArgs, MapControl);
      }
    }

    /// <summary>
    /// Shows the hover marker at the nearest point of the selected line while the mouse is within
    /// 100 units of it, and hides it otherwise.
    /// </summary>
    protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
    {
      //show semi transparent potential node when mouse is near drain path
      if (_data.SelectedSweepLine == null || EditMode == OverlayEditMode.None)
        return;

      Point dragPoint = e.location_Real;

      // Refreshes the Shift-dependent cursor on every move, since key events alone miss Shift
      // changes made while the map lacks focus.
      updateCursor(null, null);

      Point nearestPoint = PolyLineUtils.GetNearestPointAndSegmentOnLine(_data.SelectedSweepLine.Points2D.ToList(), dragPoint, out int potentialPointIndex).Item1;

      var dist = (nearestPoint - dragPoint).Length;
      // Reset first so a stale segment index never survives a move that lands out of range.
      _potentialPointIndex = -1;
      if (dist <= 100)
      {
        _potentialNode.CenterUtm = nearestPoint;
        MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode });
        _potentialPoint = nearestPoint;
        _potentialPointIndex = potentialPointIndex;
        MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 1);
        // Keeps the hover marker above the overlay's own layers.
        MapControl.SetLayerZIndex(POTENTIAL_NODE_LAYER_NAME, ZIndex + 1);
      }
      else
      {
        MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
      }
    }

    /// <summary>
    /// Hides the hover marker when the mouse leaves the map.
    /// </summary>
    protected override void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e)
    {
      MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
    }


    /// <summary>
    /// Replacing the selected line's Points calls Update directly, bypassing the throttle.
    /// </summary>
    private void sweepLine_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(SweepLine.Points))
        Update();
    }

    /// <summary>
    /// Removes every layer and then redraws, unless wx is set and is not an active
    /// WindowSweepSurface.
    /// </summary>
    protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
    {
      Clear();
      if (wx == null || (wx as WindowSweepSurface).IsActive == true)
        Update();
    }

    /// <summary>
    /// When opened at a map point with two or more lines, selects the line nearest that point
    /// before creating the window bound to the overlay.
    /// </summary>
    public override Window CreateControlWindow()
    {
      if(OpenFocusLocation is Point utmPoint)
      {
        if (_data.SweepLines.Count >= 2)
          _data.SelectedSweepLine = _data.SweepLines.MinItem(L => PolyLineUtils.DistanceToLine(L.Points2D, utmPoint)).Item1;
      }
      return new WindowSweepSurface
      {
        DataContext = Layer,
        Owner = ParentWindow
      };
    }

    /// <summary>
    /// Leaving edit mode makes Update delete the editing layers and keep only the line paths.
    /// </summary>
    public void StopEditingDrain()
    {
      EditMode = OverlayEditMode.None;
      Update();
    }

    /// <summary>
    /// Refreshes the design or marks it stale, then redraws; the background apply is started
    /// without being awaited.
    /// </summary>
    public override void Update()
    {
      if (IsDeleted)
        return;
      if (!_isPrintEditor && !IsThumbviewEditor)
        _data.UpdateThumbview();
      // Recompute only when auto-update is on, no apply is running and no node is being dragged;
      // otherwise the overlay is just flagged as needing an update.
      if (_data.AutoUpdateChanges && !_data.IsApplyingUpdates && !IsDraggingNode)
        ApplyDesignAsync(showBusyIndicator: false);
      else 
        _data.RefreshRequiresUpdate();

      // Map drawing is skipped in unit tests, which use only the design computation.
      if (!IsInUnitTest)
      { 
        if (EditMode != OverlayEditMode.None)
        {
          drawSweepLineNames();
          drawDragPoints();
          drawGuideLines();
          drawSweepProfileLocations();
        }
        else
        {
          MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
          MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
          MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
          MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
          _listOfDragPoints = null;
        }
        // Line paths are drawn in every edit mode, including None.
        drawDrainPaths();
      }
    }

    /// <summary>
    /// Removes every map layer this editor owns plus the cut/fill raster; nulling the caches makes
    /// the next draw recreate markers and shapes.
    /// </summary>
    public override void Clear()
    {
      MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
      MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
      MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
      MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
      MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
      _listOfDragPoints = null;
      _drainPaths = null;
      DeleteCutFillSurface();
    }
    /// <summary>
    /// Draws each profile as a short line across its sweep line at the profile's distance, spanning
    /// the profile's node offsets; the selected profile gets a black outline.
    /// </summary>
    private void drawSweepProfileLocations()
    {
      if (MapControl.CoordinateConverter == null)
        return;

      List<IShape> shapes = new List<IShape>();
      int iLabel = 0;

      // The tick base is 30 pixels in map units, truncated to an integer and floored at 2; for
      // example 1.4 units becomes 1 and then 2.
      int profileWidth = (int)MapControl.CoordinateConverter.PixelToReal_Size(new System.Windows.Size(30, 0)).Width;
      profileWidth = profileWidth < 2 ? 2 : profileWidth;

      foreach (var path in _data.SweepLines)
      {
        // Lines with fewer than two points, and profiles with no nodes, a negative distance or a
        // distance past the line's end, are skipped.
        if (path.Points.CountIsLesserThan(2))
          continue;

        var points = path.Points2D;
        var pathLength = PolyLineUtils.LengthOfPolyline(points);

        foreach (var profile in path.Profiles)
        {
          if (profile.Nodes.Count == 0)
            continue;

          if (profile.Distance < 0)
            continue;

          if (pathLength < profile.Distance)
            continue;

          // The span runs from the smaller of the first node's X and 0 to the larger of the last
          // node's X and 0, so the tick always crosses the line; nodes at X 3 to 8 give a span of
          // 0 to 8.
          var pointMin = profile.Nodes.First().X < 0 ? profile.Nodes.First().X : 0;
          var pointMax = profile.Nodes.Last().X > 0 ? profile.Nodes.Last().X : 0;
          // Two points half a width either side of the profile are rotated 90 degrees about their
          // midpoint; the bearing between them is perpendicular to the line there, and the tick is
          // then laid out from the on-line point along that bearing.
          var rat1 = PolyLineUtils.PointAtDistanceAlongLine(points, profile.Distance + profileWidth / 2);
          var rat0 = PolyLineUtils.PointAtDistanceAlongInfiniteLine(points, profile.Distance - profileWidth / 2);
          var pmid = ((rat0.ToVector() + rat1.ToVector()) / 2).ToPoint();
          var pmidNoRot = PolyLineUtils.PointAtDistanceAlongInfiniteLine(points, profile.Distance - 0);
          rat1 = GeoCalcs.RotatePointAroundPoint(rat1, pmid, 90);
          rat0 = GeoCalcs.RotatePointAroundPoint(rat0, pmid, 90);

          var pointStart = rat1;
          var pointEnd = rat0;
          var bear = GeoCalcs.Points2Bearing(pointStart, pointEnd);
          pointStart = GeoCalcs.MovePoint(pmidNoRot, bear, pointMin);
          pointEnd = GeoCalcs.MovePoint(pmidNoRot, bear, pointMax);
          // The thicker black highlight is added before the yellow line so it sits beneath it.
          if (path == _data.SelectedSweepLine && profile == path.SelectedSweepProfile)
            shapes.Add(new ShapeLine(pointStart, pointEnd, Colors.Black, 4, DashStyles.Solid, lineCap: PenLineCap.Square, name: "profile" + profile.Name + "highlight", iLabel++));
          shapes.Add(new ShapeLine(pointStart, pointEnd, Colors.Yellow, 2, DashStyles.Solid, PenLineCap.Flat, "profile" + profile.Name, iLabel++));
        }
      }
      MapControl.SetInteractiveShapes(MapperLayerNameShapes2, shapes);
      SetZIndex(ZIndex);
    }

    /// <summary>
    /// Replaces the previous guides overlay with one built from the current guidelines.
    /// </summary>
    internal void drawGuideLines()
    {
      removeGuidesLayerIfSameName();
      var polyline = makeVerticalGuidePolyline();
      trySetGuidesLayer(polyline);
    }

    private PolylineOverlay _guidesLayer { get; set; }
    private string _guidesLayerDisplayName { get; set; }

    /// <summary>
    /// The old guides layer is removed only if its display name still matches the one recorded when
    /// it was inserted.
    /// </summary>
    private void removeGuidesLayerIfSameName()
    {
      if (_guidesLayer != null && _guidesLayer.DisplayName == _guidesLayerDisplayName)
      {
        _data.OverlayLayers.Remove(_guidesLayer);
        _data.createdDesignSurfaces.Remove(_guidesLayer);
      }

      _guidesLayer = null;
      _guidesLayerDisplayName = null;
    }
    /// <summary>
    /// A guides overlay needs more than one vertex; it is inserted at the front of OverlayLayers
    /// and tracked in createdDesignSurfaces so the delete and persist paths handle it.
    /// </summary>
    private void trySetGuidesLayer(PolylineOverlay polyline)
    {
      if (polyline is not null && polyline.VertexCount > 1)
      {
        _guidesLayer = polyline;
        _guidesLayerDisplayName = polyline.DisplayName;

        _data.OverlayLayers.Insert(0, polyline);
        _data.createdDesignSurfaces.Add(polyline);
      }
    }

    /// <summary>
    /// Gathers every guideline polyline of every sweep line into one temporary multi-line overlay;
    /// returns null when there are no lines, no guidelines or no vertices.
    /// </summary>
    public PolylineOverlay makeVerticalGuidePolyline()
    {
      if (_data.SweepLines == null)
        return null;

      PolylineOverlay poly = null;
      List<List<System.Windows.Point>> newLines = new List<List<System.Windows.Point>>();
      foreach (var line in _data.SweepLines)
      {
        var guides = line.GetGuidelines();

        newLines.AddAll(guides.Select(g => g.Item2));
      }
      if (newLines.Count == 0)
        return null;

      poly = new PolylineOverlay(newLines)
      {
        IsActive = true,
        IsTemporaryLayer = true,
        ShowAngles = false,
        ShowSlopes = false,
        ShowDistances = false,
        UtmZone = _data.UtmZone,
        UtmNs = _data.UtmNs,
        LineColor = Colors.Brown,
        DisplayName = Naming.SweepTool + " Guides",
      };

      if (poly.Vertices.Count == 0)
        poly = null;

      return poly;
    }
    /// <summary>
    /// Marks the first point of each non-selected line that has points with a grey cross labelled
    /// with the line's name.
    /// </summary>
    private void drawSweepLineNames()
    {
      List<DraggablePoint> draggablePoints = new List<DraggablePoint>();
      foreach (SweepLine path in _data.SweepLines.Where(s => s != _data.SelectedSweepLine && s?.Points2D?.Any() == true))
      {
        draggablePoints.Add(new DraggablePoint
        {
          DisplayName = true,
          PointName = path.Name,
          CenterUtm = path.Points2D.First(),
          DraggablePointType = DraggablePointTypes.Cross,
          FillColor = Colors.LightGray
        });
      }
      MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
      MapControl.SetDraggablePointsLayer(MapperLayerNameNodes2, draggablePoints);
    }

    static readonly Color DRAIN_PATH_COLOR = Colors.Blue;
    /// <summary>
    /// Reuses markers by index: existing ones move, missing ones are created named by their index,
    /// and extras are removed.
    /// </summary>
    private void drawDragPoints()
    {
      var path = _data.SelectedSweepLine;
      bool newNodesAreSameNumber = false;

      if (path?.Points == null)
        _listOfDragPoints = new List<DraggablePoint>();
      else
      {
        List<Point> points = path.Points2D.ToList();
        if (_listOfDragPoints == null)
          _listOfDragPoints = new List<DraggablePoint>();

        // Compared before markers are added or removed: if the count is unchanged the layer is
        // updated in place, otherwise it is replaced. Five markers for a four-point line moves
        // four, removes one, and replaces the layer.
        newNodesAreSameNumber = _listOfDragPoints.Count == points.Count;

        for (var index = 0; index < points.Count; index++)
        {
          Point point = points[index];
          if (_listOfDragPoints.Count > index)
          {
            _listOfDragPoints[index].CenterUtm = point;
          }
          else
          {
            _listOfDragPoints.Add(new DraggablePoint
            {
              DisplayName = true,
              PointName = ABCPointNames.IndexToName(index),
              CenterUtm = point,
              PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
              DraggablePointType = DraggablePointTypes.Circle,
              FillColor = Colors.White,
            });
          }
        }
        foreach (DraggablePoint d in _listOfDragPoints.Skip(points.Count).ToArray())
        {
          _listOfDragPoints.Remove(d);
        }
      }
      if (newNodesAreSameNumber)
        MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_listOfDragPoints), true, true, 1);
      else
        MapControl.SetDraggablePointsLayer(MapperLayerNameNodes, _listOfDragPoints, true, true, 1);
    }
    /// <summary>
    /// Keeps one shape per sweep line and only swaps in new point arrays, so unchanged counts
    /// update the existing layer.
    /// </summary>
    private void drawDrainPaths()
    {
      if (_drainPaths == null || _drainPaths.Length != _data.SweepLines.Count)
      {
        MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        _drainPaths = new Shapes.ShapePolyLine[_data.SweepLines.Count];
      }

      int labelIndex = 1;
      for (int i = 0; i < _data.SweepLines.Count; i++)
      {
        var sweepLine = _data.SweepLines[i];
        var shape = _drainPaths[i];
        if (shape == null)
        {
          // Label indices start at 1 on every call and are given only to shapes created in this
          // pass.
          shape = new ShapePolyLine(new Point[0], DRAIN_PATH_COLOR, 2, DashStyles.Solid, PenLineCap.Flat, labelIndex: labelIndex++);
          _drainPaths[i] = shape;
        }
        shape.Points = sweepLine.Points2D.ToArray();
      }

      MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, _drainPaths.ToList());
      SetZIndex(ZIndex);
    }
    /// <summary>
    /// Vertex and name markers sit two levels above the line and profile shapes.
    /// </summary>
    protected override void SetZIndex(int zIndex)
    {
      MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
      MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex);
      MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
      MapControl.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 2);
    }

    /// <summary>
    /// Cancels any running apply first, then recomputes on a worker task, either inside a
    /// cancellable busy scope or silently after clearing the cancelled flag.
    /// </summary>
    public async Task ApplyDesignAsync(bool showBusyIndicator)
    {
      _data.BusyStatus.Cancel();

      if (showBusyIndicator)
      {
        using (_data.BusyStatus.Start("Processing", isCancellable: true, useAbortUi: _data.Balance.IsVolumetric))
        {
          await Task.Run(() => 
          ApplyDesignAndPopulateStatsAndShowPreview(
            _data.SweepLines, 
            _data.BusyStatus.ProgressChangedEventHandler,
            _data.BusyStatus.CancellationToken)
          );
        }
      }
      else
      {
        _data.BusyStatus.IsCancelled = false;
        await Task.Run(() => 
        ApplyDesignAndPopulateStatsAndShowPreview(
          _data.SweepLines,
          _data.BusyStatus.ProgressChangedEventHandler,
          _data.BusyStatus.CancellationToken)
        );
      }
    }

    /// <summary>
    /// Does nothing without a source raster. Flags the overlay busy, runs ApplyDesign, shows the
    /// preview on the UI thread, and records which geometry the preview reflects.
    /// </summary>
    public async Task ApplyDesignAndPopulateStatsAndShowPreview(
      IEnumerable<SweepLineExtended> lines,
      ProgressChangedEventHandler progressChanged = null,
      CancellationToken cancellationToken = default)
    {
      if(_data.SelectedSurfaceRaster is null)
        return;

      try
      {
        _data.IsApplyingUpdates = true;
        // Captured before the run so previewedState reflects the inputs used, even if the geometry
        // is edited meanwhile.
        var appliedState = _data.GetGeometryStateTyped();
        (_data.DesignRaster,_applyLinesClone, _applyResultsSummaries) = await Task.Run(
          () => ApplyDesign(lines, _data.SelectedSurfaceRaster, _data.CutOnly, _data.Balance.CompactionRatio, _data.Balance.CompactionRatioEffective, _data.Balance.ImportExportCubicMetersEffective, progressChanged, cancellationToken)
        );

        DispatcherHelper.RunOnUI(() =>
        {
          showPreviewLayer(_data.ElevationLayers, _data.SelectedSurface, _data.DesignRaster);
        });

        _data.previewedState = appliedState;
        _data.RefreshRequiresUpdate();
      }
      catch (OperationCanceledException) { }
      catch (Exception exc)
      {
        MessageBoxHelper.ShowNonblocking("An error has occurred during the design. Details:" + Environment.NewLine + exc.Message);
        CommonLib.Telemetry.TrackException(exc);
      }
      finally
      {
        _data.IsApplyingUpdates = false;
      }
    }

    /// <summary>
    /// Pure computation: clones and simplifies every line with at least two points, carves the
    /// clones into a copy of sourceRaster, and fills in statistics. Summaries are null when no line
    /// qualifies.
    /// </summary>
    public static (RasterStoreFast designRaster, List<SweepLine> applyLinesClone, SweepDesignResult[] applyResultsSummaries)
      ApplyDesign(
        IEnumerable<SweepLineExtended> lines,
        RasterStoreFast sourceRaster,
        bool isCutOnly,
        double statsRatio,
        double? compactionRatio = null,
        double? importExport = null,
        ProgressChangedEventHandler progressChanged = null,
        CancellationToken cancellationToken = default)
    {

      var applyLines = new List<SweepLine>();
      foreach (var line in lines)
      {
        if (line.Points.CountIsLesserThan(2))
          continue;

        var origCompList = line.ComputedPoints;
        var clone = line.Clone();
        // The clone's points are the line's computed 3D points reduced with Douglas-Peucker at
        // tolerance 0.01; Tag links the clone back to the original for the statistics pass.
        clone.Points = LineSimplifier.DouglasPeuckerReduction3D(origCompList, 0.01);
        clone.Tag = line;
        applyLines.Add(clone);
      }

      // The design is applied to a clone, so sourceRaster stays unchanged for the cut/fill
      // comparison.
      var designRaster = sourceRaster.Clone();
      SweepDesignResult[] applyResultsSummaries = null;
      if (applyLines.Any())
      {
        // Every clone gets the same priority type, chosen by the cut-only flag.
        foreach (var line in applyLines)
          line.Priority = isCutOnly ? SweepLine.SweepLineType.CutOnly : SweepLine.SweepLineType.Priority;

        applyResultsSummaries = SweepDesign.ApplyWithDetailedStats(designRaster, applyLines, compactionRatio, importExport, progressChanged, cancellationToken);

        updateAllStats(sourceRaster, designRaster, applyLines, applyResultsSummaries, statsRatio, importExport, cancellationToken);
      }
      return (designRaster, applyLines, applyResultsSummaries);
    }

    /// <summary>
    /// Writes import/export values and statistics onto each original line; it runs only when there
    /// is at least one clone, a source raster and a design raster, and the results line up
    /// one-to-one with the clones.
    /// </summary>
    private static void updateAllStats(RasterStoreFast SurfaceRaster, RasterStoreFast DesignRaster, List<SweepLine> applyLinesClone, SweepDesignResult[] _applyResultsSummaries, double compactionRatio, double? importExport, CancellationToken cancellationToken = default)
    {
      if (applyLinesClone != null && _applyResultsSummaries?.Length == applyLinesClone?.Count && applyLinesClone?.Count > 0 && SurfaceRaster != null)
      {
        var savedRaster = SurfaceRaster;

        if (DesignRaster != null)
        {
          var designedRaster = DesignRaster;

          for (var i = 0; i < _applyResultsSummaries.Length; i++)
          {
            var summary = _applyResultsSummaries[i];
            var applyLineClone = applyLinesClone[i];
            if (applyLineClone.Tag is SweepLineExtended sweepLine)
            {
              sweepLine.ImportExportValues = applyLineClone.ImportExportValues;
              updateStats(sweepLine, summary, savedRaster, designedRaster, compactionRatio, importExport);
              // Cancellation is checked after each line, so a cancel takes effect between lines.
              cancellationToken.ThrowIfCancellationRequested();
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds a line's summary text: name, a blank line, the path length in the user's units, and
    /// the earthworks block. Areas are cell area times pixel count; a 0.25 cell area with 400 cut
    /// pixels gives a cut area of 100.
    /// </summary>
    private static void updateStats(SweepLineExtended line, SweepDesignResult result, RasterStoreFast sourceRaster, RasterStoreFast designRaster, double compactionRatio, double? importExport)
    {
      var stats = new StringBuilder();
      stats.AppendLine(line.Name);
      stats.AppendLine();
      var cellArea = designRaster.CellArea;
      var stats2 = PopulatePointStats(line, sourceRaster, designRaster, compactionRatio);
      stats.AppendLine($"Path Length: {Units.Meters2ChosenLengthUnits(stats2):N2} {Units.CurrentLengthUnitAbbreviation()}");
      var earthWorks = ElevationLayerVariables.CompileEarthWorksDetails(compactionRatio, importExport, string.Empty,
           true, result.cutVolumeM3, cellArea * result.cutPixelCount, result.fillVolumeM3,
           cellArea * result.fillPixelCount, cellArea * (result.cutPixelCount + result.fillPixelCount),
           null, null, false, null);
      stats.Append(earthWorks);
      line.StatsSansPoints = stats.ToString();

      // Recomputes the per-point statistics a second time after the summary text is set.
      RegeneratePointStats(designRaster, sourceRaster, line, compactionRatio);
    }

    /// <summary>
    /// Repopulates point statistics only when both rasters and the line are non-null.
    /// </summary>
    public static void RegeneratePointStats(RasterStoreFast DesignRaster, RasterStoreFast SurfaceRaster, SweepLineExtended sweepLine, double compactionRatio)
    {
      if (DesignRaster is RasterStoreFast designedRaster)
        if (SurfaceRaster is RasterStoreFast savedRaster)
          if (sweepLine is SweepLineExtended sv)
            PopulatePointStats(sv, savedRaster, designedRaster, compactionRatio);
    }

    /// <summary>
    /// Fills line.StatsForPoints with one row per point and returns the total path length, or -1
    /// when the line has no import/export values or no points.
    /// </summary>
    public static double PopulatePointStats(SweepLineExtended line, RasterStoreFast sourceRaster, RasterStoreFast designRaster, double statsCompactionRatio)
    {
      if (line == null) throw new ArgumentNullException(nameof(line));
      if (sourceRaster == null) throw new ArgumentNullException(nameof(sourceRaster));
      if (designRaster == null) throw new ArgumentNullException(nameof(designRaster));

      if (line.ImportExportValues?.Any() != true || line.Points2D?.Any() != true)
        return -1;

      var statsPoints3D = new List<DrainsPointStatsLine>();
      var distance = 0.0;
      var basePoints = line.Points2D.ToList();
      IList<Point> points = basePoints;

      double pointRefrence;
      // Points are interpolated only when the interpolation distance is at least one raster cell
      // wide.
      if (line.InterpolatePointsForStats && line.InterpolationDistanceForStats >= designRaster.CellWidth)
        points = (points.LimitSegmentLength(line.InterpolationDistanceForStats)).ToList();

      // Length per import/export value; dividing a distance by it gives a fractional position in
      // that list. A 100-long path with 4 values gives 25, so a point spanning 30 to 45 reads
      // positions 1.2 to 1.8.
      var avgSegmentLength = points.Length() / line.ImportExportValues.Count();
      CutFill totalCutFill = default;
      for (var i = 0; i < points.Count; i++)
      {
        var p1 = points[i];
        var ev1 = 0.0;
        var distance1 = distance;
        // The next point is clamped to the last, so the final point's vector has zero length and
        // its cut/fill covers no distance.
        var vector = p1 - points[Math.Min(points.Count - 1, i + 1)];
        var distance2 = (distance + vector.Length).RoundToNearest(0.01);
        var cutFill = CutFill.Interpolate(line.ImportExportValues, (distance1 / avgSegmentLength), (distance2 / avgSegmentLength));
        totalCutFill.Cut += cutFill.Cut;
        totalCutFill.Fill += cutFill.Fill;

        // Interpolated points are not in basePoints, so IndexOf returns -1 and they get an empty
        // name; original vertices keep their letter names.
        var index = basePoints.IndexOf(p1);
        ev1 = line.GetElevationForPoint(sourceRaster, p1, out pointRefrence);

        var point = new DrainsPointStatsLine
        {
          Distance = distance,
          Name = index != -1 ? ABCPointNames.IndexToName(index) : string.Empty,
          LonLatPoint = CoordsConvert.ConvertUtmToLl(p1.X, p1.Y, sourceRaster.UTMZone, sourceRaster.UTMNS),
          ElevationSource = sourceRaster.GetElevation(p1),
          ElevationDesignDesired = ev1 == sourceRaster.NullValue ? null : (double?)ev1,
          ElevationDesignActual = designRaster.GetElevation(p1),
          CutFill = cutFill,
          CompactionRatio = statsCompactionRatio
        };

        statsPoints3D.Add(point);
        distance = distance2;
      }
      line.StatsForPoints = statsPoints3D;
      return distance;
    }

    /// <summary>
    /// Replaces the previous preview layer with a new temporary grid layer from designRaster,
    /// registers it as a created surface, and outside unit tests adds it to the map with the
    /// cut/fill overlay.
    /// </summary>
    void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, RasterStoreFast designRaster)
    {
      // The previous preview is deleted only while its display name is still the generated output
      // name.
      if (ActiveDesignSurface != null && ActiveDesignSurface.DisplayName == formatOutputName(ActiveDesignSurface.Name))
      {
        int x = elevationLayers.IndexOf(elevationLayers.Where(l => l.NameOrId == ActiveDesignSurface.NameOrId).FirstOrDefault());
        if (x != -1)
        {
          var args = Tuple.Create(elevationLayers, x);
          ControlLayerManagement.Commands.LayerDelete.Execute(args, MapControl);
        }
      }
      ActiveDesignSurface = new ElevationLayerVariables(designRaster) { SurfaceType = SurfaceType.Grid, IsTemporaryLayer = true };

      ActiveDesignSurface.DisplayName = formatOutputName(ActiveDesignSurface.Name);

      ActiveDesignSurface.GridLayer.Grid = designRaster.Grid;
      ActiveDesignSurface.IsActive = true;
      _data.createdDesignSurfaces.Add(ActiveDesignSurface);
      if (!IsInUnitTest)
      { 
        var args = Tuple.Create(ActiveDesignSurface, ActiveDesignSurface, 0, true, null as MapLib.SerializableGridLayer);
        ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(args, MapControl);
        showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
      }
    }

    /// <summary>
    /// Appends Naming.SweepTool + " Design Surface" to name unless it is already contained; an
    /// empty or null name yields the suffix alone.
    /// </summary>
    private static string formatOutputName(string name)
    {
      var wholeName = Naming.SweepTool + " Design Surface";
      if (string.IsNullOrEmpty(name))
        return wholeName;
      if (!name.Contains(wholeName))
        name += " " + wholeName;
      return name;
    }

    /// <summary>
    /// Always removes the old cut/fill raster first, so turning the option off or deleting the
    /// editor clears it.
    /// </summary>
    private void showCutFillSurfaceIfRequired(ElevationLayerVariables source, ElevationLayerVariables design)
    {
      MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
      if (!_data.ShowCutFillSurface || IsDeleted || design == null)
        return;

      ElevationLayerVariables diff = ElevationLayerVariables.CreateDifferenceLayer(new[] { design }, new[] { source }, out var srcFixed);
      // Zero differences are replaced by the grid's null value before the bitmap is drawn.
      diff.GridLayer.Grid = GridHelpers.ReplaceValueInPlace(diff.GridLayer.Grid, 0, diff.GridLayer.NullValue);
      var bitmap = ElevationLayerVariables.CreateDifferenceBitmap(diff);
      MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, diff.GridLayer.Envelope, bitmap);
    }

    /// <summary>
    /// Applies a stale design with the busy indicator, then makes all created and overlay layers
    /// permanent, saves the balance settings, and adds the overlay to its own collection.
    /// </summary>
    public async Task PersistChangesAsync()
    {
      _data.IsActive = true;
      if (_data.RequiresUpdate)
      {
        await ApplyDesignAsync(showBusyIndicator: true);
      }

      foreach (var layer in _data.createdDesignSurfaces)
      {
        // Once not temporary, these layers are skipped by DeleteDesignedSurfaces.
        layer.IsTemporaryLayer = false;
      }
      foreach (var layer in _data.OverlayLayers)
      {
        layer.IsTemporaryLayer = false;
      }
      CacheUtil.SaveCachableValues(_data.Balance);
      
      // Adding the overlay makes IsNewDesign false and leaves IsDeleted false after a later
      // DeleteDesignedSurfaces.
      if (!_data.OverlayLayers.Contains(_data))
        _data.OverlayLayers.Insert(0, _data);

      DeleteCutFillSurface();
    }
    public void DeleteCutFillSurface()
    {
      MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
    }
    /// <summary>
    /// Clears the map, deletes only surfaces still marked temporary from both layer collections,
    /// and forgets all created surfaces.
    /// </summary>
    public void DeleteDesignedSurfaces()
    {
      Clear();
      var args = Tuple.Create(_data.ElevationLayers, _data.createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
      ControlLayerManagement.Commands.LayersDelete.Execute(args, MapControl);

      args = Tuple.Create(_data.OverlayLayers, _data.createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
      ControlLayerManagement.Commands.LayersDelete.Execute(args, MapControl);
      _data.createdDesignSurfaces.Clear();
      ActiveDesignSurface = null;
      MapControl.TypeOfCursor = ControlGradeDesign.HelperCode.MappingCursorType.Default;
      // The editor counts as deleted unless the overlay was persisted into OverlayLayers; once
      // deleted, Update does nothing.
      IsDeleted = !_data.OverlayLayers.Contains(_data);
    }

    /// <summary>
    /// The _active guard keeps repeated activation from subscribing the key handlers twice.
    /// </summary>
    protected override void Activate()
    {
      if (_active)
        return;

      MapControl.KeyDown += updateCursor;
      MapControl.KeyUp += updateCursor;
      base.Activate();
    }

    /// <summary>
    /// Mirrors Activate and restores the default cursor.
    /// </summary>
    protected override void Deactivate()
    {
      if (!_active)
        return;

      MapControl.KeyDown -= updateCursor;
      MapControl.KeyUp -= updateCursor;
      MapControl.TypeOfCursor = ControlGradeDesign.HelperCode.MappingCursorType.Default;
      base.Deactivate();
    }

    /// <summary>
    /// Shift shows the Bucket cursor, matching Shift-click prepending; the cursor is assigned only
    /// when it differs.
    /// </summary>
    private void updateCursor(object sender, KeyEventArgs e)
    {
      var cursor = (Keyboard.IsKeyDown(Key.LeftShift) ||
                   Keyboard.IsKeyDown(Key.RightShift)) ? ControlGradeDesign.HelperCode.MappingCursorType.Bucket : ControlGradeDesign.HelperCode.MappingCursorType.LeftArrow;

      if (MapControl.TypeOfCursor != cursor)
        MapControl.TypeOfCursor = cursor;
    }

    /// <summary>
    /// Setting IsDeleted first stops any later Update from redrawing after Clear.
    /// </summary>
    public override void OnDeleted()
    {
      IsDeleted = true;
      Clear();
    }
  }
}
