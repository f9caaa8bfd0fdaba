/*
 * Edits and draws a strip overlay: a baseline arrow, a topline arrow, a width measurement arrow
 * with a distance label, and three draggable nodes for the origin, rotation and width. Creation
 * takes two clicks. The first fixes the origin and a default width, mouse moves then set bearing
 * and length, and the second runs the create command. Drags map node names to indices 0 to 2 for
 * MoveVertex. Update copies the layer's points into lazily built nodes and shapes and pushes them
 * to a shape layer and a node layer one z level above it; the listed layer property changes call
 * Update.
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
    public class StripOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Nodes are built once and reused; GetVertexIndex and the mouse-down handler compare drag
        /// keys with their PointName constants.
        /// </summary>
        private DraggablePoint _originNode_;
        private DraggablePoint _rotateNode_;
        private DraggablePoint _widthNode_;
        private ShapeArrow _line1Shape_;
        private ShapeArrow _line2Shape_;
        private ShapeArrow _widthShape_;
        private ShapeText _widthText_;

        public StripOverlayEditor(MapControl mapper, StripOverlay layer)
            : base(mapper, layer)
        {
        }

        private DraggablePoint _originNode
        {
            get
            {
                return _originNode_ ?? (_originNode_ = new DraggablePoint
                {
                    DisplayName = false,
                    PointName = START_NODE_NAME,
                    PointToolTip = "Click and drag to move",
                    DraggablePointType = DraggablePointTypes.Square,
                    FillColor = NODE_COLOR,
                    PixelWidth = 12,
                    PixelHeight = 12
                });
            }
        }

        /// <summary>
        /// Update places this node on BaselineEnd; it is vertex index 1.
        /// </summary>
        private DraggablePoint _rotateNode
        {
            get
            {
                return _rotateNode_ ?? (_rotateNode_ = new DraggablePoint
                {
                    DisplayName = false,
                    PointName = ROTATION_NODE_NAME,
                    PointToolTip = "Click and drag to rotate",
                    DraggablePointType = DraggablePointTypes.Circle,
                    FillColor = NODE_COLOR,
                    PixelWidth = 14,
                    PixelHeight = 14
                });
            }
        }

        private DraggablePoint _widthNode
        {
            get
            {
                return _widthNode_ ?? (_widthNode_ = new DraggablePoint
                {
                    DisplayName = false,
                    PointName = WIDTH_NODE_NAME,
                    PointToolTip = "Click and drag change width",
                    DraggablePointType = DraggablePointTypes.Triangle,
                    FillColor = NODE_COLOR,
                    PixelWidth = 12,
                    PixelHeight = 12
                });
            }
        }

        /// <summary>
        /// The baseline and topline arrows use head size 14, and Update takes from the layer which
        /// ends carry heads.
        /// </summary>
        private ShapeArrow _line1Shape
        {
            get
            {
                return _line1Shape_ ?? (_line1Shape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2,
                    DashStyles.Solid, true, true, null, 1)
                {
                    ArrowHeadSize = 14
                });
            }
        }

        private ShapeArrow _line2Shape
        {
            get
            {
                return _line2Shape_ ?? (_line2Shape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2,
                    DashStyles.Solid, true, true, null, 2)
                {
                    ArrowHeadSize = 14
                });
            }
        }

        /// <summary>
        /// Width measurement arrow in the shared measurement colour, thickness and dash style,
        /// drawn from the width point to the origin.
        /// </summary>
        private ShapeArrow _widthShape
        {
            get
            {
                return _widthShape_ ?? (_widthShape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0),
                    MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, null, 3)
                {
                    ArrowHeadSize = 12
                });
            }
        }

        private ShapeText _widthText
        {
            get
            {
                return _widthText_ ??
                    (_widthText_ = new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize)
                    {
                        Id = 4,
                        Offset = 8
                    });
            }
        }

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.PickPoint; }
        }

        /// <summary>
        /// Saves the dragged node's current position in DragUndoPoint before the move: the origin,
        /// the baseline end or the width point.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            var post = Layer as StripOverlay;

            if (dragData.Key == START_NODE_NAME)
            {
                DragUndoPoint = post.Origin;
            }
            else if (dragData.Key == ROTATION_NODE_NAME)
            {
                DragUndoPoint = post.BaselineEnd;
            }
            else if (dragData.Key == WIDTH_NODE_NAME)
            {
                DragUndoPoint = post.WidthPoint;
            }
        }

        /// <summary>
        /// During a drag the vertex is moved with true; the mouse-up handler repeats the move with
        /// false at the release point.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var index = GetVertexIndex(dragData.Key);
            var geoPosition = dragData.Value;
            MoveVertex(index, geoPosition.X, geoPosition.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            var index = GetVertexIndex(dragData.Key);
            var geoPosition = dragData.Value;
            MoveVertex(index, geoPosition.X, geoPosition.Y, false);
        }

        /// <summary>
        /// Maps node names to the vertex indices used by MoveVertex: start 0, rotation 1, width 2,
        /// and any other name -1.
        /// </summary>
        protected int GetVertexIndex(string nodeName)
        {
            var index = -1;
            switch (nodeName)
            {
                case START_NODE_NAME:
                    index = 0;
                    break;
                case ROTATION_NODE_NAME:
                    index = 1;
                    break;
                case WIDTH_NODE_NAME:
                    index = 2;
                    break;
            }
            return index;
        }

        /// <summary>
        /// Map clicks are handled only in create mode at step 0; once CreateState is 1, only the
        /// shape mouse-down handler reaches processMouseDown.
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
        /// Converts the click's pixel position to map coordinates; this path does not check
        /// CreateState, so it serves both creation steps.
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
        /// Step 0 with a left click places the origin with length 0 and bearing 90 and lets
        /// InitializeProperties fill Width. If Width is still 0, it uses a tenth of the smaller
        /// side of the visible map, rounded; a 500 by 300 view gives 30. A right click at step 0
        /// does nothing.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            var post = Layer as StripOverlay;
            var rightClick = Mouse.RightButton == MouseButtonState.Pressed;

            switch (CreateState)
            {
                case 0:
                    if (!rightClick)
                    {
                        post.Origin = geoLocation;
                        post.Length = 0;
                        post.Bearing = 90;
                        InitializeProperties(post, new[] { "Width" });
                        if (post.Width == 0)
                        {
                            var rect = MapControl.ViewCoordinatesReal;
                            var width = Math.Min(rect.Width / 10.0, rect.Height / 10.0);
                            post.Width = Math.Round(width);
                        }

                        CreateState = 1;
                    }
                    break;
                // Step 1: a left click leaves create mode and runs the create command, and a right
                // click deletes the layers. Both return to step 0.
                case 1:
                    if (!rightClick)
                    {
                        EditMode = OverlayEditMode.None;
                        Commands.CreateStrip.Execute(post, MapControl);
                    }
                    else
                    {
                        Clear();
                    }

                    CreateState = 0;
                    break;
            }
        }

        /// <summary>
        /// Between the two clicks the cursor sets the strip. Bearing is 90 minus the returned
        /// angle, so angle 0 gives 90 and angle 90 gives 0. Length is twice the distance from the
        /// origin, so a cursor 15 units away gives 30.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            var post = Layer as StripOverlay;
            var geoLocation = e.location_Real;

            switch (CreateState)
            {
                case 0:
                    break;
                case 1:
                    double angle;
                    var length = Utility.GetDistanceAngle(post.Origin, geoLocation, out angle);
                    post.Bearing = 90 - angle;
                    post.Length = length*2;
                    break;
            }
        }

        public override void Update()
        {
            var post = Layer as StripOverlay;
            var originBasePoint = post.BaselineEnd;
            var widthPoint = post.WidthPoint;

            _originNode.CenterUtm = post.Origin;
            _rotateNode.CenterUtm = originBasePoint;
            _widthNode.CenterUtm = post.WidthPoint;

            // Both strip lines take colour, thickness and arrow-head settings from the layer, so a
            // change to any of them needs only a redraw.
            _line1Shape.StartPoint = post.BaselineStart;
            _line1Shape.EndPoint = originBasePoint;
            _line1Shape.LineColor = post.LineColor;
            _line1Shape.LineWidth = post.LineThickness;
            _line1Shape.ArrowAtStart = post.ArrowAtStart;
            _line1Shape.ArrowAtEnd = post.ArrowAtEnd;

            _line2Shape.StartPoint = post.ToplineStart;
            _line2Shape.EndPoint = post.ToplineEnd;
            _line2Shape.LineColor = post.LineColor;
            _line2Shape.LineWidth = post.LineThickness;
            _line2Shape.ArrowAtStart = post.ArrowAtStart;
            _line2Shape.ArrowAtEnd = post.ArrowAtEnd;

            // Its label sits at the midpoint between the width point and the origin, turned by
            // GetTextAngle from the line direction and offset at 90 degrees to it.
            _widthShape.StartPoint = widthPoint;
            _widthShape.EndPoint = post.Origin;
            _widthText.Location = Utility.GetCenter(widthPoint, post.Origin);
            _widthText.Text = Utility.FormatDistance(post.Width);
            _widthText.TextAngle = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(widthPoint,
                post.Origin));
            _widthText.OffsetAngle = _widthText.TextAngle + 90;
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>
            {
                _originNode,
                _rotateNode,
                _widthNode
            });
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>
            {
                _widthShape,
                _widthText,
                _line1Shape,
                _line2Shape
            });

            // Nodes are pushed in every mode but hidden outside Edit.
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
        /// Nodes sit one z level above the shapes so the handles draw over the lines.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
        }

        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        /// <summary>
        /// Each listed property change redraws at once; there is no state-counter check here, so
        /// every notification triggers an Update.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case "Origin":
                case "Length":
                case "Width":
                case "Bearing":
                case "LineColor":
                case "LineThickness":
                case "ArrowAtStart":
                case "ArrowAtEnd":
                case "DisplayName":
                    Update();
                    break;
            }
        }

        /// <summary>
        /// The control window works on the layer through its DataContext and is owned by the parent
        /// window.
        /// </summary>
        public override Window CreateControlWindow()
        {
            var window = new WindowStripControls();
            window.DataContext = Layer;
            window.Owner = ParentWindow;
            return window;
        }
    }
}
