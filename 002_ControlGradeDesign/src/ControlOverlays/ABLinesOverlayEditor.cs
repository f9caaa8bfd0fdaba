/*
 * Edits an AB-lines overlay on a map. In create mode a first left click fixes point A and point B
 * then follows the mouse. A second left click fixes B, sets default extents, leaves create mode
 * and runs the CreateABLines command, while a right click at that stage clears the drawing. Update
 * rebuilds every shape from the layer's properties: the centre line, an extent rectangle, dashed
 * half-swath lines, an arrow and label per swath pass on each side, and six draggable nodes,
 * spread over four map layers stacked by SetZIndex. Layer property changes reach Update through a
 * dispatcher throttle, and node drags go to MoveVertex by node index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using Mapper;
using Shapes;
using Color = System.Windows.Media.Color;

namespace ControlOverlays
{
    public class ABLinesOverlayEditor : OverlayEditor
    {
        public ABLinesOverlay Layer => Overlay as ABLinesOverlay;

        #region Constructors and Private Variables
        /// <summary>
        /// The layer's StateCounter at the last update request. A property change that arrives
        /// while the counter still equals it is ignored, so one state change kicks the throttle at
        /// most once.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Names returned by NodeList.Add for the six nodes. The drag handlers compare event keys
        /// against them, and they stay null until _nodes is first read.
        /// </summary>
        private string _nodeA, _nodeB, _nodeLength, _nodeWidthLeft, _nodeLength2, _nodeWidthRight;
        private NodeList _nodes_;
        /// <summary>
        /// Builds the node list on first read. The Add order fixes the indices that Update writes
        /// to and that GetIndexByName returns for MoveVertex: 0 A, 1 B, 2 LengthNodeBPoint, 3
        /// WidthNodeLeftPoint, 4 LengthNodeAPoint, 5 WidthNodeRightPoint.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _nodeA = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                    _nodeB = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Circle, NODE_COLOR, 14);
                    _nodeLength = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeWidthLeft = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeLength2 = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeWidthRight = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Triangle, NODE_COLOR, 12);
                }
                return _nodes_;
            }
        }
        private ShapeCircle _pointA, _pointB;
        /// <summary>
        /// Each of these shapes is created once on first read and afterwards only moved or restyled
        /// by Update, so the same instances go to the map layers on every redraw.
        /// </summary>
        private ShapeCircle _pointACircle => _pointA ?? (_pointA = new ShapeCircle(new Point(0, 0), 4, Brushes.LightBlue, Brushes.Black, 0.7f));
        private ShapeCircle _pointBCircle => _pointB ?? (_pointB = new ShapeCircle(new Point(0, 0), 4, Brushes.LightBlue, Brushes.Black, 0.7f, id: 1));
        private ShapePolyLine _extentPolyline_;
        /// <summary>
        /// Has five points so the rectangle closes: Update writes the four corners and repeats the
        /// first corner as the last point.
        /// </summary>
        private ShapePolyLine _extentPolyline => _extentPolyline_ ?? (_extentPolyline_ = new ShapePolyLine(new Point[5], Colors.LightBlue, 1, DashStyles.Solid, PenLineCap.Square, id: 2));
        private ShapeLine _halfSwathLine1_, _halfSwathLine2_;
        private ShapeLine _halfSwathLine1 => _halfSwathLine1_ ?? (_halfSwathLine1_ = new ShapeLine(new Point(0, 0), new Point(0, 0), Colors.Blue, 1, DashStyles.Dash, id: 5));
        private ShapeLine _halfSwathLine2 => _halfSwathLine2_ ?? (_halfSwathLine2_ = new ShapeLine(new Point(0, 0), new Point(0, 0), Colors.Blue, 1, DashStyles.Dash, id: 6));
        private ShapeList _swathLines_;
        private ShapeList _swathLines => _swathLines_ ?? (_swathLines_ = new ShapeList() { LineColor = Colors.Blue, LineThickness = 2, LineDashStyle = DashStyles.Solid });
        private TextList _swathLabels_;
        private TextList _swathLabels => _swathLabels_ ?? (_swathLabels_ = new TextList());
        private ShapeText _pointAText_;
        private ShapeText _pointAText => _pointAText_ ?? (_pointAText_ = new ShapeText(new Point(0, 0), "A", Colors.Black, fontSize: 14) { Offset = 12, Id = 3 });
        private ShapeText _pointBText_;
        private ShapeText _pointBText => _pointBText_ ?? (_pointBText_ = new ShapeText(new Point(0, 0), "B", Colors.Black, fontSize: 14) { Offset = 12, Id = 4 });
        /// <summary>
        /// Created on the first layer property change with an interval of 100 and Background
        /// priority. It is kicked for each property that affects the drawing.
        /// </summary>
        public DispatcherThrottle UpdateThrottle;

        public ABLinesOverlayEditor(Mapper.MapControl mapper, ABLinesOverlay layer) : base(mapper, layer) { }
        #endregion

        public override ControlGradeDesign.HelperCode.MappingCursorType CreateCursor => ControlGradeDesign.HelperCode.MappingCursorType.PickPoint;

        #region Event Handlers
        #region Interaction
        /// <summary>
        /// Stores the value the pressed node currently controls in DragUndoPoint before any move.
        /// The length nodes map by name: _nodeLength to LengthNodeBPoint and _nodeLength2 to
        /// LengthNodeAPoint. A key that matches no node leaves DragUndoPoint unchanged.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            if (dragData.Key == _nodeA)
                DragUndoPoint = Layer.PointAUtm;
            else if (dragData.Key == _nodeB)
                DragUndoPoint = Layer.PointBUtm;
            else if (dragData.Key == _nodeLength)
                DragUndoPoint = Layer.LengthNodeBPoint;
            else if (dragData.Key == _nodeWidthLeft)
                DragUndoPoint = Layer.WidthNodeLeftPoint;
            else if (dragData.Key == _nodeLength2)
                DragUndoPoint = Layer.LengthNodeAPoint;
            else if (dragData.Key == _nodeWidthRight)
                DragUndoPoint = Layer.WidthNodeRightPoint;
        }

        /// <summary>
        /// Each drag step passes the node's creation-order index and the pointer location to
        /// MoveVertex with true. Reading _nodes_ instead of _nodes means no node list is built
        /// here. If there is no list, the case is only reported to telemetry.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_nodes_ != null)
            {
                var index = _nodes_.GetIndexByName(dragData.Key);
                var loc = dragData.Value;
                MoveVertex(index, loc.X, loc.Y, true);
            }
            else
            {
                CommonLib.Telemetry.Error("Somehow had no nodes when dragging an AB line");
            }
        }

        /// <summary>
        /// On release the move is repeated with false after the base handler has run, giving
        /// MoveVertex the final position.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            var index = _nodes_.GetIndexByName(dragData.Key);
            var loc = dragData.Value;
            MoveVertex(index, loc.X, loc.Y, false);
        }

        /// <summary>
        /// Only the click that places A is handled here. Once CreateState is 1 this handler
        /// returns, so the click that fixes B has to arrive through MapControl_ShapeMouseDownEvent.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
                return;

            if (CreateState != 0)
                return;

            var geoLocation = e.location_Real;

            processMouseDown(geoLocation);
        }

        /// <summary>Updates the construction on mouse down event.</summary>
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
                return;

            // Shape event arguments carry only the WPF mouse arguments, so the position relative
            // to MapControl is converted here from pixels to map coordinates.
            var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));

            processMouseDown(geoLocation);
        }

        /// <summary>
        /// Two-step creation driven by CreateState. A right click in state 0 does nothing, and in
        /// state 1 it calls Clear and returns to state 0. Example of the defaults set by a left
        /// click in state 1: A (0,0), B (100,0) and SwathWidth 10 give AreaLengthA and AreaLengthB
        /// of 125 each and AreaWidthLeft and AreaWidthRight of 32.5 each.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            // The button is read from the global Mouse state, not from the event, so a right
            // button held during any click counts as a right click.
            var rightClick = Mouse.RightButton == MouseButtonState.Pressed;

            switch (CreateState)
            {
                case 0:
                    if (!rightClick)
                    {
                        Layer.PointAUtm = geoLocation;
                        CreateState++;
                    }
                    break;
                case 1:
                    if (!rightClick)
                    {
                        Layer.PointBUtm = geoLocation;
                        //Set extents
                        Layer.AreaLengthA = 1.25 * (Layer.PointAUtm - Layer.PointBUtm).Length;
                        Layer.AreaLengthB = Layer.AreaLengthA;
                        Layer.AreaWidthLeft = 3.25 * Layer.SwathWidth;
                        Layer.AreaWidthRight = Layer.AreaWidthLeft;
                        // EditMode leaves Create before the command runs, so any later Update
                        // takes the full drawing path instead of returning after the three
                        // create-mode shapes.
                        EditMode = OverlayEditMode.None;
                        Commands.CreateABLines.Execute(Layer, MapControl);
                    }
                    else
                    {
                        Clear();
                    }
                    // Both outcomes end at state 0, ready for a new point A.
                    CreateState = 0;
                    break;
            }
        }

        /// <summary>
        /// While the editor waits for the second click, B tracks the cursor. PointBUtm is one of
        /// the properties that OnLayerPropertyChanged redraws for.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
                return;

            var geoLocation = e.location_Real;
            switch (CreateState)
            {
                case 1:
                    Layer.PointBUtm = geoLocation;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// The default token is never cancelled, so this overload always runs to the end.
        /// </summary>
        public override void Update() => Update(new CancellationToken());

        /// <summary>
        /// Rebuilds the shapes from the layer and pushes them to the map, checking for cancellation
        /// between stages so a cancelled run stops before touching later layers. In create mode
        /// only the A and B circles and the A label are drawn. Otherwise nothing is drawn while the
        /// layer is inactive or either point has an invalid latitude or longitude.
        /// </summary>
        public void Update(CancellationToken cancel)
        {
            _pointACircle.Center = Layer.PointAUtm;
            _pointBCircle.Center = Layer.PointBUtm;
            cancel.ThrowIfCancellationRequested();

            _pointAText.Location = Layer.PointAUtm;
            // B's label copies this offset angle further down.
            _pointAText.OffsetAngle = 180 - Layer.Heading;

            if (EditMode == OverlayEditMode.Create)
            {
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape> { _pointACircle, _pointBCircle, _pointAText });
                SetZIndex(ZIndex);
                return;
            }

            if (!Layer.IsActive || !CommonLib.HelperCode.SphericalCoordCalcs.IsValidLatLon(Layer.PointALat, Layer.PointALon) || !CommonLib.HelperCode.SphericalCoordCalcs.IsValidLatLon(Layer.PointBLat, Layer.PointBLon))
                return;

            _pointBText.Location = Layer.PointBUtm;
            _pointBText.OffsetAngle = _pointAText.OffsetAngle;

            var center = Mapper.Utility.GetCenter(Layer.PointAUtm, Layer.PointBUtm);
            // Map-angle form of Heading used by MovePoint and OffsetLine: Heading 0 gives 90 and
            // Heading 90 gives 0. Adding 180 points backwards along the line, and adding 90 points
            // across it.
            var headingUtm = 90 - Layer.Heading;
            // The line runs AreaLengthA back and AreaLengthB forward from the midpoint of A and B.
            // With A (0,0), B (100,0) and 125 each way, it spans 250 units centred on (50,0).
            var polyP1 = Mapper.Utility.MovePoint(center, Layer.AreaLengthA, headingUtm + 180);
            var polyP2 = Mapper.Utility.MovePoint(center, Layer.AreaLengthB, headingUtm);
            // The right side uses a negative offset along headingUtm + 90 and the left side a
            // positive one. The ends of the two offset copies of the line are the rectangle's
            // corners.
            Mapper.Utility.OffsetLine(polyP1, polyP2, -Layer.AreaWidthRight, headingUtm + 90, out var v1Start, out var v1End);
            Mapper.Utility.OffsetLine(polyP1, polyP2, Layer.AreaWidthLeft, headingUtm + 90, out var v2Start, out var v2End);

            _extentPolyline.Points[0] = v1Start;
            _extentPolyline.Points[1] = v2Start;
            _extentPolyline.Points[2] = v2End;
            _extentPolyline.Points[3] = v1End;
            _extentPolyline.Points[4] = v1Start;
            cancel.ThrowIfCancellationRequested();

            // Dashed lines half a swath to each side of the centre line.
            Mapper.Utility.OffsetLine(polyP1, polyP2, -Layer.SwathWidth / 2.0, headingUtm + 90, out var lS, out var lE);
            Mapper.Utility.OffsetLine(polyP1, polyP2, Layer.SwathWidth / 2.0, headingUtm + 90, out var lS2, out var lE2);

            _halfSwathLine1.StartPoint = lS;
            _halfSwathLine1.EndPoint = lE;
            _halfSwathLine1.LineColor = Layer.LineColor;
            _halfSwathLine1.LineWidth = Layer.LineThickness;
            _halfSwathLine2.StartPoint = lS2;
            _halfSwathLine2.EndPoint = lE2;
            _halfSwathLine2.LineColor = Layer.LineColor;
            _halfSwathLine2.LineWidth = Layer.LineThickness;

            // When passes were removed, layers 2 and 3 are deleted so their surplus shapes do not
            // stay on the map. The shorter lists are pushed to them again below.
            var refreshSwathLines = updateSwathLinesCount();

            if (refreshSwathLines)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            }
            var index = 0;
            // Slot 0 of the swath list is the centre arrow from polyP1 to polyP2. It has no label,
            // which is why labels are read at index - 1.
            var arrow = _swathLines[index++] as ShapeArrow;
            arrow.LineColor = Layer.LineColor;
            arrow.LineWidth = Layer.LineThickness;
            arrow.StartPoint = polyP1;
            arrow.EndPoint = polyP2;
            // Right-side passes are the whole swaths that fit in AreaWidthRight. With 32.5 and
            // SwathWidth 10 there are 3 passes at offsets 10, 20 and 30, formatted with -1 to -3
            // and stored in line slots 1 to 3.
            var numberOfPasses = (int)Math.Floor(Layer.AreaWidthRight / Layer.SwathWidth);
            for (var i = 1; i <= numberOfPasses; i++)
            {
                var distance = i * Layer.SwathWidth;

                Mapper.Utility.OffsetLine(polyP1, polyP2, -distance, headingUtm + 90, out lS, out lE);

                var arrow1 = _swathLines[index] as ShapeArrow;
                arrow1.StartPoint = lS;
                arrow1.EndPoint = lE;
                arrow1.LineColor = Layer.LineColor;
                arrow1.LineWidth = Layer.LineThickness;

                var text1 = _swathLabels[index - 1];
                text1.Text = Layer.FormatSwathDistance(distance, -i);
                text1.Location = Mapper.Utility.OffsetPoint(center, -distance, headingUtm + 90);
                text1.Offset = text1.Size * 0.6;
                text1.TextAngle = Mapper.Utility.GetTextAngle(headingUtm);
                text1.OffsetAngle = text1.TextAngle + 90;
                index++;
            }
            // Left-side passes continue from the same index. With 3 passes on each side, they fill
            // line slots 4 to 6 and label slots 3 to 5, matching the counts from
            // updateSwathLinesCount.
            numberOfPasses = (int)Math.Floor(Layer.AreaWidthLeft / Layer.SwathWidth);
            for (var i = 1; i <= numberOfPasses; i++)
            {
                var distance = i * Layer.SwathWidth;

                Mapper.Utility.OffsetLine(polyP1, polyP2, distance, headingUtm + 90, out lS, out lE);

                var line = _swathLines[index] as ShapeArrow;
                line.StartPoint = lS;
                line.EndPoint = lE;
                line.LineColor = Layer.LineColor;
                line.LineWidth = Layer.LineThickness;

                var text = _swathLabels[index - 1];
                text.Text = Layer.FormatSwathDistance(distance, i);
                text.Location = Mapper.Utility.OffsetPoint(center, distance, headingUtm + 90);
                text.Offset = text.Size * 0.6;
                text.TextAngle = Mapper.Utility.GetTextAngle(headingUtm);
                text.OffsetAngle = text.TextAngle + 90;
                index++;
            }

            // Indices follow the Add order in _nodes. Reading _nodes here creates the list on the
            // first full update.
            _nodes[0].CenterUtm = Layer.PointAUtm;
            _nodes[1].CenterUtm = Layer.PointBUtm;
            _nodes[2].CenterUtm = Layer.LengthNodeBPoint;
            _nodes[3].CenterUtm = Layer.WidthNodeLeftPoint;
            _nodes[4].CenterUtm = Layer.LengthNodeAPoint;
            _nodes[5].CenterUtm = Layer.WidthNodeRightPoint;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<Mapper.HelperCode.DraggablePoint>(_nodes.GetList()), true, true, 1);

            var selectionPath = new List<IShape>
            {
                _pointACircle,
                _pointBCircle,
                _pointAText,
                _pointBText
            };
            // The extent rectangle is shown only in Edit mode.
            if (EditMode == OverlayEditMode.Edit)
                selectionPath.Add(_extentPolyline);
            selectionPath.Add(_halfSwathLine1);
            selectionPath.Add(_halfSwathLine2);

            cancel.ThrowIfCancellationRequested();
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, selectionPath);

            cancel.ThrowIfCancellationRequested();
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_swathLines.GetList()));
            cancel.ThrowIfCancellationRequested();
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, new List<IShape>(_swathLabels.GetList()));
            cancel.ThrowIfCancellationRequested();

            // Nodes are hidden whenever the editor is not in Edit mode.
            if (EditMode != OverlayEditMode.Edit)
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

            cancel.ThrowIfCancellationRequested();
            SetZIndex(ZIndex);
            cancel.ThrowIfCancellationRequested();
            // The thumbnail is not refreshed for print editors or while a node is being dragged.
            if (!_isPrintEditor && !IsDraggingNode)
            {
                cancel.ThrowIfCancellationRequested();
                Layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Stacks the four layers: outline shapes at zIndex, swath arrows above them, labels above
        /// those, and draggable nodes on top.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 3);
        }

        /// <summary>
        /// Sizes the swath lists for the current widths: one centre line plus the whole passes on
        /// each side, and one label per pass. Example: AreaWidthLeft and AreaWidthRight of 32.5
        /// with SwathWidth 10 need 7 lines and 6 labels. A surplus is passed to Remove as a count.
        /// A shortage is filled with new items whose ids continue from the current count, and new
        /// labels start empty for Update to fill.
        /// </summary>
        private bool updateSwathLinesCount() // Returns true if it deleted extra lines
        {
            var layer = Layer;
            var wasDeleted = false;
            var requiredLineCount = 1 + (int)Math.Floor(layer.AreaWidthLeft / layer.SwathWidth) + (int)Math.Floor(layer.AreaWidthRight / layer.SwathWidth);
            var requiredLabelCount = requiredLineCount - 1;
            if (_swathLines.Count > requiredLineCount)
            {
                _swathLines.Remove(_swathLines.Count - requiredLineCount);
                _swathLabels.Remove(_swathLabels.Count - requiredLabelCount);
                wasDeleted = true;
            }
            while (_swathLines.Count < requiredLineCount)
                _swathLines.AddLine(_swathLines.Count + 1);
            while (_swathLabels.Count < requiredLabelCount)
                _swathLabels.Add("", MeasurementTextColor, MeasurementTextSize, _swathLabels.Count + 1);
            return wasDeleted;
        }

        /// <summary>Clears the vector layer.</summary>
        public override void Clear()
        {
            // Removes all four layers, including the node layer.
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Created here, so property-driven updates only become possible once the first change
            // has arrived.
            if (UpdateThrottle == null)
                UpdateThrottle = new DispatcherThrottle(100, Update, priority: System.Windows.Threading.DispatcherPriority.Background);

            base.OnLayerPropertyChanged(sender, args);

            // Nothing happens when the layer's state has not advanced since the last update
            // request.
            if (Layer.StateCounter == _previousUpdateStateCounter)
                return;

            // While creating or editing, a swath width that gives more than 1000 passes across the
            // total width sets SwathDistanceFormat to None. For example, widths of 500 and 500
            // with SwathWidth 0.5 give 2000.
            if (args.PropertyName == nameof(Layer.SwathWidth))
                if (EditMode != OverlayEditMode.None && (Layer.AreaWidthRight + Layer.AreaWidthLeft) / Layer.SwathWidth > 1000)
                    Layer.SwathDistanceFormat = SwathDistanceFormat.None;

            // Only these drawing-related properties kick the throttle and record the counter.
            // Other changes leave _previousUpdateStateCounter as it was.
            switch (args.PropertyName)
            {
                case nameof(Layer.PointAUtm):
                case nameof(Layer.PointBUtm):
                case nameof(Layer.LineColor):
                case nameof(Layer.Heading):
                case nameof(Layer.SwathWidth):
                case nameof(Layer.AreaLength):
                case nameof(Layer.AreaLengthA):
                case nameof(Layer.AreaLengthB):
                case nameof(Layer.AreaWidthLeft):
                case nameof(Layer.LineThickness):
                case nameof(Layer.AreaWidthRight):
                case nameof(Layer.SwathDistanceFormat):
                case nameof(Layer.SwathDistanceDecimalPlaces):
                    UpdateThrottle.Kick();
                    _previousUpdateStateCounter = Layer.StateCounter;
                    break;
            }
        }

        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            // Leaving Edit clears every layer before redrawing, which removes the extent rectangle
            // and rebuilds the nodes hidden. Entering Edit just redraws. Other transitions do
            // nothing here.
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                Clear();
                Update();
            }
            else if (previousEditMode == OverlayEditMode.None && currentEditMode == OverlayEditMode.Edit)
            {
                Update();
            }
        }

        /// <summary>
        /// The window receives this overlay as its Layer and is owned by ParentWindow.
        /// </summary>
        public override Window CreateControlWindow() => new WindowABLinesControls { Layer = Layer, Owner = ParentWindow };

        #endregion
    }
}
