/*
 * Lets the user draw and edit a circle overlay on the map. The first left click sets the center,
 * mouse movement then sets the radius and angle, and a second left click runs the CreateCircle
 * command, while a right click cancels. Dragging either handle moves vertex 0 (the center) or
 * vertex 1 (the radius point) through the base editor's MoveVertex. Every change ends in Update,
 * which copies the layer's values into lazily built handles, the circle, a dimension arrow and two
 * labels, and then pushes them to two map layers. Layer property changes also call Update, so the
 * graphics follow edits made in the controls window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ControlGradeDesign.HelperCode;
using Mapper;
using Mapper.HelperCode;
using Shapes;

namespace ControlOverlays
{
    public class CircleOverlayEditor : OverlayEditor
    {
        #region Constructors and variable definitions
        /// <summary>
        /// Backing field for _centerNode. The fields ending in an underscore are filled on the
        /// first read of their property and then reused, so Update moves the same objects instead
        /// of creating new ones.
        /// </summary>
        private DraggablePoint _centerNode_ = null;
        /// <summary>
        /// Round 14-pixel handle for the radius point. The drag handlers tell the two nodes apart
        /// only by comparing PointName with CENTER_NODE_NAME, so this node is treated as vertex 1.
        /// </summary>
        private DraggablePoint _radiusNode {
            get {
                if(_radiusNod_e == null) {
                    _radiusNod_e = new DraggablePoint() {
                        DisplayName = false,
                        PointName = RADIUS_NODE_NAME,
                        PointToolTip = "Click and drag",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = OverlayEditor.NODE_COLOR,
                        PixelWidth = 14d,
                        PixelHeight = 14d
                    };
                }
                return _radiusNod_e;
            }
        }
        private DraggablePoint _radiusNod_e = null;
        /// <summary>
        /// Square 12-pixel handle at the center, named CENTER_NODE_NAME. Any drag event whose key
        /// matches that name is treated as vertex 0.
        /// </summary>
        private DraggablePoint _centerNode {
            get {
                if(_centerNode_ == null) {
                    _centerNode_ = new DraggablePoint() {
                        DisplayName = false,
                        PointName = CENTER_NODE_NAME,
                        PointToolTip = "Click and drag",
                        DraggablePointType = DraggablePointTypes.Square,
                        FillColor = OverlayEditor.NODE_COLOR,
                        PixelWidth = 12d,
                        PixelHeight = 12d
                    };
                }
                return _centerNode_;
            }
        }

        private ShapeCircle _circleShape_ = null;
        private ShapeCircle _circleShape {
            get {
                if(_circleShape_ == null) {
                    // Starts at the origin with zero radius. Update overwrites the center, radius,
                    // outline brush and width before the circle is first drawn.
                    _circleShape_ = new ShapeCircle(new Point(0, 0), 0, TransparentBrush, Brushes.Blue, 2, null, 1) {
                        RadiusIsUtm = true
                    };
                }
                return _circleShape_;
            }
        }
        private ShapeArrow _measurementShape_ = null;
        private ShapeArrow _measurementShape {
            get {
                if(_measurementShape_ == null) {
                    // Dimension arrow from the center to the radius point. Update sets both of its
                    // endpoints from the node positions.
                    _measurementShape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, null, 2) {
                        ArrowHeadSize = 12
                    };
                }
                return _measurementShape_;
            }
        }
        private ShapeText _measurementText_ = null;
        private ShapeText _measurementText
        {
            get
            {
                if (_measurementText_ == null)
                {
                    // Radius label. Its Offset of 8 is applied along the OffsetAngle that Update
                    // sets.
                    _measurementText_ = new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize) { Id = 3, Offset = 8 };
                }
                return _measurementText_;
            }
        }
        private ShapeText _areaText_ = null;
        private ShapeText _areaText
        {
            get
            {
                if (_areaText_ == null)
                {
                    // Area label anchored on the center. Its Offset is chosen in Update, not here.
                    _areaText_ = new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize) { Id = 4 };
                }
                return _areaText_;
            }
        }

        public CircleOverlayEditor (MapControl mapper, CircleOverlay layer) : base(mapper, layer)
        {

        }
        #endregion


        #region Virtual variables
        /// <summary>
        /// Creation starts with a point pick, matching the click that places the center.
        /// </summary>
        public override MappingCursorType CreateCursor
        {
            get
            {
                return MappingCursorType.PickPoint;
            }
        }
        #endregion

        #region MapControl event handlers
        /// <summary>
        /// The base handler runs first. After it, the node's position before the drag (the center
        /// or the radius point) is recorded as DragUndoPoint.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            CircleOverlay layer = Layer as CircleOverlay;
            if (dragData.Key == CENTER_NODE_NAME)
            {
                DragUndoPoint = layer.Center;
            } else
            {
                DragUndoPoint = layer.RadiusPoint;
            }
        }
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Any key other than CENTER_NODE_NAME maps to vertex 1. The trailing true marks these
            // in-drag moves, and the mouse-up handler repeats the call without it for the final
            // position.
            int vertex = dragData.Key == CENTER_NODE_NAME ? 0 : 1;
            Point location = dragData.Value;
            MoveVertex(vertex, location.X, location.Y, true);
        }
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int vertex = dragData.Key == CENTER_NODE_NAME ? 0 : 1;
            Point location = dragData.Value;
            MoveVertex(vertex, location.X, location.Y);
        }

        /// <summary>
        /// Only the first click of creation is taken from here. Once CreateState is 1, clicks reach
        /// processMouseDown only through MapControl_ShapeMouseDownEvent.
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
            Point geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            // Shape events carry a pixel position relative to MapControl. It is converted to real
            // map coordinates to match e.location_Real in the map handler.
            Point geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(geoLocation);
        }
        /// <summary>
        /// Two-step creation state machine. State 0 waits for a left click to set the center, and
        /// state 1 waits for a left click to finish or a right click to cancel. A right click in
        /// state 0 does nothing and leaves the state at 0.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            CircleOverlay layer = Layer as CircleOverlay;
            bool rightButton = Mouse.RightButton == MouseButtonState.Pressed;

            switch(CreateState)
            {
                case 0:
                    if (!rightButton)
                    {
                        layer.Center = geoLocation;
                        // A zero radius keeps the first drawn circle collapsed onto the center
                        // until the mouse moves.
                        layer.Radius = 0;
                        Update();
                        CreateState = 1;
                    }
                    break;
                case 1:
                    if (!rightButton)
                    {
                        // Create mode ends before the command runs, so later mouse moves no longer
                        // resize the circle. The command receives the layer and is routed from
                        // MapControl.
                        EditMode = OverlayEditMode.None;

                        Commands.CreateCircle.Execute(layer, MapControl);
                    }
                    else
                    {
                        // Cancelling removes both map layers but leaves the layer's values as they
                        // were.
                        Clear();
                    }
                    // The state resets for both outcomes, so the next click starts a new circle.
                    CreateState = 0;
                    break;
            }
        }
        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create) { return; }

            CircleOverlay layer = Layer as CircleOverlay;
            Point geoLocation = e.location_Real;

            switch (CreateState)
            {
                case 1:
                    double angle = 0;
                    // The radius is the distance from the center to the cursor, stored as a
                    // single. The angle from the same call is kept so that Update can rotate the
                    // radius label to match.
                    layer.Radius = Convert.ToSingle(Utility.GetDistanceAngle(layer.Center, geoLocation, out angle));
                    layer.Angle = angle;
                    Update();
                    break;
            }
        }

        #endregion
        #region Private functions

        public override void Update()
        {
            CircleOverlay layer = Layer as CircleOverlay;

            _centerNode.CenterUtm = layer.Center;
            _radiusNode.CenterUtm = layer.RadiusPoint;
            _circleShape.Center = layer.Center;
            _circleShape.Radius = layer.Radius;
            _circleShape.BoundaryBrush = new SolidColorBrush(layer.LineColor);
            _circleShape.BoundaryWidth = layer.LineThickness;
            // The arrow runs between the two nodes just positioned, so it always matches the
            // handles.
            _measurementShape.StartPoint = _centerNode.CenterUtm;
            _measurementShape.EndPoint = _radiusNode.CenterUtm;
            _measurementText.Text = Utility.FormatDistance(layer.Radius);
            // The label sits at the arrow's midpoint. For example, a center of (100, 200) and a
            // radius point of (140, 230) give (120, 215).
            _measurementText.Location = new Point((_centerNode.CenterUtm.X + _radiusNode.CenterUtm.X) / 2,
                (_centerNode.CenterUtm.Y + _radiusNode.CenterUtm.Y) / 2);
            _measurementText.TextAngle = Utility.GetTextAngle(layer.Angle);
            // Adding 90 applies the label's offset across the line instead of along it.
            _measurementText.OffsetAngle = _measurementText.TextAngle + 90;
            _areaText.Location = layer.Center;
            // An empty string hides the area value when ShowArea is false, while the label stays
            // in the shape list.
            _areaText.Text = layer.ShowArea ? Utility.FormatArea(layer.Area, 1) : "";
            // The sign follows whether the radius point lies above the center in Y. With a center
            // Y of 200, a radius point Y of 230 gives -12 and a Y of 170 gives 12.
            _areaText.Offset = _radiusNode.CenterUtm.Y > _centerNode.CenterUtm.Y ? -12d : 12d;


            // Update graphics
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>()
                {
                    _centerNode, _radiusNode
                }, true, true, 1);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>()
            {
                _measurementShape, _measurementText, _areaText, _circleShape
            });
            // Handles stay hidden outside Edit mode, so during creation only the circle, arrow and
            // labels appear.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }

            // Applied after both layers have been updated.
            SetZIndex(ZIndex);

            // Save preview image
            if (!_isPrintEditor && !IsDraggingNode)
            {
                // The preview image is not refreshed for the print editor or while a node is being
                // dragged.
                layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Nodes go one level above the shapes, so the handles are drawn over the circle.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);

        }

        /// <summary>
        /// Removes both map layers this editor draws into. Update draws into the same layer names
        /// again.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        /// <summary>
        /// Only geometry and style properties trigger a redraw. Angle is not listed, so the
        /// mouse-move path calls Update itself after setting it.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case "Center":
                case "Radius":
                case "LineColor":
                case "LineThickness":
                case "ShowArea":
                    Update();
                    break;

            }
        }

        /// <summary>
        /// The window binds to the overlay itself, so edits made in it raise the layer property
        /// changes handled above.
        /// </summary>
        public override Window CreateControlWindow()
        {
            return new WindowCircleControls()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }
        #endregion
    }
}
