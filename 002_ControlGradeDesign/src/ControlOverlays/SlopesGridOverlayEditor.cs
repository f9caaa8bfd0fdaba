/*
 * Draws and edits a slopes grid on the map: a rotated rectangle of a given length and width,
 * divided into square cells, with an arrow drawn from each grid point that the overlay model
 * reports as within. Update reads the SlopesGridOverlay model and resizes the lazily created shape
 * lists to the cell counts. It then places the extent outline, grid lines, slope arrows and six
 * draggable nodes, and pushes them to separate map layers whose visibility depends on the edit
 * mode. A click in Create mode seeds the model and runs the create command, while property changes
 * and edit-mode changes call Update again.
 */
using ControlGradeDesign;
using ControlOverlays.Models;
using Mapper;
using Shapes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using static ControlOverlays.Commands;

namespace ControlOverlays
{
    /// <summary>
    /// Map editor for a SlopesGridOverlay layer; it keeps one set of reusable shapes and moves them
    /// on each Update rather than building new ones.
    /// </summary>
    public class SlopesGridOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// StateCounter of the model at the last property-driven Update, used to skip repeated
        /// change notifications for the same state.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Names returned by NodeList.Add for each draggable node; drag events arrive keyed by
        /// these names, which is how a drag is mapped to a model point.
        /// </summary>
        private string _nodeCenter;
        private string _nodeCellSize;
        private string _nodeLength;
        private string _nodeWidth;
        private string _nodeLength2;
        private string _nodeWidth2;
        private NodeList _nodes_;
        private ShapePolyLine _extentPolyline_;
        private ShapeList _linesH_;
        private ShapeList _linesV;
        private ShapeList _slopeLines_;

