/*
 * Lets the user draw and edit stop lines on the map and computes drain lines from a smoothed
 * elevation surface, rendering both as map layers. UpdateAsync smooths the visible elevations,
 * passes the stop lines and cell size to the core model, simplifies the returned drains and draws
 * them. Mouse and draggable-point handlers edit the vertices of the selected stop line, and each
 * edit ends in updateStopLines or drawStopPaths to redraw the labels, vertex handles and stop
 * paths. Clear deletes every layer this editor owns and resets the drag points, stop path shapes
 * and smoothed raster, so the next draw rebuilds them.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using CommonLib;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using Shapes2DHelper;
using SurfaceLib.HelperCode;
using SurfaceLib.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlOverlays.AutodrainsTool
{
    /// <summary>
    /// Overlay editor for an AutodrainsData layer; stop lines are tuples whose Item1 is an integer
    /// label and Item2 the editable vertex collection.
    /// </summary>
    public class AutodrainsEditor : OverlayEditor
    {
        #region Fields

        /// <summary>
        /// Smoothing strength used for _cachedSmoothRaster; -1 makes the first comparison in
        /// UpdateAsync differ from any non-negative strength.
        /// </summary>
        private double _cachedSmoothStrength = -1;
        /// <summary>
        /// Smoothed raster reused by UpdateAsync until the strength changes, the source is marked
        /// dirty or Clear drops it.
        /// </summary>
        private RasterStoreFast _cachedSmoothRaster;

        /// <summary>
        /// One polyline per stop line, indexed in parallel with _data.StopLines; rebuilt by
        /// drawStopPaths when the counts differ.
        /// </summary>
        private ShapePolyLine[] _stopPaths;

        /// <summary>
        /// Prefix for the label points of unselected stop lines; the stop line's Item1 is appended
        /// to it.
        /// </summary>
        public static string STOP_LINE_NAME = "Stop line";


        /// <summary>
        /// Name of the insertion marker; handlers compare keys against it to tell it apart from
        /// vertex handles.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = "StopLinePNode";
        private const string POTENTIAL_NODE_LAYER_NAME = "StopLinePotentialNode";

        private Point _potentialPoint;
        /// <summary>
        /// Index reported by the nearest-segment lookup on the last mouse move, or -1 when the
        /// cursor was over 100 units away; insertPoint adds the new vertex after it.
        /// </summary>
        private int _potentialPointIndex = 0;

        /// <summary>
        /// The color that the stop paths will be displayed in
        /// </summary>
        private static readonly Color STOP_PATH_COLOR = Colors.DarkRed;

        /// <summary>
        /// Button held at the last draggable-point mouse down, checked on mouse up so only
        /// left-button drags commit a position.
        /// </summary>
        private MouseButtonType _lastDraggablePointMouseDownButton;

        #endregion

        /// <summary>
        /// The layer passed in is kept by the base class and reached through _data.
        /// </summary>
        public AutodrainsEditor(MapControl mapper, AutodrainsData layer) : base(mapper, layer)
        {
            // Selection changes must reset the vertex handles, so the editor listens to the
            // layer's property changes.
            _data.PropertyChanged += autodrainData_PropertyChanged;
        }

        /// <summary>
        /// Clearing the cached handles makes drawDragPoints see a count mismatch and replace the
        /// whole layer instead of moving the old line's handles.
        /// </summary>
        private void autodrainData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AutodrainsData.SelectedStopLine))
            {
                //remove our draggable points and let them redraw the next time we need
                //to draw
                _listOfDragPoints?.Clear();

                updateStopLines();
            }
        }

        /// <summary>
        /// Null when Layer is not an AutodrainsData, since the cast uses "as".
        /// </summary>
        private AutodrainsData _data => Layer as AutodrainsData;

        #region Public

        /// <summary>
        /// Creates the control window
        /// </summary>
        /// <returns>the control window to display to the user for this overlay editor</returns>
        public override Window CreateControlWindow()
        {
            // The window binds straight to the layer, so its settings edit the same AutodrainsData
            // this editor reads.
            WindowAutodrains window = new WindowAutodrains();

            window.DataContext = Layer;
            window.Owner = ParentWindow;

            return window;
        }


        /// <summary>
        /// Returns true once drains are drawn, and false when cancelled or when the user declines
        /// to render more than 100 drains; the busy status stays active for the whole run.
        /// </summary>
        public async Task<bool> UpdateAsync()
        {
            using (_data.BusyStatus.Start("Calculating drains"))
            {
                try
                {
                    CancellationToken canceler = _data.BusyStatus.CancellationToken;
                    var smoothLevel = _data.Core.SurfaceSmoothStrength;

                    // Smoothing runs only when no raster is held, the strength changed or the
                    // source surface was flagged dirty.
                    if (_cachedSmoothRaster == null || smoothLevel != _cachedSmoothStrength || _data.SourceSurfaceDirty)
                    {
                        _data.BusyStatus.BusyIndicatorText = "Smoothing surface";
                        _data.BusyStatus.IsIndeterminate = true;

                        canceler.ThrowIfCancellationRequested();

                        RasterStoreFast sourceRaster = _data.ElevationLayers.GetVisibleElevations(false);

                        // The kernel is never smaller than one cell: with a cell height of 0.5 and
                        // a strength of 0.2 the kernel is 0.5. A strength of zero or less uses the
                        // raw elevations unchanged.
                        if (smoothLevel > 0)
                        {
                            var pixelSize = sourceRaster.CellHeight;
                            var kernelSize = Math.Max(1*pixelSize, smoothLevel);
                            // Smoothing runs on a thread-pool task with the busy token, so
                            // cancelling throws OperationCanceledException into the catch below.
                            _cachedSmoothRaster = await Task.Run(() => sourceRaster.Clone(PlanarSmoothing.SmoothField(sourceRaster.GetGrid(), sourceRaster.NullValue, pixelSize, 0, kernelSize, kernelSize, canceler)));
                        }
                        else
                        {
                            _cachedSmoothRaster = sourceRaster;
                        }

                        // Flags are reset only after a successful smooth, so a cancelled smooth is
                        // retried on the next run.
                        _data.SourceSurfaceDirty = false;
                        _cachedSmoothStrength = smoothLevel;
                    }

                    _data.BusyStatus.IsIndeterminate = false;
                    _data.BusyStatus.BusyIndicatorText = "Calculating drains";
                    //now start calculation

                    //fill in the submodel's cell size with the raster's
                    _data.Core.CellSize = _cachedSmoothRaster.CellWidth;

                    //fill in the model's stop paths
                    _data.Core.StopLines.Clear();
                    // Stop lines with fewer than two vertices are left out of the model; copies
                    // are made so later edits do not change the model's input.
                    var selectstopline =
                        _data.StopLines.Select(s => s.Item2.ToList()).Where(ss => ss.Count > 1).ToList();
                    foreach (var stoplines in selectstopline)
                    {
                        _data.Core.StopLines.Add(stoplines);
                    }

                    //calculate
                    List<DrainLine> lines = (await _data.Core.CalculateAutoDrainsAsync(_cachedSmoothRaster, null, _data.BusyStatus.ProgressChangedEventHandler, canceler)).ToList();

                    // A Yes/No prompt guards against rendering more than 100 drains; any answer
                    // but Yes returns false without drawing.
                    if (lines.Count > 100)
                    {
                        if (MessageBoxHelper.Show($"We generated {lines.Count} drains with the given parameters. To render this on the map will take quite a while. Do you want to proceed?", "That's a lot of drains", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }

                    canceler.ThrowIfCancellationRequested();
                    // Shape indices start at 1 and advance only for drains that survive
                    // simplification.
                    var i = 1;

                    List<ShapePolyLine> path = new List<ShapePolyLine>();
                    List<List<Point>> list = new List<List<Point>>();
                    foreach (DrainLine dl in lines)
                    {
                        canceler.ThrowIfCancellationRequested();
                        //simplify the lines
                        Point[] lls = LineSimplifier.DouglasPeuckerReduction2D(dl.Points, 0.5 * _cachedSmoothRaster.CellWidth).Select(p => new Point(p.X, p.Y)).ToArray();

                        // With a cell width of 1 the simplification tolerance is 0.5; drains that
                        // come out with fewer than two points are dropped.
                        if (lls.Length >= 2)
                        {
                            list.Add(lls.ToList());

                            ShapePolyLine leftLine = new ShapePolyLine(lls, Colors.DarkBlue, 2, DashStyles.Solid, PenLineCap.Flat, index: i++);
                            path.Add(leftLine);
                        }
                    }

                    //render the drain paths
                    _data.Paths = list;
                    // Clear removes the old drain, stop line and handle layers before the new
                    // drains are drawn, so Update redraws the stop lines afterwards.
                    Clear();
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, path);
                    SetZIndex(ZIndex);
                    _data.IsDirty = false;
                    return true;

                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Vertex handles and labels sit two levels above the lines, leaving ZIndex + 1 for the
        /// insertion marker set in the mouse move handler.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 2);
        }

        /// <summary>
        /// UpdateAsync ends with Clear, which wipes the stop line layers, so updateStopLines must
        /// run after the await to bring them back.
        /// </summary>
        public async override void Update()
        {
            await UpdateAsync();
            updateStopLines();
        }

        /// <summary>
        /// Nulling _listOfDragPoints and _stopPaths makes the next draws rebuild their layers from
        /// scratch instead of updating deleted ones.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
            MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            _listOfDragPoints = null;
            _stopPaths = null;
            _cachedSmoothRaster = null;
        }

        #endregion

        #region Map input events

        #region Mouse down
        /// <summary>
        /// Left-clicking empty map adds a vertex to the selected stop line: Shift puts it first
        /// when the line has vertices, otherwise it goes last.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            //if we're not editing this particular set of lines get out of here!
            if (EditMode == OverlayEditMode.None || !MouseHelpers.IsOnlyLeftPressed || _data.SelectedStopLine == null)
            {
                return;
            }

            Point mousePosUTM = e.location_Real;

            //place a new line coord at the start
            if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                && _data.SelectedStopLine.Item2.Any())
            {
                // insertPoint with -1 inserts at position 0.
                insertPoint(mousePosUTM, -1, _data.SelectedStopLine);
            }
            //or stick it at the end
            else
            {
                // Passing Count makes insertPoint append.
                insertPoint(mousePosUTM, _data.SelectedStopLine.Item2.Count, _data.SelectedStopLine);
            }
            updateStopLines();

        }
        #endregion

        #region Mouse move

        /// <summary>
        /// Shows the red insertion marker on the nearest point of the selected stop line while the
        /// cursor is within 100 map units, and records where a click on it would insert.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (_data.SelectedStopLine == null || EditMode == OverlayEditMode.None)
            {
                MapControl.TypeOfCursor = MappingCursorType.Default;
                return;
            }

            Point mousePosUTM = e.location_Real;

            updateCursor(null, null);

            //get the nearest point and its segment
            int index;
            (Point nearestPoint, _) = PolyLineUtils.GetNearestPointAndSegmentOnLine(_data.SelectedStopLine.Item2.ToList(), mousePosUTM, out index);

            double distance = (nearestPoint - mousePosUTM).Length;
            // Reset first so a cursor beyond the threshold leaves no stale insertion index.
            _potentialPointIndex = -1;
            //if it's close enough show the potential point
            if (distance <= 100)
            {
                _potentialNode.CenterUtm = nearestPoint;
                MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME,
                    new List<DraggablePoint> { _potentialNode }, true, false, 1);
                _potentialPoint = nearestPoint;

                _potentialPointIndex = index;

                // The marker is hidden through opacity rather than deleted, so the same layer and
                // node are reused on every move.
                MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 1);
                MapControl.SetLayerZIndex(POTENTIAL_NODE_LAYER_NAME, ZIndex + 1);
            }
            //or clear it
            else
            {
                MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
            }

        }

        #endregion

        #region Mouse leave
        /// <summary>
        /// Hides the insertion marker while the cursor is off the map.
        /// </summary>
        protected override void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e)
        {
            MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
        }
        #endregion

        #region Draggable point mouse events

        /// <summary>
        /// Backing field for the lazily created _potentialNode.
        /// </summary>
        private DraggablePoint _potentialNode_;

        #region Mouse up

        /// <summary>
        /// Commits the dropped position of a vertex handle, but only for drags started with the
        /// left button.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            //ignore the potential node's mouse up event
            if (dragData.Key == POTENTIAL_NODE_NAME)
            {
                return;
            }

            // Right-button mouse downs remove a vertex instead of dragging, so their mouse up must
            // not write a position.
            if (_lastDraggablePointMouseDownButton != MouseButtonType.Left)
            {
                return;
            }

            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            //otherwise, handle each node's mouseup event using the default logic
            if (string.IsNullOrWhiteSpace(dragData.Key))
            {
                throw new ArgumentException("point name can't be null or empty...", nameof(dragData.Key));
            }
            // Handle names come from ABCPointNames.IndexToName in drawDragPoints, so decoding the
            // name gives the vertex index; a negative result means the key is not a vertex handle.
            int index = ABCPointNames.NameToIndex(dragData.Key);
            if (index < 0)
            {
                return;
            }
            // An index past the end means the handles and the vertex list are out of step.
            if (index >= _data.SelectedStopLine.Item2.Count())
            {
                throw new IndexOutOfRangeException(
                    "Unable to drag the point to move. There might have been some issue drawing the points on screen. Try closing designer and opening it again");
            }

            _data.SelectedStopLine.Item2[index] = dragData.Value;
        }
        #endregion

        #region Drag

        /// <summary>
        /// Moves the vertex live while dragging and redraws only the stop paths, since the dragged
        /// handle already follows the cursor.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            //Handle each node's dragged event using the default logic
            Point newPositionUtm = dragData.Value;
            if (string.IsNullOrWhiteSpace(dragData.Key))
            {
                throw new ArgumentException("point name can't be null or empty..", nameof(dragData.Key));
            }
            int index = ABCPointNames.NameToIndex(dragData.Key);
            if (index < 0)
            {
                return;
            }

            // Nothing here checks the index against the vertex count.
            _data.SelectedStopLine.Item2[index] = newPositionUtm;

            //set the stop paths
            drawStopPaths();
        }
        #endregion

        #region Mouse down

        /// <summary>
        /// Records the pressed button for the mouse up, then either inserts at the marker, removes
        /// a vertex on right-click, or prepares a drag with undo.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _lastDraggablePointMouseDownButton = MouseHelpers.PressedMouseButtons;

            //if it's the potential point node, just insert the point
            if (dragData.Key == POTENTIAL_NODE_NAME)
            {
                if (MouseHelpers.IsOnlyLeftPressed)
                {
                    // Uses the index stored by the last mouse move, so the vertex lands after the
                    // segment under the marker.
                    insertPoint(dragData.Value, _potentialPointIndex, _data.SelectedStopLine);

                    updateStopLines();
                }

                return;
            }

            //otherwise, handle each node's mouse down event using the default logic
            if (string.IsNullOrWhiteSpace(dragData.Key))
            {
                throw new ArgumentException("point name can't be null or empty.", nameof(dragData.Key));
            }
            int index = ABCPointNames.NameToIndex(dragData.Key);

            // Handles whose index no longer fits the selected line are ignored.
            if (index < 0 || index >= _data.SelectedStopLine.Item2.Count)
            {
                return;
            }
            //removing a point
            if (MouseHelpers.PressedMouseButtons == MouseButtonType.Right)
            {
                // A stop line is never cut below two vertices here, since drain calculation skips
                // shorter lines; the beep signals the refusal.
                if (_data.SelectedStopLine.Item2.Count <= 2)
                {
                    Beeper.Beep(470, 100);
                    return;
                }
                _data.SelectedStopLine.Item2.Remove(_data.SelectedStopLine.Item2[index]);

                updateStopLines();
                return;

            }

            //set up the UNDO
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            // The vertex's position before the drag is kept as the undo point.
            DragUndoPoint = _data.SelectedStopLine.Item2.ElementAt(index);
        }
        #endregion

        /// <summary>
        /// Inserts after position index, or appends when index is at or past the last vertex. With
        /// 3 vertices, index 0 inserts at 1, index 2 or 3 appends, and -1 inserts at 0.
        /// </summary>
        internal void insertPoint(Point locationUtm, int index, Tuple<int, ObservableCollection<Point>> line)
        {
            if (index >= line.Item2.Count - 1)
            {
                line.Item2.Add(locationUtm);
                return;
            }

            line.Item2.Insert(index + 1, locationUtm);
            return;
        }



        #endregion
        #endregion

        #region updates


        #region helpers


        #region cursor

        /// <summary>
        /// Shift selects the "add" cursor to match Shift prepending a vertex on mouse down; the
        /// cursor is assigned only when it changes.
        /// </summary>
        private void updateCursor(object sender, KeyEventArgs e)
        {
            MappingCursorType cursor = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)
                ? MappingCursorType.EditAutodrainsAdd : MappingCursorType.EditAutodrains;
            if (MapControl.TypeOfCursor != cursor)
            {
                MapControl.TypeOfCursor = cursor;
            }
        }
        #endregion

        #endregion



        /// <summary>
        /// Redraws, in order, the labels of the other stop lines, the handles of the selected line
        /// and every stop path.
        /// </summary>
        public void updateStopLines()
        {
            drawStopLineNames();
            drawDragPoints();
            drawStopPaths();
        }

        /// <summary>
        /// Handle objects for the selected line, one per vertex and in vertex order, reused between
        /// draws.
        /// </summary>
        private List<DraggablePoint> _listOfDragPoints { get; set; }

        /// <summary>
        /// Created on first use and then reused; the mouse move handler only moves its CenterUtm.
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
                        PixelHeight = 10.5
                    };
                }
                

                return _potentialNode_;
            }
        }

        /// <summary>
        /// Each unselected, non-empty stop line gets a grey cross label at its first vertex; the
        /// label layer is deleted and rebuilt on every call.
        /// </summary>
        private void drawStopLineNames()
        {
            //create our draggable points
            List<DraggablePoint> exitRamps = new List<DraggablePoint>();

            //fill in the labels of the unselected stop lines
            foreach(var stopline in _data.StopLines.Where(s => s != _data.SelectedStopLine && s != null && s.Item2?.Any() == true))
            {


                exitRamps.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = STOP_LINE_NAME + stopline.Item1.ToString(),
                        CenterUtm = stopline.Item2.First(),
                        DraggablePointType = DraggablePointTypes.Cross,
                        FillColor = Colors.LightGray
                    });
            }

            //delete and redraw all the labels
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
            MapControl.SetDraggablePointsLayer(MapperLayerNameNodes2, exitRamps, false, false, 1);

        }


        /// <summary>
        /// Reuses handle objects by position: existing ones move, missing ones are added and extras
        /// are trimmed from the end, so each handle's name still decodes to its own index.
        /// </summary>
        private void drawDragPoints()
        {
            var performUpdateNotReplace = false;
            if (_data.SelectedStopLine != null)
            {
                var points = _data.SelectedStopLine.Item2.ToList();


                // An empty selected line gets an empty handle list and a full layer replace.
                if (!points.Any())
                {
                    _listOfDragPoints = new List<DraggablePoint>();
                }
                else
                {
                    var workingPts = points.ToList(); //make a copy
                    if (_listOfDragPoints == null)
                    {
                        _listOfDragPoints = new List<DraggablePoint>();
                    }

                    // Measured before the loop: an unchanged count updates the layer in place,
                    // otherwise it is replaced. Going from 3 handles to 4 moves 3, adds 1 and
                    // replaces the layer.
                    performUpdateNotReplace = _listOfDragPoints.Count == points.Count;

                    //update the points
                    for (var i = 0; i < workingPts.Count; i++)
                    {
                        if (_listOfDragPoints.Count > i)
                            _listOfDragPoints[i].CenterUtm = workingPts[i];
                        else
                        {
                            _listOfDragPoints.Add(new DraggablePoint()
                            {
                                DisplayName = false,
                                PointName = ABCPointNames.IndexToName(i),
                                CenterUtm = workingPts[i],
                                PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
                                DraggablePointType = DraggablePointTypes.Circle,
                                FillColor = Colors.White
                            });
                        }
                    }

                    //remove extra points that may get left behind if the user removes points
                    foreach (DraggablePoint dp in _listOfDragPoints.Skip(workingPts.Count).ToArray())
                    {
                        _listOfDragPoints.Remove(dp);
                    }
                }


            }

            //draw them up
            if (performUpdateNotReplace)
            {
                // A copy of the list is passed for in-place updates.
                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_listOfDragPoints), true, true, 1);
            }
            else
            {
                MapControl.SetDraggablePointsLayer(MapperLayerNameNodes, _listOfDragPoints, true, true, 1);
            }
        }

        /// <summary>
        /// Updates one polyline per stop line, reusing shapes when the number of stop lines is
        /// unchanged and deleting the layer and starting fresh when it changed.
        /// </summary>
        private void drawStopPaths()
        {
            if (_stopPaths == null || _stopPaths.Length != _data.StopLines.Count)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                _stopPaths = new ShapePolyLine[_data.StopLines.Count];
            }

            // Only newly created shapes take indices, counting from 1 on each call.
            int i = 1;
            for (var stopLinesInd = 0; stopLinesInd < _data.StopLines.Count; stopLinesInd++)
            {
                var stopLines = _data.StopLines[stopLinesInd].Item2.ToList();

                
                ShapePolyLine shapeToChange = _stopPaths[stopLinesInd];
                if (shapeToChange == null)
                {

                    shapeToChange = new ShapePolyLine(
                    new Point[0],
                    STOP_PATH_COLOR, 2,
                    DashStyles.Solid,
                    PenLineCap.Flat,
                    index: i++);
                    _stopPaths[stopLinesInd] = shapeToChange;
                }

                // Shapes are updated in place, so a drag needs no new objects.
                shapeToChange.Points = stopLines.ToArray(); //and add the stop line points
                

            }


            //send the stop lines off to be drawn

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, _stopPaths.ToList());

            // Reapplied so the stop paths and handles keep their order against the drain layer
            // after redrawing.
            SetZIndex(ZIndex);
        }




        #endregion

        

        #region Undo / Redo manager operations
        /// <summary>
        /// Restores the layer flag and the core model's smoothing and minimum settings through the
        /// base editor's property cache; the names must match those written by CacheProperties.
        /// </summary>
        public void LoadCachedProperties()
        {
            InitializeProperties(_data, nameof(_data.EditCreatedLayer));

            InitializeProperties(_data.Core,
                nameof(_data.Core.SmoothStrength),
                nameof(_data.Core.SurfaceSmoothStrength),
                nameof(_data.Core.MinDrainDistance),
                nameof(_data.Core.MinDrainArea),
                nameof(_data.Core.MinDrainVolumeM3));
        }

        /// <summary>
        /// Stores the current values of the same properties, keyed by the type that declares each
        /// one, so LoadCachedProperties can restore them later.
        /// </summary>
        public void CacheProperties()
        {
            CacheLastEditedPropertyValue(typeof(AutodrainsData), nameof(_data.EditCreatedLayer), _data.EditCreatedLayer);

            Type t = typeof(AutoDrains);
            CacheLastEditedPropertyValue(t, nameof(_data.Core.SmoothStrength), _data.Core.SmoothStrength);
            CacheLastEditedPropertyValue(t, nameof(_data.Core.SurfaceSmoothStrength), _data.Core.SurfaceSmoothStrength);
            CacheLastEditedPropertyValue(t, nameof(_data.Core.MinDrainDistance), _data.Core.MinDrainDistance);
            CacheLastEditedPropertyValue(t, nameof(_data.Core.MinDrainArea), _data.Core.MinDrainArea);
            CacheLastEditedPropertyValue(t, nameof(_data.Core.MinDrainVolumeM3), _data.Core.MinDrainVolumeM3);
        }


        #endregion
    }
}
