/*
 * Draws an editable elevation grid on the map for an ElevationsGridOverlay and turns clicks and
 * node drags into changes to it. Update does the main work. It builds a closed extent rectangle,
 * resizes and places the horizontal and vertical grid lines, and puts an elevation label and a
 * sign-coloured dot at each grid point. It then pushes these shape lists into six named map
 * layers, and which layers it pushes depends on EditMode. The six draggable nodes are created
 * lazily in a fixed order that the drag handlers and Update both rely on through their indices.
 * Layer property changes and edit mode changes both lead back to Update.
 */
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlOverlays
{
    public class ElevationsGridOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// The overlay's StateCounter as recorded after the last property change that triggered
        /// Update, used to skip repeat updates for the same state.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Keys returned by NodeList.Add for each node; drag events identify the grabbed node by
        /// comparing their key against these.
        /// </summary>
        private string _nodeCenter;
        private string _nodeCellSize;
        private string _nodeLength;
        private string _nodeWidth;
        private string _nodeLength2;
        private string _nodeWidth2;
        /// <summary>
        /// Backing fields for the lazily created properties below; code reads the properties,
        /// except where the node list must already exist.
        /// </summary>
        private NodeList _nodes_;
        private ShapePolyLine _extentPolyline_;
        private ShapeList _linesH_;
        private ShapeList _linesV_;
        private ShapeList _elevationTexts_;
        private ShapeList _elevationCircles_;

        public ElevationsGridOverlayEditor(Mapper.MapControl mapper, ElevationsGridOverlay layer) : base(mapper, layer)
        {
        }

        /// <summary>
        /// Builds the six nodes on first access. Their add order fixes the indices 0 to 5 that
        /// Update assigns positions to and that the drag handlers pass to MoveVertex. This order,
        /// the index assignments in Update and the key checks on mouse-down must stay aligned.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _nodeCenter = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                    _nodeCellSize = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12d * 0.7);
                    _nodeLength = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12d);
                    _nodeWidth = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12d);
                    _nodeLength2 = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12d);
                    _nodeWidth2 = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12d);
                }
                return _nodes_;
            }
        }

        private ShapePolyLine _extentPolyline
        {
            get
            {
                // Five points so the rectangle can be closed by repeating its first corner; Update
                // fills them in.
                return _extentPolyline_ ?? (_extentPolyline_ = new ShapePolyLine(new Point[5], Colors.LightBlue, 1d, DashStyles.Solid, PenLineCap.Square, null, 2));
            }
        }

        private ShapeList _gridLinesH
        {
            get
            {
                return _linesH_ ?? (_linesH_ = new ShapeList { LineColor = Colors.LightGray, LineThickness = 0.5f, LineDashStyle = DashStyles.Solid });
            }
        }

        private ShapeList _gridLinesV
        {
            get
            {
                return _linesV_ ?? (_linesV_ = new ShapeList { LineColor = Colors.LightGray, LineThickness = 0.5f, LineDashStyle = DashStyles.Solid });
            }
        }

        private ShapeList _elevationTexts
        {
            get
            {
                // Each label is drawn offset from its location; Update later sets the per-text
                // Offset from its line count.
                return _elevationTexts_ ?? (_elevationTexts_ = new ShapeList { TextOffset = 12d, TextOffsetAngle = 90d });
            }
        }

        private ShapeList _elevationCircles
        {
            get
            {
                return _elevationCircles_ ?? (_elevationCircles_ = new ShapeList { FillBrush = Brushes.LightBlue, Radius = 2.5f, LineThickness = 0f, LineBrush = Brushes.Black });
            }
        }

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.PickPoint; }
        }

        /// <summary>
        /// Stores the grabbed node's current overlay position as DragUndoPoint so the drag can be
        /// undone. It also deletes the elevation text layer, and Update does not restore the texts
        /// while IsDraggingNode is true, so the labels stay hidden during the drag. A key that
        /// matches no node leaves DragUndoPoint unchanged.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            var overlay = Layer as ElevationsGridOverlay;
            if (dragData.Key == _nodeCenter)
            {
                DragUndoPoint = overlay.Center;
                return;
            }
            if (dragData.Key == _nodeCellSize)
            {
                DragUndoPoint = overlay.CellSizeNodePoint;
                return;
            }
            if (dragData.Key == _nodeLength)
            {
                DragUndoPoint = overlay.LengthNodePoint;
                return;
            }
            if (dragData.Key == _nodeWidth)
            {
                DragUndoPoint = overlay.WidthNodePoint;
                return;
            }
            if (dragData.Key == _nodeLength2)
            {
                DragUndoPoint = overlay.LengthNodePoint2;
                return;
            }
            if (dragData.Key == _nodeWidth2)
            {
                DragUndoPoint = overlay.WidthNodePoint2;
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Uses the backing field directly because drag events only arrive for nodes that
            // Update has already created through the _nodes property. The last argument is true
            // here and false in the mouse-up handler, which is the only difference between the two
            // calls.
            int index = _nodes_.GetIndexByName(dragData.Key);
            Point location = dragData.Value;
            MoveVertex(index, location.X, location.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int index = _nodes_.GetIndexByName(dragData.Key);
            Point location = dragData.Value;
            MoveVertex(index, location.X, location.Y, false);
        }

        /// <summary>
        /// Only a map click in Create mode with CreateState 0 places a grid. Clicks on an existing
        /// shape go through the shape handler below, which does not check CreateState.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            if (CreateState != 0)
            {
                return;
            }
            processMouseDown(e.location_Real);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            Point location = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(location);
        }

        /// <summary>
        /// Any click other than a right click places a new grid centred on the click with a default
        /// 1000 by 750 area, initialises Angle and CellSize, leaves Create mode and runs the create
        /// command. A right click instead clears this editor's map layers. In both cases
        /// CreateState returns to 0.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            var overlay = Layer as ElevationsGridOverlay;
            if (Mouse.RightButton != MouseButtonState.Pressed)
            {
                overlay.Center = geoLocation;
                overlay.AreaLength = 1000d;
                overlay.AreaWidth = 750d;
                InitializeProperties(overlay, new[] { "Angle", "CellSize" });
                EditMode = OverlayEditMode.None;
                Commands.CreateElevationsGrid.Execute(overlay, MapControl);
            }
            else
            {
                Clear();
            }
            CreateState = 0;
        }

        /// <summary>
        /// Mouse movement does nothing here, since a single click places the whole grid.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
        }

        public override void Update()
        {
            if (!Layer.IsActive)
            {
                return;
            }
            var overlay = Layer as ElevationsGridOverlay;
            // A zero cell size would divide by zero when rows and columns are counted, so nothing
            // is drawn until it is set.
            if (overlay.CellSize == 0d)
            {
                return;
            }
            // All grid directions derive from this angle: horizontal lines are offset along
            // lineAngle + 90 and vertical lines along lineAngle.
            double lineAngle = 90d - overlay.Angle;
            Point hCenterStart = overlay.HCenterLineStart;
            Point hCenterEnd = overlay.HCenterLineEnd;
            Point vCenterStart = overlay.VCenterLineStart;
            Point vCenterEnd = overlay.VCenterLineEnd;

            Point start, end;
            // The extent is the horizontal centre line shifted half the area width to each side.
            // Joining the two shifted lines end to end gives the rectangle, which is closed by
            // repeating start.
            Utility.OffsetLine(hCenterStart, hCenterEnd, -overlay.AreaWidth / 2d, lineAngle + 90d, out start, out end);
            Point oppositeStart, oppositeEnd;
            Utility.OffsetLine(hCenterStart, hCenterEnd, overlay.AreaWidth / 2d, lineAngle + 90d, out oppositeStart, out oppositeEnd);
            _extentPolyline.Points[0] = start;
            _extentPolyline.Points[1] = oppositeStart;
            _extentPolyline.Points[2] = oppositeEnd;
            _extentPolyline.Points[3] = end;
            _extentPolyline.Points[4] = start;

            // Must run before the loops below, which index the shape lists up to the counts set
            // there.
            updateShapesCount();

            int halfRows = 0;
            int halfColumns = 0;
            if (overlay.CellSize > 0d)
            {
                // Example: AreaWidth 750 with CellSize 100 gives floor(3.75) = 3 rows on each side
                // of the centre, so 7 horizontal lines. AreaLength 1000 gives 5 on each side, so
                // 11 vertical lines and 77 grid points.
                halfRows = (int)System.Math.Floor(overlay.AreaWidth / 2d / overlay.CellSize);
                halfColumns = (int)System.Math.Floor(overlay.AreaLength / 2d / overlay.CellSize);
            }

            // Elevations are shown as absolute values (reference 0) unless the mode makes them
            // relative to the mean or to the elevation at the centre. If the centre has no
            // elevation, the reference falls back to 0.
            double referenceElevation = 0d;
            if (overlay.ElevationsValueMode == ElevationsGridValueMode.RelativeToMean)
            {
                referenceElevation = overlay.GetElevationsMean();
            }
            else if (overlay.ElevationsValueMode == ElevationsGridValueMode.RelativeToCenter)
            {
                referenceElevation = overlay.GetElevation(overlay.Center).GetValueOrDefault();
            }

            double lengthOffset;
            // Rows start at the most negative offset and step by CellSize, so the middle row lies
            // on the centre line itself.
            double widthOffset = -halfRows * overlay.CellSize;
            int elevationCount = 0;
            // Each grid point in a row is found by stepping the row's midpoint along the row in
            // cell-size steps.
            for (int row = 0; row < _gridLinesH.Count; row++)
            {
                var line = _gridLinesH[row] as ShapeArrow;
                Utility.OffsetLine(hCenterStart, hCenterEnd, widthOffset, lineAngle + 90d, out start, out end);
                line.StartPoint = start;
                line.EndPoint = end;
                Point lineCenter = Utility.GetCenter(start, end);
                lengthOffset = -halfColumns * overlay.CellSize;
                for (int column = 0; column < _gridLinesV.Count; column++)
                {
                    // The text and circle are taken at elevationCount, which advances only when
                    // the point has elevations. A point without any leaves its shapes to be
                    // overwritten by the next point, so the first elevationCount entries hold
                    // exactly the points that have values.
                    var text = _elevationTexts[elevationCount] as ShapeText;
                    Point location = Utility.OffsetPoint(lineCenter, lengthOffset, lineAngle);
                    text.Location = location;
                    text.Size = PointsToUnits(overlay.TextSize);
                    var circle = _elevationCircles[elevationCount] as ShapeCircle;
                    circle.Center = location;
                    List<double> elevations = overlay.GetElevations(location, referenceElevation);
                    if (elevations != null && elevations.Count > 0)
                    {
                        int lineCount;
                        text.Text = overlay.FormatElevations(elevations, "\n", out lineCount);
                        // The offset grows with the number of label lines; for example, a two-line
                        // label with TextSize 10 gets an offset of 21, keeping multi-line labels
                        // clear of the dot.
                        text.Offset = lineCount * overlay.TextSize + 1d;
                        // The dot colour follows the sign of the first elevation, and zero counts
                        // as positive.
                        circle.FillBrush = elevations[0] >= 0d ? ElevationPositiveBrush : ElevationNegativeBrush;
                        elevationCount++;
                    }
                    lengthOffset += overlay.CellSize;
                }
                widthOffset += overlay.CellSize;
            }

            // Vertical lines are the vertical centre line shifted along lineAngle, using the same
            // column offsets as the grid points above.
            lengthOffset = -halfColumns * overlay.CellSize;
            for (int column = 0; column < _gridLinesV.Count; column++)
            {
                var line = _gridLinesV[column] as ShapeArrow;
                Utility.OffsetLine(vCenterStart, vCenterEnd, lengthOffset, lineAngle, out start, out end);
                line.StartPoint = start;
                line.EndPoint = end;
                lengthOffset += overlay.CellSize;
            }

            // These indices follow the add order in the _nodes property.
            _nodes[0].CenterUtm = overlay.Center;
            _nodes[1].CenterUtm = overlay.CellSizeNodePoint;
            _nodes[2].CenterUtm = overlay.LengthNodePoint;
            _nodes[3].CenterUtm = overlay.WidthNodePoint;
            _nodes[4].CenterUtm = overlay.LengthNodePoint2;
            _nodes[5].CenterUtm = overlay.WidthNodePoint2;
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1d);

            // Extent and grid lines are pushed only in Edit mode. Circles and texts are pushed in
            // every mode except Create, and only the first elevationCount of them, which are the
            // ones filled in above. Texts are left out while a node is being dragged.
            if (EditMode != OverlayEditMode.Create)
            {
                if (EditMode == OverlayEditMode.Edit)
                {
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape> { _extentPolyline });
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_gridLinesH.GetList()));
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, new List<IShape>(_gridLinesV.GetList()));
                }
                MapControl.SetInteractiveShapes(MapperLayerNameShapes5, new List<IShape>(_elevationCircles.GetList(elevationCount)));
                if (!IsDraggingNode)
                {
                    MapControl.SetInteractiveShapes(MapperLayerNameShapes4, new List<IShape>(_elevationTexts.GetList(elevationCount)));
                }
            }
            // Nodes are updated on every call but are hidden outside Edit mode.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }
            SetZIndex(ZIndex);
            // The thumbnail refresh is skipped for the print editor and during a drag.
            if (!_isPrintEditor && !IsDraggingNode)
            {
                overlay.UpdateThumbview();
            }
        }

        /// <summary>
        /// Stacks the layers in a fixed order above zIndex: extent, horizontal lines, vertical
        /// lines, texts, circles, and nodes on top.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 3);
            MapControl.SetLayerZIndex(MapperLayerNameShapes5, zIndex + 4);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 5);
        }

        /// <summary>
        /// Uses the same floor formula as Update, so the list sizes match the loop bounds there.
        /// </summary>
        private void updateShapesCount()
        {
            var overlay = Layer as ElevationsGridOverlay;
            int rows = 1 + 2 * (int)System.Math.Floor(overlay.AreaWidth / 2d / overlay.CellSize);
            updateShapeListSize(_gridLinesH, rows, MapperLayerNameShapes2, 0);
            int columns = 1 + 2 * (int)System.Math.Floor(overlay.AreaLength / 2d / overlay.CellSize);
            updateShapeListSize(_gridLinesV, columns, MapperLayerNameShapes3, 0);
            int cells = rows * columns;
            updateShapeListSize(_elevationTexts, cells, MapperLayerNameShapes4, 1);
            updateShapeListSize(_elevationCircles, cells, MapperLayerNameShapes5, 2);
        }

        /// <summary>
        /// Grows or shrinks a shape list to the given size. When growing, type picks the shape
        /// added (0 lines, 1 texts, 2 circles), and each new shape is added with its index. When
        /// shrinking, the surplus count goes to Remove and the map layer is deleted so that it is
        /// rebuilt from the shorter list.
        /// </summary>
        private void updateShapeListSize(ShapeList shapeList, int size, string mapperLayerName, int type)
        {
            if (shapeList.Count > size)
            {
                shapeList.Remove(shapeList.Count - size);
                MapControl.DeleteInteractiveVectorLayer(mapperLayerName);
                return;
            }
            while (shapeList.Count < size)
            {
                if (type == 0)
                {
                    shapeList.AddLine(shapeList.Count);
                }
                else if (type == 1)
                {
                    shapeList.AddText(shapeList.Count);
                }
                else if (type == 2)
                {
                    shapeList.AddCircle(shapeList.Count);
                }
            }
        }

        /// <summary>
        /// Deletes all six map layers this editor draws into.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes5);
        }

        /// <summary>
        /// Only the listed properties trigger Update, and only once per overlay state. A change is
        /// ignored if StateCounter still equals the value recorded after the last update it
        /// triggered.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var overlay = Layer as ElevationsGridOverlay;
            if (overlay.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }
            switch (args.PropertyName)
            {
                case "Center":
                case "CellSize":
                case "TextSize":
                case "TextFont":
                case "Angle":
                case "AreaLength":
                case "AreaWidth":
                case "DisplayDecimalPlaces":
                case "ElevationsSourceMode":
                case "DisplayUnits":
                case "ElevationsValueMode":
                    Update();
                    _previousUpdateStateCounter = overlay.StateCounter;
                    break;
            }
        }

        /// <summary>
        /// Update writes the extent and grid line layers only in Edit mode. So when Edit ends in
        /// None, those layers are deleted here before Update redraws the rest.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            }
            Update();
        }

        public override Window CreateControlWindow()
        {
            // The control window uses the overlay itself as its DataContext and is owned by the
            // parent window.
            return new WindowElevationsGridControls { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Dot fills for grid points whose first elevation is zero or above (blue) or below zero
        /// (red).
        /// </summary>
        public static readonly SolidColorBrush ElevationPositiveBrush = new SolidColorBrush(Colors.Blue);
        public static readonly SolidColorBrush ElevationNegativeBrush = new SolidColorBrush(Colors.Red);
    }
}