        /// <summary>
        /// Creates the six nodes on first access, in the fixed order center, cell size, length,
        /// width, length 2, width 2; Update writes node positions by index 0 to 5, so that order
        /// must not change.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _nodeCenter = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                    _nodeCellSize = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 8.399999999999999);
                    _nodeLength = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Circle, NODE_COLOR, 12);
                    _nodeWidth = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeLength2 = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeWidth2 = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                }
                return _nodes_;
            }
        }

        private ShapePolyLine _extentPolyline
        {
            // Five points so the outline closes by repeating the first corner.
            get { return _extentPolyline_ ?? (_extentPolyline_ = new ShapePolyLine(new Point[5],
                System.Windows.Media.Colors.LightBlue, 1, System.Windows.Media.DashStyles.Solid
                , System.Windows.Media.PenLineCap.Square, null, 2)); }
        }

        /// <summary>
        /// Horizontal grid lines, one per offset across the width; lines are added or removed by
        /// updateShapeListSize.
        /// </summary>
        private ShapeList _gridLinesH
        {
            get
            {
                return _linesH_ ?? (_linesH_ = new ShapeList()
                {
                    LineColor = System.Windows.Media.Colors.LightGray,
                    LineThickness = 0.5f,
                    LineDashStyle = System.Windows.Media.DashStyles.Solid
                });
            }
        }

        private ShapeList _gridLinesV
        {
            get
            {
                return _linesV ?? (_linesV = new ShapeList()
                {
                    LineColor = System.Windows.Media.Colors.LightGray,
                    LineThickness = 0.5f,
                    LineDashStyle = System.Windows.Media.DashStyles.Solid
                });
            }
        }

        /// <summary>
        /// Pool of slope arrows sized for one per grid point; only the first slots filled during an
        /// Update are shown.
        /// </summary>
        private ShapeList _slopeLines
        {
            get
            {
                return _slopeLines_ ?? (_slopeLines_ = new ShapeList()
                {
                    LineColor = System.Windows.Media.Colors.Blue,
                    LineThickness = 1,
                    LineDashStyle = System.Windows.Media.DashStyles.Solid
                });
            }
        }

        public SlopesGridOverlayEditor(Mapper.MapControl mapper, SlopesGridOverlay layer) : base(mapper, layer)
        {

        }

        public override ControlGradeDesign.HelperCode.MappingCursorType CreateCursor
        {
            get { return ControlGradeDesign.HelperCode.MappingCursorType.PickPoint; }
        }

        /// <summary>
        /// Removes the slope arrow layer when a node is pressed, because Update skips the arrows
        /// while a node is being dragged and they would otherwise show stale positions.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);

            SlopesGridOverlay slopesGridOverlay = Layer as SlopesGridOverlay;

            // Stores the model point behind the pressed node as the undo point, so the drag can be
            // reverted to where it started.
            if (dragData.Key == _nodeCenter)
            {
                DragUndoPoint = slopesGridOverlay.Center;
            }
            else if (dragData.Key == _nodeCellSize)
            {
                DragUndoPoint = slopesGridOverlay.CellSizeNodePoint;
            }
            else if (dragData.Key == _nodeLength)
            {
                DragUndoPoint = slopesGridOverlay.LengthNodePoint;
            }
            else if (dragData.Key == _nodeWidth)
            {
                DragUndoPoint = slopesGridOverlay.WidthNodePoint;
            }
            else if (dragData.Key == _nodeLength2)
            {
                DragUndoPoint = slopesGridOverlay.LengthNodePoint2;
            }
            else if (dragData.Key == _nodeWidth2)
            {
                DragUndoPoint = slopesGridOverlay.WidthNodePoint2;
            }
        }

        /// <summary>
        /// Called on each drag step; MoveVertex gets true here and false on mouse-up, marking the
        /// move as in progress versus final.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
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
        /// Only the first click of a creation (CreateState 0) in Create mode places a grid.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            if (CreateState != 0)
            {
                return;
            }

            Point geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            // Shape clicks carry only screen coordinates, so the position is converted to map
            // coordinates before placing the grid.
            Point screenPoint = e.MouseButtonEventArgs.GetPosition(MapControl as IInputElement);
            Point geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(screenPoint);
            processMouseDown(geoLocation);
        }

        private void processMouseDown(Point geoLocation)
        {
            SlopesGridOverlay slopesGridOverlay = Layer as SlopesGridOverlay;

            // Any click without the right button places the grid at the click with a default
            // extent of 1000 by 750; a right click cancels by clearing the layers. CreateState is
            // reset either way.
            if (!(Mouse.RightButton == MouseButtonState.Pressed))
            {
                slopesGridOverlay.Center = geoLocation;
                slopesGridOverlay.AreaLength = 1000;
                slopesGridOverlay.AreaWidth = 750;

                // Passes the Angle and CellSize property names to InitializeProperties before the
                // create command runs.
                InitializeProperties(slopesGridOverlay, new string[] { "Angle", "CellSize" });
                EditMode = OverlayEditMode.None;
                CreateSlopesGrid.Execute(slopesGridOverlay, MapControl);
            }
            else
            {
                Clear();
            }
            CreateState = 0;
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {

        }

        public override void Update()
        {
            if (!Layer.IsActive)
            {
                return;
            }

            SlopesGridOverlay slopesGridOverlay = Layer as SlopesGridOverlay;
            // A zero cell size would divide by zero in the line counts below, so nothing is drawn
            // until it is set.
            if (slopesGridOverlay.CellSize == 0)
            {
                return;
            }

            // Angle is turned into the direction used for offsets; lines across the width are
            // offset at gridAngle + 90.
            double gridAngle = 90 - slopesGridOverlay.Angle;

            Point hCenterStart = slopesGridOverlay.HCenterLineStart;
            Point hCenterEnd = slopesGridOverlay.HCenterLineEnd;
            Point vCenterStart = slopesGridOverlay.VCenterLineStart;
            Point vCenterEnd = slopesGridOverlay.VCenterLineEnd;

            Point p1;
            Point p2;
            // Offsetting the horizontal center line by half the width on each side gives the two
            // long edges; p1, p3, p4, p2 then walk the rectangle's corners in order.
            Utility.OffsetLine(hCenterStart, hCenterEnd, -slopesGridOverlay.AreaWidth / 2, gridAngle + 90, out p1, out p2);
            Point p3;
            Point p4;
            Utility.OffsetLine(hCenterStart, hCenterEnd, +slopesGridOverlay.AreaWidth / 2, gridAngle + 90, out p3, out p4);
            _extentPolyline.Points[0] = p1;
            _extentPolyline.Points[1] = p3;
            _extentPolyline.Points[2] = p4;
            _extentPolyline.Points[3] = p2;
            _extentPolyline.Points[4] = p1;

            updateShapesCount();

            int n1, n2;
            n1 = 0;
            n2 = 0;
            // Number of whole cells on each side of the center. Example: width 750 and cell size
            // 100 give n1 = floor(3.75) = 3, so horizontal lines sit at offsets -300 to +300;
            // length 1000 gives n2 = 5, so vertical lines sit at -500 to +500.
            if (slopesGridOverlay.CellSize > 0)
            {
                n1 = (int)Math.Floor(slopesGridOverlay.AreaWidth / 2 / slopesGridOverlay.CellSize);
                n2 = (int)Math.Floor(slopesGridOverlay.AreaLength / 2 / slopesGridOverlay.CellSize);
            }

            double d1, d2;
            d1 = -n1 * slopesGridOverlay.CellSize;

            int i;
            // Counts slope arrows actually placed in this pass; only those slots are sent to the
            // map.
            int slopeLinesListIndex = 0;
            for (i = 0; i < _gridLinesH.Count; i++)
            {
                ShapeArrow arrow = _gridLinesH[i] as ShapeArrow;
                Utility.OffsetLine(hCenterStart, hCenterEnd, d1, gridAngle + 90, out p1, out p2);
                arrow.StartPoint = p1;
                arrow.EndPoint = p2;

                // Stepping from the midpoint of each horizontal line along the grid direction by
                // d2 visits every grid intersection on that line.
                Point center = Utility.GetCenter(p1, p2);
                d2 = -n2 * slopesGridOverlay.CellSize;

                if (!IsDraggingNode)
                {
                    for (var j = 0; j < _gridLinesV.Count; j++)
                    {
                        Point rayPoint = Utility.OffsetPoint(center, d2, gridAngle);
                        (bool within, Point endPoint, _, _) = slopesGridOverlay.GetSlopeLineEndPoint(rayPoint);

                        // Points the model rejects take no slot, so the used arrows stay packed at
                        // the front of the list.
                        if (within)
                        {
                            var slopeLine = _slopeLines[slopeLinesListIndex++] as ShapeArrow;
                            slopeLine.StartPoint = rayPoint;
                            slopeLine.EndPoint = endPoint;
                            slopeLine.ArrowAtEnd = true;
                            slopeLine.LineColor = slopesGridOverlay.LineColor;
                            slopeLine.LineWidth = slopesGridOverlay.LineThickness;
                        }

                        d2 += slopesGridOverlay.CellSize;
                    }
                }

                d1 += slopesGridOverlay.CellSize;
            }

            d2 = -n2 * slopesGridOverlay.CellSize;
            for (i = 0; i < _gridLinesV.Count; i++)
            {
                ShapeArrow arrow = _gridLinesV[i] as ShapeArrow;
                Utility.OffsetLine(vCenterStart, vCenterEnd, d2, gridAngle, out p1, out p2);
                arrow.StartPoint = p1;
                arrow.EndPoint = p2;
                d2 += slopesGridOverlay.CellSize;
            }

            _nodes[0].CenterUtm = slopesGridOverlay.Center;
            _nodes[1].CenterUtm = slopesGridOverlay.CellSizeNodePoint;
            _nodes[2].CenterUtm = slopesGridOverlay.LengthNodePoint;
            _nodes[3].CenterUtm = slopesGridOverlay.WidthNodePoint;
            _nodes[4].CenterUtm = slopesGridOverlay.LengthNodePoint2;
            _nodes[5].CenterUtm = slopesGridOverlay.WidthNodePoint2;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes,
                        new List<Mapper.HelperCode.DraggablePoint>(_nodes.GetList()), true, true);

            // Extent and grid lines show only in Edit mode; slope arrows show in any mode except
            // Create, and only when no node is being dragged.
            if (EditMode != OverlayEditMode.Create)
            {
                if (EditMode == OverlayEditMode.Edit)
                {
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes,
                        new List<IShape> { _extentPolyline });

                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2,
                         new List<IShape>(_gridLinesH.GetList()));

                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3,
                         new List<IShape>(_gridLinesV.GetList()));
                }

                // The number of arrows filled in this pass is passed to GetList, so leftover slots
                // from a previous layout are not sent.
                int uBound = slopeLinesListIndex;
                if (!IsDraggingNode)
                {
                    MapControl.SetInteractiveShapes(MapperLayerNameShapes4, new List<IShape>(_slopeLines.GetList(uBound)));
                }
            }

            // Nodes are hidden outside Edit mode even though their layer was just updated.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, System.Windows.Visibility.Hidden);
            }

            SetZIndex(ZIndex);

            // The thumbnail is left alone while dragging and in the print editor, so it is
            // refreshed once the geometry settles.
            if (!_isPrintEditor && !IsDraggingNode)
            {
                slopesGridOverlay.UpdateThumbview();
            }
        }

        /// <summary>
        /// Stacks the layers bottom to top: extent, horizontal lines, vertical lines, slope arrows,
        /// then nodes on top.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 3);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 5);
        }

        /// <summary>
        /// Line counts match Update's loops: 1 + 2n lines per direction. In the example above, 7
        /// horizontal and 11 vertical lines give room for 77 arrows.
        /// </summary>
        private void updateShapesCount()
        {
            SlopesGridOverlay slopesGridOverlay = Layer as SlopesGridOverlay;
            int vertCount = 1 + 2 * (int)Math.Floor(slopesGridOverlay.AreaWidth / 2 / slopesGridOverlay.CellSize);
            updateShapeListSize(_gridLinesH, vertCount, MapperLayerNameShapes2);

            int horzCount = 1 + 2 * (int)Math.Floor(slopesGridOverlay.AreaLength / 2 / slopesGridOverlay.CellSize);
            updateShapeListSize(_gridLinesV, horzCount, MapperLayerNameShapes3);

            int cellCount = vertCount * horzCount;
            updateShapeListSize(_slopeLines, cellCount, MapperLayerNameShapes4);
        }

        /// <summary>
        /// Grows the list by adding lines, or shrinks it by passing the surplus count to Remove. On
        /// shrink, the map layer is deleted so it is rebuilt from the shorter list instead of
        /// keeping the removed shapes.
        /// </summary>
        private void updateShapeListSize(ShapeList shapeList, int size, string mapperLayerName)
        {
            if (shapeList.Count > size)
            {
                shapeList.Remove(shapeList.Count - size);
                MapControl.DeleteInteractiveVectorLayer(mapperLayerName);
            }
            else
            {
                while (shapeList.Count < size)
                {
                    shapeList.AddLine(shapeList.Count);
                }
            }
        }

        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
        }

        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            SlopesGridOverlay slopesGridOverlay = Layer as SlopesGridOverlay;
            // Skips notifications when the model's StateCounter has not moved since the last
            // redraw, so a burst of changes for one state triggers a single Update.
            if (slopesGridOverlay.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }

            // Only these geometry and style properties redraw; other property names are ignored.
            switch (args.PropertyName)
            {
                case "Center":
                case "CellSize":
                case "Angle":
                case "AreaLength":
                case "AreaWidth":
                case "LineColor":
                case "ElevationsSourceMode":
                case "LineThickness":
                case "SlopeAreaPercent":
                    Update();
                    _previousUpdateStateCounter = slopesGridOverlay.StateCounter;
                    break;
            }
        }

        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            // Update refreshes the extent and grid layers only in Edit mode, so on leaving Edit
            // those layers are deleted here. The slope arrows stay on the map.
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            }

            Update();
        }

        public override System.Windows.Window CreateControlWindow()
        {
            // The window binds straight to the layer model and is owned by the parent window.
            return new WindowSlopesGridControls() { DataContext = this.Layer, Owner = this.ParentWindow } as System.Windows.Window;
        }
    }
}
