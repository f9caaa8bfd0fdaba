/*
 * Lets the user draw and edit a polygon overlay on the map, possibly made of several polygons, and
 * draws the polygon outlines plus optional edge-length, corner-angle and area labels. Nodes,
 * per-edge measurement items and angle items are kept in lists that parallel the layer's vertex
 * list, and each polygon's outline and area text parallel its PolygonIndices entries. Update
 * rebuilds these lists through initializeShapes whenever their counts stop matching the layer,
 * then pushes them to three map layers. In Create mode mouse clicks append vertices and a double
 * click finishes the shape. In Edit mode nodes can be dragged or deleted, and a red marker that
 * follows the mouse lets a vertex be inserted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlGradeDesign;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using Shapes;

namespace ControlOverlays
{
    /// <summary>
    /// The PolygonOverlay being edited is reached by casting Layer, so the editor expects Layer to
    /// be a PolygonOverlay.
    /// </summary>
    public class PolygonOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Set when a right-click deletes a node, so that the mouse-up which follows does not move
        /// the removed vertex.
        /// </summary>
        private bool _ignoreNodeMouseUp;
        /// <summary>
        /// Vertex index at which a click on the insertion marker places a new vertex.
        /// MapControl_MouseMoveEvent sets it in Edit mode and MapControl_DraggablePointMouseDown
        /// reads it.
        /// </summary>
        private int _potentialPointIndex;
        /// <summary>
        /// Backing fields for the lazily created shape lists below. Clear only empties the lists,
        /// so the same instances are reused.
        /// </summary>
        private NodeList _nodes_;
        private PolygonList _polygonShapes_;
        private LineList _measurementShapes_;
        private TextList _measurementTexts_;
        private TextList _areaTexts_;
        private ShapeList _angleShapes_;
        private TextList _angleTexts_;

        public PolygonOverlayEditor(Mapper.MapControl mapper, PolygonOverlay layer) : base(mapper, layer)
        {  }

        public PolygonOverlayEditor(Mapper.MapControl mapper, PolygonOverlay layer, PolygonOverlayEditor parentEditor) : base(mapper, layer, parentEditor)
        { }

        /// <summary>
        /// There is one node per layer vertex, in vertex order, so a node's index is also its
        /// vertex index.
        /// </summary>
        private NodeList _nodes => _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));
        private PolygonList _polygonShapes => _polygonShapes_ ?? (_polygonShapes_ = new PolygonList());
        private LineList _measurementShapes => _measurementShapes_ ?? (_measurementShapes_ = new LineList());
        private TextList _measurementTexts => _measurementTexts_ ?? (_measurementTexts_ = new TextList());
        private TextList _areaTexts => _areaTexts_ ?? (_areaTexts_ = new TextList());
        private ShapeList _angleShapes => _angleShapes_ ?? (_angleShapes_ = new ShapeList());
        private TextList _angleTexts => _angleTexts_ ?? (_angleTexts_ = new TextList());

        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

        /// <summary>
        /// A left press on an existing node starts a drag and records the node's start position for
        /// undo. A left press on any point that is not a node (the insertion marker) inserts a
        /// vertex. A right press deletes the node.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;

            var layer = Layer as PolygonOverlay;
            // This is -1 for the insertion marker, because that marker lives on its own layer and
            // is not in _nodes.
            int index = _nodes.GetIndexByName(dragData.Key);

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (index == -1) //add point
                {
                    _ignoreNodeMouseUp = false;
                    // Appends a copy of the last vertex to grow the list by one, so the loop below
                    // can shift every vertex from _potentialPointIndex upward by one slot.
                    layer.AddVertex(layer.Vertices[layer.VertexCount - 1]);
                    for (int i = layer.VertexCount - 1; i >= _potentialPointIndex; i--) //shift the pts up
                    {
                        // Guards against reading index -1 when inserting at 0. In that case slot 0
                        // is simply overwritten with the new point after everything has shifted
                        // up.
                        if (i != 0)
                        {
                            layer.Vertices[i] = layer.Vertices[i - 1];
                        }
                    }
                    layer.Vertices[_potentialPointIndex] = dragData.Value;
                    // Later polygons start one vertex further on after the insertion. Entry 0 is
                    // skipped because the first polygon always starts at vertex 0.
                    for (int i = 1; i < layer.PolygonIndices.Count; i++)
                    {
                        if (layer.PolygonIndices[i] > _potentialPointIndex)
                        {
                            layer.PolygonIndices[i]++;
                        }
                    }
                    Update();
                }
                else
                {
                    base.MapControl_DraggablePointMouseDown(sender, dragData);
                    DragUndoPoint = layer.Vertices[index];
                }
            }
            else if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // A polygon needs at least three vertices, so deletion is refused once only three
                // remain.
                if (layer.Vertices.Count > 3)
                {
                    _ignoreNodeMouseUp = true;
                    // DeleteVertex receives the layer and the global vertex index of the clicked
                    // node.
                    Tuple<LayerVariables, int> data = new Tuple<LayerVariables, int>(layer, index);
                    Commands.DeleteVertex.Execute(data, MapControl);
                }
            }
        }

        /// <summary>
        /// A live move during the drag. The final move with false is made on mouse up.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            int index = _nodes.GetIndexByName(dragData.Key);
            var pt = dragData.Value;
            MoveVertex(index, pt.X, pt.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }

            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int index = _nodes.GetIndexByName(dragData.Key);
            // A negative index means the released point was the insertion marker, which has no
            // vertex to move.
            if (index < 0)
                return;

            var pt = dragData.Value;
            MoveVertex(index, pt.X, pt.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
                return;

            var location = e.location_Real;
            processMouseDown(location, false);
        }
        /// <summary>
        /// A click on an already drawn shape in Create mode arrives here instead of at
        /// MapControl_MouseDownEvent. The pixel position is converted to map coordinates, and a
        /// click count above one marks a double click.
        /// </summary>
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            //unused shape events happen during create mode
            if (EditMode != OverlayEditMode.Create)
                return;

            bool doubleClick = e.MouseButtonEventArgs.ClickCount > 1;
            var location = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(location, doubleClick);
        }

        /// <summary>
        /// The last vertex is always the rubber-band vertex that follows the mouse. A click pins it
        /// at the click location and appends a new trailing vertex. A double click ends the polygon
        /// and a right click discards it.
        /// </summary>
        private void processMouseDown(Point geoLocation, bool doubleClick)
        {
            var layer = Layer as PolygonOverlay;
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                Clear();
                layer.Vertices.Clear();
                return;
            }

            int vertexCount = layer.Vertices.Count;
            if (vertexCount > 0)
            {
                // Pins the trailing vertex at the exact click location before any test on it.
                layer.Vertices[vertexCount - 1] = geoLocation;

                if (doubleClick) //end of polygon
                {
                    // The first press of a double click already added a vertex at this spot, so
                    // the last two vertices coincide. The duplicate is dropped only if more than
                    // three vertices remain. vertexCount is then refreshed so the test below looks
                    // at the new last two.
                    if (layer.Vertices[vertexCount - 1] == layer.Vertices[vertexCount - 2] && layer.Vertices.Count > 3)
                    {
                        layer.DeleteVertex(vertexCount - 1);
                        vertexCount = layer.Vertices.Count;
                        Clear();
                    }

                    // The polygon is committed with more than three vertices, or with exactly
                    // three whose last two differ. Vertices are stored clockwise before the
                    // CreatePolygon command runs. Otherwise nothing happens and drawing continues.
                    if ((layer.Vertices.Count > 3) || (layer.Vertices.Count == 3 && layer.Vertices[vertexCount - 1] != layer.Vertices[vertexCount - 2]))
                    {
                        PolygonUtils.UnclosePolygon(layer.Vertices);
                        if (!PolygonUtils.IsClockwise(layer.Vertices))
                        {
                            layer.InvertVertexOrder();
                        }
                        EditMode = OverlayEditMode.None;
                        Commands.CreatePolygon.Execute(layer, MapControl);
                    }
                    return;
                }
            }

            // Example: with 2 vertices the four measurement items added below get z-indices 10,
            // 11, 12 and 13.
            int polygonIndex = vertexCount * 5;  //polygonIndex * 5 is for z-order of measurement layers
            _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, polygonIndex++);
            _measurementTexts.Add("", Colors.Black, MeasurementTextSize, polygonIndex++);
            _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, polygonIndex++);
            _angleTexts.Add("", Colors.Black, MeasurementTextSize, polygonIndex++);

            if (vertexCount == 0) //first point - display 3 points - 2nd and 3rd deleted when it becomes a true polygon
            {
                _polygonShapes.Add(layer.LineColor, layer.LineThickness, DashStyles.Solid, 1); //one polygon so z-index =1 for now
                _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, polygonIndex++);
                _measurementTexts.Add("", Colors.Black, MeasurementTextSize, polygonIndex++);
                _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, polygonIndex++);
                _angleTexts.Add("", Colors.Black, MeasurementTextSize, polygonIndex++);
                // Two nodes are added to match the two vertices added below: the pinned first
                // point and the trailing vertex that follows the mouse.
                _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                layer.AddVertex(geoLocation);
                layer.AddVertex(geoLocation);
            }
            else
            {
                // The measurement items above are added on every click, but a node is added only
                // when the layer reports that a vertex was added.
                if (layer.AddVertexUniqueButLast(geoLocation)) //Shift vertex0 to be in between the 2 new vertices
                    _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
            }
        }

        /// <summary>
        /// In Edit mode it finds the point on any polygon edge nearest to the mouse and shows the
        /// insertion marker there. In Create mode it drags the trailing vertex.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode == OverlayEditMode.Edit)
            {
                var layer = Layer as PolygonOverlay;
                var locationReal = e.location_Real;                
                Point line0;
                Point line1;
                Point linePt = new Point();
                // Starts at MaxValue so the first polygon always sets a candidate. The >= test
                // below lets a later polygon win on a tie.
                double distance = double.MaxValue;

                for (int i = 0; i < layer.PolygonIndices.Count; i++)
                {
                    var polyPoints = new List<Point>();
                    // The last polygon runs to the end of the vertex list, and every other polygon
                    // runs up to the next polygon's start index.
                    if (i == layer.PolygonIndices.Count - 1)
                    {
                        polyPoints.AddRange(layer.Vertices.GetRange(layer.PolygonIndices[i], layer.VertexCount - layer.PolygonIndices[i]));
                    }
                    else
                    {
                        polyPoints.AddRange(layer.Vertices.GetRange(layer.PolygonIndices[i], layer.PolygonIndices[i + 1] - layer.PolygonIndices[i]));
                    }
                    // Repeating the first point closes the ring, so the edge from the last vertex
                    // back to the first can also be chosen.
                    polyPoints.Add(polyPoints[0]);
                    var (Point, LineSegment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(polyPoints, locationReal);
                    (line0, line1) = LineSegment;
                    var newDistance = (Point - locationReal).Length;
                    if (distance >= newDistance)
                    {
                        distance = newDistance;
                        // The new vertex is inserted before the end vertex of the nearest edge.
                        // IndexOf returns the first vertex with equal coordinates. On the closing
                        // edge this is the polygon's first vertex, which is 0 for the first
                        // polygon.
                        _potentialPointIndex = layer.Vertices.IndexOf(line1);
                        linePt = Point;
                    }
                }

                DraggablePoint midPt = new DraggablePoint()
                {
                    DisplayName = false,
                    PointToolTip = "Click to insert vertex at this location",  //description for Dragable Point on the AOI overlay
                    DraggablePointType = DraggablePointTypes.Circle,
                    FillColor = Colors.Red,
                    PixelWidth = 10.5,
                    PixelHeight = 10.5,
                    CenterUtm = linePt
                };

                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes3, new List<DraggablePoint> { midPt }, true, false);
                // Placed one level below the editor's base z-index, so the marker draws under the
                // polygon layers set in SetZIndex.
                MapControl.SetLayerZIndex(MapperLayerNameNodes3, ZIndex - 1);
            }
            else if (EditMode == OverlayEditMode.Create)
            {
                // Nothing to drag until the first click has created vertices.
                if (_nodes.Count == 0)
                    return;

                var layer = Layer as PolygonOverlay;
                var mouseLoc = e.location_Real;

                layer.MoveVertex(layer.Vertices.Count - 1, 0, mouseLoc); //always move active vertex, not the one under the mouse
            }
        }

        /// <summary>
        /// Syncs every shape with the layer's vertices and display flags and pushes them to the
        /// map. Shape lists are rebuilt first if their counts no longer match the layer.
        /// </summary>
        public override void Update()
        {
            var layer = Layer as PolygonOverlay;
            if (layer == null)
                return;

            // The per-vertex lists are indexed below by global vertex index and the polygon lists
            // by polygon index, so any count mismatch requires a rebuild.
            if (_nodes.Count != layer.VertexCount || layer.PolygonIndices.Count == 0 || layer.PolygonIndices.Count != _polygonShapes.Count)
            {
                initializeShapes(layer);
            }

            // Thumbnail editors draw offsets, radii and text at 70% of full size.
            double scalingSize = IsThumbviewEditor ? 0.7 : 1d;

            int polygonCount = layer.PolygonIndices.Count;
            for (int polygonIndex = 0; polygonIndex < polygonCount; polygonIndex++)
            {
                var polyPoints = layer.GetPolygonPoints(polygonIndex);
                var shape = _polygonShapes[polygonIndex];
                shape.Points = polyPoints.ToArray();
                shape.LineColor = layer.LineColor;
                shape.LineWidth = layer.LineThickness;
                shape.FillColor = layer.FillColor;
                shape.FillBrush = layer.FillBrush;
                var areaTxt = _areaTexts[polygonIndex];
                areaTxt.Location = layer.GetCenter(polygonIndex);
                areaTxt.Text = layer.Vertices.Count >= 3 && layer.ShowArea ? Utility.FormatArea(layer.GetArea(polygonIndex), 1) : ""; //goes in center
                areaTxt.Size = IsThumbviewEditor ? PointsToUnits(layer.TextSize) * scalingSize : PointsToUnits(layer.TextSize);

                int vertexIndex = layer.PolygonIndices[polygonIndex];
                // Despite its name, this is the last vertex index of the polygon, inclusive, and
                // it is used as the loop's upper bound.
                int vertexCount = polygonIndex < polygonCount - 1 ? layer.PolygonIndices[polygonIndex + 1] - 1 : layer.Vertices.Count - 1;

                for (int i = vertexIndex; i <= vertexCount; i++)
                {
                    var pt1 = layer.GetVertex(i);
                    _nodes[i].CenterUtm = pt1;
                    // The last vertex pairs with the polygon's first vertex to form the closing
                    // edge.
                    var pt2 = i < vertexCount ? layer.GetVertex(i + 1) : layer.GetVertex(vertexIndex);

                    //distance
                    if (layer.ShowDistances)
                    {
                        double txtOffset = 12;
                        double txtOffAngle = 20;
                        var distance = Utility.GetDistanceAngle(pt1, pt2, out var angle);
                        // Normalizes the edge direction to 0-360 degrees. Inside placement turns
                        // it by another 180 degrees.
                        if (angle < 0)
                            angle += 360;

                        if (layer.DistancesInsidePolygon)
                        {
                            angle += 180;
                            if (angle > 360)
                                angle -= 360;
                        }

                        // Edges pointing into the left half get their text turned by 180 degrees
                        // so it reads upright, and the offsets are swapped. For example, 135
                        // degrees becomes -45 degrees, with the line offset at 20 and the text
                        // offset at -12.
                        if (angle > 90 && angle <= 270)
                        {
                            angle -= 180;
                            txtOffset = 20;
                            txtOffAngle = -12;
                        }

                        var arrow = _measurementShapes[i];
                        // Swapping the arrow's ends flips which side of the edge the perpendicular
                        // offset below pushes it to.
                        if (layer.DistancesInsidePolygon)
                        {
                            arrow.StartPoint = pt2;
                            arrow.EndPoint = pt1;
                        }
                        else
                        {
                            arrow.StartPoint = pt1;
                            arrow.EndPoint = pt2;
                        }
                        // The offset is perpendicular to the arrow's direction.
                        arrow.OffsetAngle = AngleCalcs.GetVectorDirectionsInDegree(arrow.StartPoint, arrow.EndPoint) + 90;
                        arrow.Offset = txtOffset * scalingSize;

                        var distanceTxt = _measurementTexts[i];
                        distanceTxt.Location = Utility.GetCenter(pt1, pt2);
                        distanceTxt.TextAngle = angle;
                        distanceTxt.Offset = txtOffAngle * scalingSize;
                        distanceTxt.OffsetAngle = distanceTxt.TextAngle + 90;
                        arrow.LineWidth = MeasurementThickness;
                        distanceTxt.Text = Utility.FormatDistance(distance);
                    }

                    //Angle
                    if (layer.Vertices.Count > 2 && layer.ShowAngles)
                    {
                        // For the first vertex of a polygon, the previous vertex wraps to the
                        // polygon's last vertex.
                        var pt0prev = i == vertexIndex ? layer.GetVertex(vertexCount) : layer.GetVertex(i - 1);
                        ShapeCircleArc arc = _angleShapes[i] as ShapeCircleArc;
                        var angle = Utility.GetArcAngles(pt0prev, pt1, pt2, out double startAngle, out double stopAngle);
                        arc.Center = pt1;
                        arc.Radius = 26 * scalingSize;
                        arc.StartAngle = startAngle;
                        arc.StopAngle = stopAngle;

                        var txt = _angleTexts[i];
                        txt.Location = pt1;
                        // The arc spans from start to stop angle. A span over 180 degrees is shown
                        // as its complement, with the label pushed the opposite way. For example,
                        // start 30 and stop 300 give 270, which is shown as 90 degrees.
                        var interiorAngle = Math.Abs(startAngle - stopAngle);
                        if (interiorAngle > 180)
                        {
                            interiorAngle = 360 - interiorAngle;
                            angle += 180;
                        }
                        txt.Offset = 15 * scalingSize;
                        txt.OffsetAngle = angle;
                        txt.TextAngle = 0;
                        arc.BoundaryWidth = MeasurementThickness;
                        txt.Text = Utility.FormatAngleDeg(interiorAngle);
                    }
                }
            }

            var polygonShapes = new List<Shapes.IShape>();
            var shapes = new List<Shapes.IShape>();

            // With no vertices, empty lists are sent, which removes everything drawn.
            if (layer.Vertices.Count > 0)
            {
                polygonShapes.AddRange(_polygonShapes.GetList());

                if (layer.ShowDistances)
                {
                    shapes.AddRange(_measurementShapes.GetList());
                    shapes.AddRange(_measurementTexts.GetList());
                }

                if (layer.ShowAngles)
                {
                    shapes.AddRange(_angleShapes.GetList());
                    shapes.AddRange(_angleTexts.GetList());
                }

                shapes.AddRange(_areaTexts.GetList());
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, polygonShapes);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            // Nodes are always sent to the map, but they are hidden below outside Edit mode.
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true);

            if (EditMode != OverlayEditMode.Edit)
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

            SetZIndex(ZIndex);

            // The thumbnail is refreshed only from the main editor and not during a node drag.
            if (!_isPrintEditor && !IsThumbviewEditor && !IsDraggingNode)
                layer.UpdateThumbview();            
        }

        /// <summary>
        /// Stacks the layers bottom to top: outlines, then measurement and area labels, then nodes.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
        }

        /// <summary>
        /// Removes all four map layers, including the insertion marker, and empties the shape
        /// lists. The next Update then rebuilds every shape from the layer.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);            
            clearShapes();
        }

        private void clearShapes()
        {
            _nodes.Clear();
            _polygonShapes.Clear();
            _measurementShapes.Clear();
            _measurementTexts.Clear();
            _angleShapes.Clear();
            _angleTexts.Clear();
            _areaTexts.Clear();
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Any layer change removes the insertion marker. The next mouse move in Edit mode
            // redraws it.
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case "Vertex":
                case "Geometry":
                case "FillMode":
                case "ShowArea":
                case "TextSize":
                case "LineColor":
                case "FillColor":
                case "LineThickness":
                case "DistancesInsidePolygon":
                    Update();
                    break;

                //clear and reload
                case "ShowDistances":
                // These flags change which lists are drawn. Clearing empties _nodes, so the Update
                // that follows reinitializes all shapes.
                case "ShowAngles":
                    Clear();
                    Update();
                    break;
            }            
        }

        /// <summary>
        /// Rebuilds all shape lists in vertex order, so that per-vertex lists line up with global
        /// vertex indices. It also normalizes PolygonIndices: an empty list becomes a single
        /// polygon starting at 0, and duplicate start indices are removed.
        /// </summary>
        private void initializeShapes(PolygonOverlay layer)
        {
            if (_nodes.Count > 0)
                Clear();

            if (layer == null || layer.Vertices.Count == 0)
                return;

            double scalingSize = IsThumbviewEditor ? 0.7 : 1d;

            // A z-order counter shared by the area texts and the measurement items. Example: one
            // polygon of 3 vertices gives the area text 0 and the three vertices 1-4, 5-8 and
            // 9-12.
            int polygonIndex = 0;
            int polygonCount;
            if (layer.PolygonIndices.Count == 0)
            {
                layer.PolygonIndices.Add(0);
            }
            else
            {
                var temp = layer.PolygonIndices.Distinct().ToList();
                if (layer.PolygonIndices.Count != temp.Count)
                    layer.PolygonIndices = temp;
            }
            polygonCount = layer.PolygonIndices.Count;
            for (int i = 0; i < polygonCount; i++)
            {
                // Polygon outlines take z-indices 1, 2, 3 and so on, in polygon order.
                _polygonShapes.Add(layer.LineColor, layer.LineThickness, DashStyles.Solid, i + 1);
                _areaTexts.Add("", MeasurementTextColor, MeasurementTextSize * scalingSize, polygonIndex++);
                int vertexIndex = layer.PolygonIndices[i];
                // Equals next start minus this start, or remaining vertices for the last polygon.
                // Example: with PolygonIndices [0,4] and 7 vertices, the polygons have 4 and 3
                // vertices.
                int numberOfVertices = (i < polygonCount - 1 ? layer.PolygonIndices[i + 1] - 1 : layer.Vertices.Count - 1) - vertexIndex + 1;
 
                for (int j = 0; j < numberOfVertices; j++)
                {
                    _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                    _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, polygonIndex++);
                    _measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize * scalingSize, polygonIndex++);
                    _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, polygonIndex++);
                    _angleTexts.Add("", MeasurementTextColor, MeasurementTextSize * scalingSize, polygonIndex++);
                }
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            // The properties window binds directly to the layer being edited.
            return new WindowPolygonControls { DataContext = Layer, Owner = ParentWindow };
        }
    }
}
