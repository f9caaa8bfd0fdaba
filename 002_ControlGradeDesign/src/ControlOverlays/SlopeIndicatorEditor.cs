/*
 * Edits and draws a slope indicator overlay on the map. It shows a square area around a base
 * point, three arrows (main line, side line and maximum slope line) with percentage labels, an arc
 * for the angle between the heading direction and the slope line, and draggable nodes for the
 * base, size, heading and, when separated, indicator points. A left click in create mode places
 * the base point and runs the create command, and node drags go to MoveVertex with the node's list
 * index. Update copies the layer's geometry into a fixed set of lazily built shapes and pushes
 * them and the nodes to two map layers, with the node layer stacked just above the shapes. Layer
 * property changes call Update only when the layer's state counter has moved since the last update
 * made here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using ControlGradeDesign;
using ControlGradeDesign.HelperCode;
using Mapper;
using Mapper.HelperCode;
using Shapes;

namespace ControlOverlays
{
    public class SlopeIndicatorEditor : OverlayEditor
    {
        /// <summary>
        /// State counter of the layer at the last property-driven update; a notification arriving
        /// while the counter still has this value is ignored.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Names returned by NodeList.Add for each node, compared with the drag key to tell which
        /// node is being moved.
        /// </summary>
        private string _baseNode;
        private string _sizeNode;
        private string _headingNode;
        private string _indicatorNode;
        private NodeList _nodes_;

        private ShapePolyLine _areaPolyline_;
        private ShapeArrow _mainLine_;
        private ShapeArrow _sideLine_;
        private ShapeArrow _slopeLine_;
        private ShapeText _mainLineText_;
        private ShapeText _sideLineText_;
        private ShapeText _slopeLineText_;
        private ShapeCircleArc _angleShape_;
        private ShapeText _angleText_;

        public SlopeIndicatorEditor(MapControl mapper, SlopeIndicator layer)
            : base(mapper, layer)
        {
        }

        public SlopeIndicatorEditor(MapControl mapper, SlopeIndicator layer, SlopeIndicatorEditor parentEditor)
            : base(mapper, layer, parentEditor)
        {
        }

        /// <summary>
        /// Builds the node list on first access. The add order sets the positions Update uses: 0
        /// base (square), 1 size (triangle), 2 heading (larger circle), 3 indicator (white square).
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _baseNode = _nodes_.Add(DraggablePointTypes.Square, OverlayEditor.NODE_COLOR, 12);
                    _sizeNode = _nodes_.Add(DraggablePointTypes.Triangle, OverlayEditor.NODE_COLOR, 12);
                    _headingNode = _nodes_.Add(DraggablePointTypes.Circle, OverlayEditor.NODE_COLOR, 14);
                    _indicatorNode = _nodes_.Add(DraggablePointTypes.Square, Colors.White, 12);
                }
                return _nodes_;
            }
        }

        /// <summary>
        /// Five points because the square is drawn as a closed loop whose last corner repeats the
        /// first; Update overwrites all five on each call.
        /// </summary>
        private ShapePolyLine _areaPolyline
        {
            get
            {
                return _areaPolyline_ ?? (_areaPolyline_ =
                    new ShapePolyLine(new Point[5], Colors.LightBlue, 1, DashStyles.Dot, PenLineCap.Square));
            }
        }

        /// <summary>
        /// Each shape is built once and reused, so Update only changes its points, colours, widths
        /// and text. The trailing 1, 2, 3 here and the Id values 4 to 8 below number the shapes in
        /// sequence.
        /// </summary>
        private ShapeArrow _mainLine
        {
            get { return _mainLine_ ?? (_mainLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2, DashStyles.Solid, false, true, null, 1)); }
        }

        private ShapeArrow _sideLine
        {
            get { return _sideLine_ ?? (_sideLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2, DashStyles.Solid, false, true, null, 2)); }
        }

        private ShapeArrow _slopeLine
        {
            get { return _slopeLine_ ?? (_slopeLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.DarkRed, 2, DashStyles.Solid, false, true, null, 3)); }
        }


        private ShapeText _mainLineText
        {
            get
            {
                return _mainLineText_ ??
                    (_mainLineText_ = new ShapeText(new Point(0, 0), "%", Colors.Black, null, 12) {Id = 4, Offset = 12});
            }
        }

        private ShapeText _sideLineText
        {
            get
            {
                return _sideLineText_ ??
                    (_sideLineText_ = new ShapeText(new Point(0, 0), "%", Colors.Black, null, 12) {Id = 5, Offset = 12});
            }
        }

        private ShapeText _slopeLineText
        {
            get
            {
                return _slopeLineText_ ??
                    (_slopeLineText_ = new ShapeText(new Point(0, 0), "%", Colors.Black, null, 12) {Id = 6, Offset = 12});
            }
        }

        /// <summary>
        /// The arc starts with zero radius and angles. Update sets its centre, radius and span, and
        /// hides it by setting BoundaryWidth to 0.
        /// </summary>
        private ShapeCircleArc _angleShape
        {
            get
            {
                return _angleShape_ ??
                    (_angleShape_ = new ShapeCircleArc(new Point(0, 0), 0, 0, 0,
                        new SolidColorBrush(MeasurementColor), MeasurementThickness) {Id = 7});
            }
        }

        private ShapeText _angleText
        {
            get { return _angleText_ ?? (_angleText_ = new ShapeText(new Point(0, 0), "", Colors.Black, null, 10) {Id = 8}); }
        }

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.PickPoint; }
        }


        /// <summary>
        /// Saves the dragged node's position before the move in DragUndoPoint, picking the node by
        /// comparing the drag key with the stored node names.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            var post = Layer as SlopeIndicator;

            if (dragData.Key == _baseNode)
            {
                DragUndoPoint = post.BasePointUtm;
            }
            else if (dragData.Key == _sizeNode)
            {
                DragUndoPoint = post.SizePoint;
            }
            else if (dragData.Key == _headingNode)
            {
                DragUndoPoint = post.HeadingPoint;
            }
        }

        /// <summary>
        /// Moves the vertex at the dragged node's position in the list, passing true while the drag
        /// is in progress; the mouse-up handler below repeats the move with false at the release
        /// point.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var index = _nodes_.GetIndexByName(dragData.Key);
            var geoPosition = dragData.Value;
            MoveVertex(index, geoPosition.X, geoPosition.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            var index = _nodes_.GetIndexByName(dragData.Key);
            var geoPosition = dragData.Value;
            MoveVertex(index, geoPosition.X, geoPosition.Y, false);
        }

        /// <summary>
        /// Only a map click in create mode with the creation step at 0 places the indicator;
        /// creation takes a single click.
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

            var geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }

        /// <summary>
        /// Clicks that land on a shape arrive here instead, and the pixel position is converted to
        /// map coordinates before the same handling.
        /// </summary>
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            var point = e.MouseButtonEventArgs.GetPosition(MapControl);
            var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(point);
            processMouseDown(geoLocation);
        }

        /// <summary>
        /// A left click sets the base point, leaves create mode and then runs the create command
        /// with the layer. A right click (right button down) deletes the layers without creating
        /// anything. In both cases the creation step goes back to 0.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            var post = Layer as SlopeIndicator;
            var rightClick = Mouse.RightButton == MouseButtonState.Pressed;

            if (!rightClick)
            {
                post.BasePointUtm = geoLocation;
                EditMode = OverlayEditMode.None;
                Commands.CreateSlopeIndicator.Execute(post, MapControl);
            }
            else
            {
                Clear();
            }

            CreateState = 0;
        }

        /// <summary>
        /// Creation needs no preview, so mouse moves are ignored.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
        }

        /// <summary>
        /// The parameterless Update recalculates the slope first; the property-change and edit-mode
        /// handlers call Update(false) to redraw from the slope values already held by the layer.
        /// </summary>
        public override void Update()
        {
            Update(true);
        }

        public void Update(bool recalculateSlope = false)
        {
            var post = Layer as SlopeIndicator;
            if (recalculateSlope)
            {
                post.CalculateSlope();
            }

            // Thumbnail editors draw the arc and its label smaller: radius 28 becomes 19.6 and the
            // label offset 18 becomes 12.6.
            var sizeFactor = IsThumbviewEditor ? 0.7 : 1;

            var dragBasePoint = post.BasePointUtm;
            var dx = 0.0;
            var dy = 0.0;
            var basePoint = post.BasePointUtm;
            // When separated, the lines start at IndicatorBasePoint and each end point is shifted
            // by its offset from the base point. For example, base (100, 200) and indicator (130,
            // 180) give dx 30 and dy -20, so a main line ending at (150, 200) is drawn to (180,
            // 180). The area square stays on the base point.
            if (post.SeparatedIndicator)
            {
                dx = post.IndicatorBasePoint.X - dragBasePoint.X;
                dy = post.IndicatorBasePoint.Y - dragBasePoint.Y;
                basePoint = post.IndicatorBasePoint;
            }

            var px = dragBasePoint.X;
            var py = dragBasePoint.Y;
            // Half the side of the area square; with AreaWidthHeight 20 the square spans px - 10
            // to px + 10 and py - 10 to py + 10.
            var d2 = post.AreaWidthHeight/2;

            double a1, a2;
            // Arc angles come from the unshifted heading point, base point and slope line end, but
            // the arc and its label are centred on the possibly shifted base point.
            double headingAngle = Utility.GetArcAngles(post.HeadingPoint, dragBasePoint, post.SlopeLineEndPoint, out a1,
                out a2);
            _angleShape.Center = basePoint;
            _angleShape.Radius = 28 * sizeFactor;
            _angleShape.StartAngle = a1;
            _angleShape.StopAngle = a2;
            _angleText.Location = basePoint;
            // Reports the smaller angle between the arc ends. For example, a1 10 and a2 300 give
            // 290, which becomes 70, and the label's offset direction is turned by 180 degrees.
            double da = Math.Abs(a1 - a2);
            if (da > 180)
            {
                da = 360 - da;
                headingAngle += 180;
            }
            _angleText.Text = Utility.FormatAngleDeg(da);
            _angleText.Offset = 18 * sizeFactor;
            _angleText.OffsetAngle = headingAngle;
            _angleText.TextAngle = 0;

            // A thumbnail editor follows its parent's edit mode. visible is true while editing, or
            // at all times when HideMainSideLinesWhenNotEditing is off; the main and side lines,
            // their labels and the arc all need it in order to show.
            var visible = (IsThumbviewEditor ? ParentEditor.EditMode : EditMode) != OverlayEditMode.None ||
                !post.HideMainSideLinesWhenNotEditing;

            // Hidden shapes stay in the shape list and get zero width or empty text instead of
            // being removed.
            if (post.ShowAngle && post.IsOverSurface && post.ShowMainLine && visible)
            {
                _angleShape.BoundaryWidth = MeasurementThickness;
                _angleText.Text = Utility.FormatAngleDeg(da);
            }
            else
            {
                _angleShape.BoundaryWidth = 0;
                _angleText.Text = "";
            }


            _areaPolyline.Points[0] = new Point(px - d2, py - d2);
            _areaPolyline.Points[1] = new Point(px - d2, py + d2);
            _areaPolyline.Points[2] = new Point(px + d2, py + d2);
            _areaPolyline.Points[3] = new Point(px + d2, py - d2);
            _areaPolyline.Points[4] = new Point(px - d2, py - d2);
            // The area square gets a width only in Edit mode with ShowAreaRectangle set.
            _areaPolyline.LineWidth = (EditMode == OverlayEditMode.Edit) && post.ShowAreaRectangle ? 1 : 0;

            _mainLine.StartPoint = basePoint;
            _mainLine.EndPoint = Translate(post.MainLineEndPoint, dx, dy);
            // Off the surface, the main and side lines turn gray, while the slope line gets zero
            // width.
            _mainLine.LineColor = post.IsOverSurface ? post.LineColor : Colors.Gray;
            _mainLine.LineWidth = post.ShowMainLine && visible ? post.LineThickness : 0;

            _sideLine.StartPoint = basePoint;
            _sideLine.EndPoint = Translate(post.SideLineEndPoint, dx, dy);
            _sideLine.LineColor = post.IsOverSurface ? post.LineColor : Colors.Gray;
            _sideLine.LineWidth = post.ShowSideLine && visible ? post.LineThickness : 0;

            _slopeLine.StartPoint = basePoint;
            _slopeLine.EndPoint = Translate(post.SlopeLineEndPoint, dx, dy);
            _slopeLine.LineColor = post.SlopeLineColor;
            _slopeLine.LineWidth = post.IsOverSurface ? post.SlopeLineThickness : 0;

            _mainLineText.Location = Translate(post.MainLineEndPoint, dx, dy);

            var mainTextAngle = AngleCalcs.GetVectorDirectionsInDegree(_mainLine.StartPoint, _mainLine.EndPoint);
            _mainLineText.TextAngle = Utility.GetTextAngle(mainTextAngle);
            _mainLineText.OffsetAngle = _mainLineText.TextAngle + 90;
            // Main and side labels show the negated slope as a percentage, followed by the line's
            // heading in brackets.
            if (post.IsOverSurface && post.ShowMainLine && visible)
            {
                _mainLineText.Text = string.Format("{0} [{1}]", Utility.FormatPercentage(-post.MainLineSlope, 3),
                    Utility.FormatAngleDeg(post.Heading));
            }
            else
            {
                _mainLineText.Text = "";
            }

            _sideLineText.Location = Translate(post.SideLineEndPoint, dx, dy);
            _sideLineText.TextAngle = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(_sideLine.StartPoint,
                _sideLine.EndPoint));
            _sideLineText.OffsetAngle = _sideLineText.TextAngle + 90;
            if (post.IsOverSurface && post.ShowSideLine && visible)
            {
                _sideLineText.Text = string.Format("{0} [{1}]", Utility.FormatPercentage(-post.SideLineSlope, 3),
                    Utility.FormatAngleDeg(post.SideLineHeading));
            }
            else
            {
                _sideLineText.Text = "";
            }

            _slopeLineText.Location = Translate(post.SlopeLineEndPoint, dx, dy);
            _slopeLineText.TextAngle =
                Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(_slopeLine.StartPoint, _slopeLine.EndPoint));
            _slopeLineText.OffsetAngle = _slopeLineText.TextAngle + 90;
            var text = "";
            // The slope label is empty off the surface, and it adds the heading in brackets only
            // when the main and side lines are not visible.
            if (post.IsOverSurface)
            {
                var txt = Utility.FormatPercentage(-post.Slope, 3);
                text = visible
                    ? txt
                    : string.Format("{0} [{1}]", txt, Utility.FormatAngleDeg(post.SlopeLineHeading));
            }

            _slopeLineText.Text = text;

            // The base and size nodes stay unshifted, the heading node follows the indicator
            // offset, and the indicator node sits on IndicatorBasePoint.
            _nodes[0].CenterUtm = post.BasePointUtm;
            _nodes[1].CenterUtm = post.SizePoint;
            _nodes[2].CenterUtm = Translate(post.HeadingPoint, dx, dy);
            _nodes[3].CenterUtm = post.IndicatorBasePoint;

            // A count of 4 is passed only when the indicator is separated; the indicator node is
            // the fourth one added to the list.
            var nodeCount = post.SeparatedIndicator ? 4 : 3;
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList(nodeCount)));

            var redraw = false;
            // The list is rebuilt on each call. The thumbnail editor leaves out the area square,
            // and HideMaxSlopeLine leaves out the slope line and its label.
            var shapes = new List<IShape>() {_angleShape, _angleText};
            if (!IsThumbviewEditor)
            {
                shapes.Add(_areaPolyline);
            }
            shapes.Add(_mainLine);
            shapes.Add(_sideLine);
            if (post.HideMaxSlopeLine)
            {
                if (shapes.Contains(_slopeLine))
                {
                    shapes.Remove(_slopeLine);
                    redraw = true;
                }
            }
            else
            {
                shapes.Add(_slopeLine);
            }
            shapes.Add(_mainLineText);
            shapes.Add(_sideLineText);
            if (post.HideMaxSlopeLine)
            {
                if (shapes.Contains(_slopeLineText))
                {
                    shapes.Remove(_slopeLineText);
                    redraw = true;
                }
            }
            else
            {
                shapes.Add(_slopeLineText);
            }
            if (redraw)
            {
                MapControl.SetInteractiveShapes(MapperLayerNameShapes, shapes);
            }
            else
            {
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            }

            // Outside Edit mode the nodes are still placed but set hidden.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }

            SetZIndex(ZIndex);
            // The thumbnail is refreshed except in print editors and while a node is being
            // dragged.
            if (!_isPrintEditor && !IsDraggingNode) post.UpdateThumbview();
        }

        /// <summary>
        /// Nodes sit one z level above the shapes so their handles draw on top of the lines.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
        }

        /// <summary>
        /// Shifts a point by the separated-indicator offset; zero offsets give back an equal point.
        /// </summary>
        public static Point Translate(Point point, double dx, double dy)
        {
            return new Point(point.X + dx, point.Y + dy);
        }

        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var post = Layer as SlopeIndicator;

            // Returns early when the state counter still matches the last update made here, so
            // repeated notifications within one state redraw once.
            if (post.StateCounter == _previousUpdateStateCounter) return;

            switch (args.PropertyName)
            {
                case "BasePointUtm":
                case "Heading":
                case "AreaSize":
                case "Geometry":
                case "LineColor":
                case "LineThickness":
                case "SlopeLineColor":
                case "SlopeLineThickness":
                case "IndicatorBasePoint":
                case "ShowLineLengthsRelativeToMain":
                case "ReferenceLineLength":
                    Update(false);
                    _previousUpdateStateCounter = post.StateCounter;
                    break;
                // Both layers are cleared first, so the redraw starts from empty layers when the
                // slope line and its label are dropped or restored.
                case "HideMaxSlopeLine":
                    Clear();
                    Update(false);
                    _previousUpdateStateCounter = post.StateCounter;
                    break;
                // Only the node layer is deleted, because separating the indicator changes the
                // node count between 3 and 4.
                case "SeparatedIndicator":
                    MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                    Update(false);
                    _previousUpdateStateCounter = post.StateCounter;
                    break;
            }
        }

        /// <summary>
        /// Going from Edit to None clears and redraws, so the nodes come back hidden and the area
        /// square gets zero width. Going from None to Edit redraws without hiding the nodes. Other
        /// transitions do nothing here.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                Clear();
                Update(false);
                return;
            }

            if (previousEditMode == OverlayEditMode.None && currentEditMode == OverlayEditMode.Edit)
            {
                Update(false);
            }
        }

        /// <summary>
        /// The control window works on the layer through its DataContext and is owned by the parent
        /// window.
        /// </summary>
        public override Window CreateControlWindow()
        {
            var window = new WindowSlopeIndicatorControls();
            window.DataContext = Layer;

            window.Owner = ParentWindow;

            return window;
        }
    }
}
