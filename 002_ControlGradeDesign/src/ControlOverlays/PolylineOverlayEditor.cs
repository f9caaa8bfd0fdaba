/*
 * Edits and draws a polyline overlay on the map. The layer keeps one flat vertex list that
 * PolylineIndices splits into separate lines. Update turns it into line shapes plus optional
 * length arrows, slope labels and angle arcs, and reuses cached shapes by position between
 * redraws. In Create mode clicks add vertices while the last vertex follows the mouse, and a
 * double-click finishes the line. In Edit mode each vertex gets a draggable node named by its
 * index, and hovering near a segment offers a red point that inserts a vertex or splits the line.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlOverlays
{
    /// <summary>
    /// Handles map mouse and node-drag events through the overrides below and keeps the drawn
    /// shapes in step with the layer's vertices and display options.
    /// </summary>
    public class PolylineOverlayEditor : OverlayEditor
    {
        #region Fields

        /// <summary>
        /// Set when a right-click deletes a vertex, so the mouse-up that follows is skipped instead
        /// of moving a vertex that is gone. It is cleared on the next node mouse-down or when that
        /// mouse-up is consumed.
        /// </summary>
        private bool _ignoreNodeMouseUp;
        /// <summary>
        /// Vertex index at which a clicked suggestion point inserts or splits. It is the nearest
        /// segment's start index plus one, or -1 when no segment was found.
        /// MapControl_MouseMoveEvent writes it in Edit mode and the next node mouse-down reads it.
        /// </summary>
        private int _potentialPointIndex;
        /// <summary>
        /// Backing fields for the shape caches below. Update reuses their entries by position and
        /// Clear empties them.
        /// </summary>
        private List<ShapePolyLine> _polylineShapes_;
        private List<ShapeArrow> _distanceShapes_;
        private List<ShapeText> _measurementTexts_;
        private List<ShapeCircleArc> _angleShapes_;
        private List<ShapeText> _angleTexts_;

        #endregion

        #region Constructors

        /// <summary>
        /// Top-level editor with no parent editor.
        /// </summary>
        public PolylineOverlayEditor(MapControl mapper, PolylineOverlay layer) : this(mapper, layer, null)
        {
        }

        /// <summary>
        /// The view-changed handler added here is removed in OnDeleted, so that method must run
        /// when the editor is discarded.
        /// </summary>
        public PolylineOverlayEditor(MapControl mapper, PolylineOverlay layer, PolylineOverlayEditor parentEditor) : base(mapper, layer, parentEditor)
        {
            // When zooming, this is needed to recalc pixel width for buffer for smart nodes
            mapper.OnViewChangedChangedEvent += onMapperViewChanged;
        }

        #endregion

        #region  Properties

        // -----------------------------------------------
        private string _addNodeLayer => MapperLayerNameNodes3;
        /// <summary>
        /// _addNodeLayer holds only the hover suggestion point, while _existingNodeLayer holds one
        /// draggable node per vertex.
        /// </summary>
        private string _existingNodeLayer => MapperLayerNameNodes;
        // -----------------------------------------------
        private List<ShapePolyLine> _polylineShapes => _polylineShapes_ ?? (_polylineShapes_ = new List<ShapePolyLine>());
        /// <summary>
        /// Each cache is created on first access, so these lists are never null.
        /// </summary>
        private List<ShapeArrow> _distanceShapes => _distanceShapes_ ?? (_distanceShapes_ = new List<ShapeArrow>());
        private List<ShapeText> _measurementTexts => _measurementTexts_ ?? (_measurementTexts_ = new List<ShapeText>());
        private List<ShapeCircleArc> _angleShapes => _angleShapes_ ?? (_angleShapes_ = new List<ShapeCircleArc>());
        private List<ShapeText> _angleTexts => _angleTexts_ ?? (_angleTexts_ = new List<ShapeText>());

        /// <summary>
        /// Return corresponding cursor to use in mapping window when this overlay is created
        /// </summary>
        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

        #endregion

        #region Methods

        /// <summary>
        /// Shows nodes for the Layer in the Mapper according to the rules of the OverlayEditor.
        /// </summary>
        /// <param name="show">True or false to make the nodes visible or not</param>
        public override void ShowNodes(bool show)
        {
            // No nodes are shown while the polyline is still being created, or when the layer is
            // not a PolylineOverlay.
            if (!(Layer is PolylineOverlay layer) || EditMode == OverlayEditMode.Create)
            {
                return;
            }

            // Existing nodes are fetched so they can be reused by position instead of rebuilt.
            var addNodes = MapControl.DraggablePoints(_existingNodeLayer).ToList();
            // Hiding, or finding more nodes than vertices (e.g. 5 nodes for 4 vertices), removes
            // both node layers and starts from an empty list. Otherwise the surplus nodes would
            // stay in the list and be drawn again.
            if (!show || addNodes.Count > layer.Vertices.Count)
            {
                MapControl.DeleteDraggablePointsLayers(_addNodeLayer);
                MapControl.DeleteDraggablePointsLayers(_existingNodeLayer);
                addNodes = new List<DraggablePoint>();
            }
            if (show)
            {
                int point_index = 0;
                for (int i = 0; i < layer.Vertices.Count; i++)
                {
                    var vertex = layer.Vertices[i];
                    // Reuse the node at position i, or create a square node for this vertex.
                    var node = addNodes.ElementAtOrDefault(i) ?? addNodes.AddR(new DraggablePoint(vertex, DraggablePointTypes.Square, NODE_COLOR, 12, "Click and drag (right-click to delete)"));

                    node.CenterUtm = vertex;
                    // The name is the vertex index as text. The drag handlers parse it back with
                    // int.TryParse to find which vertex moved, so it must stay equal to i.
                    node.PointName = (point_index++).ToString();
                }
            }
            // Also runs when hiding, with an empty list, which leaves the node layer empty.
            MapControl.UpdateDraggablePointsLayer(_existingNodeLayer, addNodes.ToList(), pointsAreDraggable: true);

            // Keep nodes on top of the shape
            MapControl.SetLayerZIndex(MapperLayerNameNodes, ZIndex + 2);
            MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Visible);
        }

        #region Node dragging functions

        // START MOVING NODE
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            // A new press clears any pending skip left by an earlier right-click delete.
            _ignoreNodeMouseUp = false;

            var layer = Layer as PolylineOverlay;
            // A key that is not a number gives -1. In this code only the vertex nodes get numeric
            // names, so -1 marks the unnamed hover suggestion point.
            if (!int.TryParse(dragData.Key, out var index))
            {
                index = -1;
            }

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // Left-click on the suggestion point inserts a vertex. For example, hovering the
                // segment from vertex 2 to 3 sets the index to 3, so InsertVertex receives 3, 4
                // and the clicked position.
                if (index == -1 && _potentialPointIndex != -1)
                {
                    _ignoreNodeMouseUp = false;
                    var data = new Tuple<LayerVariables, int, int, Point>(layer, _potentialPointIndex, _potentialPointIndex + 1, dragData.Value);
                    Commands.InsertVertex.Execute(data, MapControl);
                    return;
                }
                // Any other left-press starts a node drag, and the vertex's position before the
                // drag is kept in DragUndoPoint.
                base.MapControl_DraggablePointMouseDown(sender, dragData);
                DragUndoPoint = layer.Vertices[index];
            }
            else if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // Right-click on the suggestion point splits the polyline at _potentialPointIndex
                // through the SplitPolyline command.
                if (index == -1 && _potentialPointIndex != -1)
                {
                    var data1 = new Tuple<PolylineOverlay, int, Point>(layer, _potentialPointIndex, dragData.Value);
                    Commands.SplitPolyline.Execute(data1, MapControl);
                    return;
                }

                // Right-click on a node deletes that vertex only while more than two remain, so a
                // line never drops below two points through this path.
                if (layer.Vertices.Count > 2)
                {
                    _ignoreNodeMouseUp = true; // ignore mouseUp if the point was deleted

                    var data2 = new Tuple<LayerVariables, int>(layer, index);
                    Commands.DeleteVertex.Execute(data2, MapControl);

                }
            }
        }
        // DURING MOVE NODE
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Node names are vertex indexes (see ShowNodes). A name that fails to parse is logged,
            // and -1 is still passed on to MoveVertex.
            if (!int.TryParse(dragData.Key, out var index))
            {
                index = -1;
            }
            var p = dragData.Value;
            if (index == -1)
            {
                Telemetry.Info($"Failed to find point index with Name : {dragData.Key},{dragData.Value}");
            }
            // Passes true while dragging, whereas the mouse-up handler makes the final call with
            // false.
            MoveVertex(index, p.X, p.Y, true);
        }
        // END MOVE NODE
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // A right-click delete set this flag, so this mouse-up belongs to a removed vertex and
            // is consumed once and dropped.
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }

            if (dragData.Value.X == 0) return; // Waiting for drag to start

            // Base handling runs before the final move. A non-numeric key, such as the suggestion
            // point, stops right after it.
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            if (!int.TryParse(dragData.Key, out var index))
            {
                return;
            }

            var p = dragData.Value;
            // Final move with false, unlike the true passed during the drag.
            MoveVertex(index, p.X, p.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Clicks on empty map and clicks on shapes share processMouseDown, so a click that
            // lands on the line itself is handled the same way.
            processMouseDown(e.MouseEventArgs);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            processMouseDown(e.MouseButtonEventArgs);
        }

        private void processMouseDown(MouseButtonEventArgs e)
        {
            // Outside Create mode only a Ctrl+left-click gets through. In Create mode every click,
            // left or right, is handled.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != System.Windows.Forms.Keys.Control || Mouse.RightButton == MouseButtonState.Pressed)
            {
                if (EditMode != OverlayEditMode.Create)
                {
                    return;
                }
            }
            // Marks the event handled so no other handler processes it.
            e.Handled = true;

            // A ClickCount above one marks a double-click, which ends creation.
            bool doubleClick = e.ClickCount > 1;

            // Convert to real coords
            var realPoint = MapControl.CoordinateConverter.PixelToReal_Point(e.GetPosition(MapControl));

            var layer = Layer as PolylineOverlay;
            // Right-click, which only reaches here in Create mode, cancels creation: shapes are
            // removed and vertices and values are emptied.
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                Clear();
                layer.Vertices.Clear();
                layer.Values.Clear();
                return;
            }
            int verticesCount = layer.Vertices.Count;
            // A double-click finishes the line. The trailing vertex that follows the mouse is
            // dropped when more than two remain, drawn shapes are removed, editing ends and
            // CreatePolyline receives the layer.
            if (verticesCount > 0 && doubleClick)
            {
                if (layer.Vertices.Count > 2) layer.DeleteVertex(layer.Vertices.Count - 1);
                Clear();
                EditMode = OverlayEditMode.None;

                // Finish collecting data, send out created command
                Commands.CreatePolyline.Execute(layer, MapControl);

            }
            else if (verticesCount == 0)
            {
                // The first click adds two vertices at the same point. The first stays fixed, and
                // the second is the one the mouse-move handler keeps moving to the cursor.
                layer.AddVertex(realPoint);
                layer.AddVertex(realPoint);
            }
            else
            {
                // The last vertex tracks the mouse, so Vertices[Count - 2] is the last fixed one.
                // A click exactly on that point adds nothing, which stops repeated clicks from
                // stacking duplicate vertices.
                if (layer.Vertices.Count >= 2 &&
                    layer.Vertices[layer.Vertices.Count - 2] != realPoint)
                {
                    var data = new Tuple<PolylineOverlay, Point>(layer, realPoint);
                    Commands.AddPolylinePoint.Execute(data, MapControl);
                }
            }
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            // Change cursor if CTRL key pressed
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                // Holding Ctrl shows a cross cursor, matching the Ctrl+click that processMouseDown
                // accepts outside Create mode.
                Mouse.OverrideCursor = Cursors.Cross;
            }
            else
            {
                Mouse.OverrideCursor = null;
            }

            if (EditMode == OverlayEditMode.Edit)
            {
                PolylineOverlay layer = Layer as PolylineOverlay;
                var mousePoint = e.location_Real;

                // Find nearest line point
                var closestPoint = PolyLineUtils.GetNearestPointAndSegmentOnLine(layer.Vertices, mousePoint, out var closestPointIndex).Item1;

                // closestPointIndex is the start vertex of the nearest segment in the flat vertex
                // list, so the insert index is one past it. For example, the segment from 3 to 4
                // gives 4.
                _potentialPointIndex = closestPointIndex == -1 ? -1 : closestPointIndex + 1;

                // If the mouse is already close to one of the vertex points, don't show the node suggestion
                foreach (var index in layer.PolylineIndices)
                {
                    // Vertices is one flat list split into lines at PolylineIndices. A segment
                    // whose end is a line start therefore joins the last vertex of one line to the
                    // first of the next. That gap is not drawn, so no suggestion is offered there.
                    if (_potentialPointIndex == index)
                    {
                        MapControl.DeleteDraggablePointsLayers(_addNodeLayer);
                        return;
                    }
                }
                var delta = mousePoint - closestPoint;

                // Distance in meters divided by meters per pixel gives pixels, and the suggestion
                // shows only within 40 pixels. For example, 15 m off at 0.5 m per pixel is 30
                // pixels, so the point is shown.
                if (delta.Length / MapControl.CoordinateConverter.PixelWidthInMeters > 40)
                {
                    MapControl.DeleteDraggablePointsLayers(_addNodeLayer);
                    return; // TOO FAR AWAY FROM A POINT
                }

                var loc = new DraggablePoint
                {
                    DisplayName = false,
                    PointToolTip = "Left click to insert vertex at this location" + Environment.NewLine + "Right click to split line",

                    DraggablePointType = DraggablePointTypes.Circle,
                    FillColor = Colors.Red,
                    PixelWidth = 10.5,
                    PixelHeight = 10.5,
                    CenterUtm = closestPoint
                };
                // Update location in draggablePoint layer
                MapControl.UpdateDraggablePointsLayer(_addNodeLayer, new List<DraggablePoint> { loc }, true, false);
                // The suggestion layer sits just below ZIndex, under the line shapes.
                MapControl.SetLayerZIndex(_addNodeLayer, ZIndex - 1);
            }
            else if (EditMode == OverlayEditMode.Create)
            {
                var layer = Layer as PolylineOverlay;
                // There is nothing to track until the first click has added vertices.
                if (layer.Vertices.Count == 0) return;

                // Update active dragging vertex
                var mousePoint = e.location_Real;
                // Moves the trailing vertex added in processMouseDown to the cursor, forming the
                // rubber-band segment from the last fixed vertex.
                layer.MoveVertex(layer.Vertices.Count - 1, 0, mousePoint);
            }
        }

        #endregion 

        /// <summary>
        /// Update the desplay after a change has occured
        /// </summary>
        public override void Update()
        {
            PolylineOverlay layer = Layer as PolylineOverlay;

            if (layer == null) return;

            // Make sure at least 1 line has been added
            if (layer.Vertices.Count > 0 && layer.PolylineIndices.Count == 0) layer.PolylineIndices.Add(0);

            // When there are more cached line shapes than lines (e.g. 3 shapes for 2 lines), the
            // line layer and its cache are dropped and rebuilt. Otherwise entries are reused in
            // place.
            if (_polylineShapes.Count > layer.PolylineIndices.Count)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
                _polylineShapes.Clear();
            }
            // Each line of n vertices has n - 1 segments, so total segments = vertices - lines;
            // lines of 3 and 4 vertices give 7 - 2 = 5. Measurement shapes never exceed that
            // count, so any larger cache is cleared together with the measurement layer.
            int shapeCount = layer.Vertices.Count - layer.PolylineIndices.Count;
            if (_angleShapes.Count > shapeCount ||
                _distanceShapes.Count > shapeCount ||
                _angleTexts.Count > shapeCount ||
                _measurementTexts.Count > shapeCount)
            {
                _angleShapes.Clear();
                _distanceShapes.Clear();
                _angleTexts.Clear();
                _measurementTexts.Clear();
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            }

            // Thumbnail editors draw measurements at 70% size.
            double sizeMod = IsThumbviewEditor ? 0.7 : 1.0;
            int lineCount = layer.PolylineIndices.Count;
            int shapeIndex = 0;
            int angleIndex = 0;
            // The next Id is one more than the largest Id among the cached texts, arrows and line
            // shapes, or 1 when all are empty. For example, Ids up to 9 give 10, and each newly
            // created measurement shape takes the next value.
            int lastId = _measurementTexts.Cast<Shape>().Concat(_angleTexts).Concat(_distanceShapes).Concat(_polylineShapes).Select(m => m.Id).Concat(new[] { 0 }).Max() + 1; // To make sure Id's always incrementally increases

            for (int i = 0; i < lineCount; i++)
            {
                var points = layer.GetPolylinePoints(i, false);

                // Line Shape
                var line = _polylineShapes.ElementAtOrDefault(i) ?? _polylineShapes.AddR(new ShapePolyLine(new Point[] { }, layer.LineColor, layer.LineThickness, DashStyles.Solid, PenLineCap.Flat, id: i+1));
                // Points are thinned with Douglas-Peucker at tolerance 0.05 before drawing. The
                // measurements below still use the unreduced vertices from GetVertex.
                line.Points = LineSimplifier.DouglasPeuckerReductionMaybeRing(points, 0.05).ToArray();
                line.LineColor = layer.LineColor;
                // Width in pixels, recomputed on each redraw so real-unit widths follow the zoom.
                line.LineWidth = calcLineWidth(layer, GetPixelWidth(MapControl));

                int start = layer.PolylineIndices[i];
                // start and stop bound this line's vertices in the flat list. stop is one before
                // the next line's start, or the last vertex for the final line; PolylineIndices
                // [0, 3] with 7 vertices gives 0..2 and 3..6.
                int stop = (i < lineCount - 1) ? layer.PolylineIndices[i + 1] - 1 : layer.Vertices.Count - 1;

                // Arrows (distances)
                if (layer.ShowSlopes || layer.ShowAngles || layer.ShowDistances)
                {
                    // Only j < stop does work, so each segment j to j+1 inside this line is
                    // visited once and no segment crosses into the next line.
                    for (int j = start; j <= stop; j++)
                    {
                        var p0 = layer.GetVertex(j);
                        
                        if (j < stop)
                        {
                            var p1 = layer.GetVertex(j + 1);
                            // Slope is computed only when it will be shown, and is null otherwise.
                            double? slope = layer.ShowSlopes ? layer.GetSegmentSlope(j, j + 1) : (double?)null;

                            double ori = 0;
                            double dist = 0;
                            // Returns the segment length and writes its orientation in degrees to
                            // ori. When neither distances nor angles are shown, both stay 0.
                            if (layer.ShowDistances || layer.ShowAngles) dist = Utility.GetDistanceAngle(p0, p1, out ori);
                            
                            if (layer.ShowDistances)
                            {
                                // Offset arrow and text so that it does not overlap with the displayed line
                                double offAdjust = (line.LineWidth / 2);
                                // The arrow sits 12 plus half the line width off the line, and the
                                // text sits a further 8 out, both scaled by sizeMod below.
                                double arrowOffset = 12 + offAdjust;
                                double textOffset = arrowOffset + 8; //Default is Arrow Offset + 8

                                // Calculate Text angle so that it isn't displayed upside down
                                // Here we normalize the angle between -180 - 180 (original used value)
                                //   to values between 0 - 360 mainly so that when checking whether
                                //   the text should be shown upright or upside down, the code is
                                //   simpler to read.
                                if (ori < 0) { ori += 360; }
                                double textAngle = ori;
                                // A leftward orientation (over 90 up to 270) would put the text
                                // upside down, so the text turns by 180 and both offsets switch
                                // sides. For example, ori 200 gives textAngle 20, an arrow offset
                                // of 20 plus half the width and a text offset of -12 minus half
                                // the width.
                                if (ori > 90 && ori <= 270)
                                {
                                    textAngle -= 180;
                                    arrowOffset = 20 + offAdjust; //Default is 20
                                    textOffset = -12 - offAdjust; //Default is -12
                                } 
                                
                                // Arrow
                                var arrow = _distanceShapes.ElementAtOrDefault(shapeIndex);
                                // Arrows and texts are looked up by shapeIndex, which counts
                                // segments across all lines. They are created only when the cache
                                // is shorter than that.
                                if (arrow == null)
                                {
                                    arrow = _distanceShapes.AddR(new ShapeArrow(new Point(0, 0), new Point(0, 0), MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, id: lastId++));
                                }
                                arrow.StartPoint = p0;
                                arrow.EndPoint = p1;
                                // The arrow is shifted perpendicular to the segment direction.
                                arrow.OffsetAngle = ori + 90;
                                arrow.Offset = arrowOffset  * sizeMod;

                                // Text
                                var text = _measurementTexts.ElementAtOrDefault(shapeIndex);
                                if (text == null)
                                {
                                    text = _measurementTexts.AddR(new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize*sizeMod, id: lastId++));
                                }
                                text.Location = Utility.GetCenter(p0, p1);
                                text.TextAngle = textAngle;                                
                                text.Offset = textOffset * sizeMod;
                                text.OffsetAngle = text.TextAngle + 90;
                                arrow.LineWidth = MeasurementThickness;
                                // With slopes shown, the label holds the length followed by the
                                // slope percentage in parentheses. Otherwise it holds only the
                                // length as formatted by FormatAsChosenLengthUnits.
                                if (slope != null)
                                {
                                    text.Text = $"{Utility.FormatDistance(dist)} ({Utility.FormatPercentage((double)slope, 3)})";
                                } else
                                {
                                    text.Text = dist.FormatAsChosenLengthUnits();
                                }
                            }
                            else if (layer.ShowSlopes)
                            {
                                // Offset text so that it does not overlap with the displayed line
                                double textOffset = 12;

                                // Calculate Text angle so that it isn't displayed upside down
                                // Here we normalize the angle between -180 - 180 (original used value)
                                //   to values between 0 - 360 mainly so that when checking whether
                                //   the text should be shown upright or upside down, the code is
                                //   simpler to read.
                                if (ori < 0) { ori += 360; }
                                double textAngle = ori;
                                // Same upright rule as above, with a text offset of 12 that
                                // becomes -10 when flipped.
                                if (ori > 90 && ori <= 270)
                                {
                                    textAngle -= 180;
                                    textOffset = -10; //Default is -10
                                }

                                // Text
                                var text = _measurementTexts.ElementAtOrDefault(shapeIndex);
                                // Slope-only labels share _measurementTexts and shapeIndex with
                                // the distance labels, since both modes fill the same list.
                                if (text == null)
                                {
                                    text = _measurementTexts.AddR(new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize*sizeMod, id: lastId++));
                                }
                                text.Location = Utility.GetCenter(p0, p1);
                                text.TextAngle = textAngle;
                                text.Offset = textOffset * sizeMod;
                                text.OffsetAngle = text.TextAngle + 90;
                                text.Text = slope == null ? "" : $"{Utility.FormatPercentage((double)slope, 3)}";
                            }
                            // Advances once per segment, so shapeIndex stays equal to the number
                            // of segments visited so far.
                            shapeIndex++;

                            // Angle Shape                            
                            if (j > start && layer.ShowAngles)
                            {
                                // Angles are drawn only at interior vertices (j > start), where
                                // the previous vertex j-1 and the next vertex j+1 belong to this
                                // line. angleIndex counts them separately from segments.
                                var arc = _angleShapes.ElementAtOrDefault(angleIndex);
                                if (arc == null)
                                {
                                    arc = _angleShapes.AddR(new ShapeCircleArc(new Point(0, 0), 0, 0, 0, new SolidColorBrush(MeasurementColor), MeasurementThickness, id: lastId++));
                                }
                                // Takes the previous, corner and next vertices. It returns the
                                // direction used for the label and gives the arc's start and stop
                                // angles.
                                var arcAngle = Utility.GetArcAngles(layer.GetVertex(j - 1), p0, p1, out var start_angle, out var stop_angle);
                                arc.Center = p0;
                                // The arc radius is 26, shrunk by sizeMod in thumbnails.
                                arc.Radius = 26 * sizeMod;
                                arc.StartAngle = start_angle;
                                arc.StopAngle = stop_angle;

                                var arrowText = _angleTexts.ElementAtOrDefault(angleIndex);
                                if (arrowText == null)
                                {
                                    arrowText = _angleTexts.AddR(new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize*sizeMod, id: lastId++));
                                }                                
                                arrowText.Location = p0;
                                double calculatedAngle = Math.Abs(start_angle - stop_angle);
                                double oriOffset;
                                // The start-to-stop difference can run the long way round. Above
                                // 180 it is replaced by its complement and the label direction
                                // turns by 180; 30 and 280 give 250, which is shown as 110.
                                if (calculatedAngle > 180)
                                {
                                    calculatedAngle = 360 - calculatedAngle;
                                    oriOffset = 180;
                                } else
                                {
                                    oriOffset = 0;
                                }
                                arrowText.Text = Utility.FormatAngleDeg(calculatedAngle);
                                arrowText.Offset = 15 * sizeMod;
                                arrowText.OffsetAngle = arcAngle + oriOffset;
                                arrowText.TextAngle = 0;
                                arc.BoundaryWidth = MeasurementThickness;
                                arrowText.Text = Utility.FormatAngleDeg(calculatedAngle);

                                angleIndex++;
                            }
                        }
                    }
                }
            }
            // Nodes are refreshed after the shapes so their count and names match the current
            // vertices, and they are hidden when not editing.
            ShowNodes(EditMode != OverlayEditMode.None);
            // Fill shapes with items
            var arrowShapes = new List<IShape>();
            // Only the lists for enabled options go into the measurement layer. Cached shapes of
            // disabled options stay in their lists but are not drawn.
            if (layer.ShowDistances)
            {
                arrowShapes.AddRange(_distanceShapes);
            }
            if (layer.ShowDistances || layer.ShowSlopes) // To be safe, but they usually go together
            {
                arrowShapes.AddRange(_measurementTexts);
            }
            if (layer.ShowAngles)
            {
                arrowShapes.AddRange(_angleShapes);
                arrowShapes.AddRange(_angleTexts);
            }
            // Lines with no points are left out of the line layer.
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, _polylineShapes.Where(p => p.Points.Any()));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, arrowShapes);
            // Re-applies the layer order after the shapes were replaced.
            SetZIndex(ZIndex);

            // Update thumbview
            if (!_isPrintEditor && !IsDraggingNode)
                layer.UpdateThumbview();
        }

        protected override void SetZIndex(int zIndex)
        {
            // Lines sit at zIndex, measurements one above and vertex nodes two above. The
            // mouse-move handler puts the suggestion point at ZIndex - 1.
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(_existingNodeLayer, zIndex + 2);
        }

        /// <summary>
        /// Completely clears all mappings associated with this overlay from the Mapper.
        /// </summary>
        public override void Clear()
        {
            // Removes all four map layers this editor uses.
            MapControl.DeleteDraggablePointsLayers(_existingNodeLayer);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteDraggablePointsLayers(_addNodeLayer);

            // Emptying the caches makes the next Update create every shape again, with Ids
            // starting from 1.
            _polylineShapes.Clear();
            _distanceShapes.Clear();
            _measurementTexts.Clear();
            _angleShapes.Clear();
            _angleTexts.Clear();
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Make sure that no superflous add node points show up when resizing
            MapControl.DeleteDraggablePointsLayers(_addNodeLayer);

            base.OnLayerPropertyChanged(sender, args);
            // Vertex, colour and width changes only redraw, and geometry changes also refresh the
            // nodes. Toggling a measurement option first clears everything, so shapes of a
            // turned-off option leave both the layers and the caches. Other properties get only
            // the base handling.
            switch (args.PropertyName)
            {
                case "Vertex":
                case "LineColor":
                case "LineThickness":
                case "UseRealUnitWidth":
                    Update();
                    break;
                case "Geometry":
                    Update();
                    ShowNodes(EditMode != OverlayEditMode.None);
                    break;
                case "ShowDistances":
                case "ShowAngles":
                case "ShowSlopes":
                    Clear();
                    Update();
                    ShowNodes(EditMode != OverlayEditMode.None);
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            // The control window edits this same layer object and is owned by ParentWindow.
            return new WindowPolylineControls
            {
                Layer = Layer as PolylineOverlay,
                Owner = ParentWindow
            };
        }

        #endregion

        #region Events

        /// <summary>
        /// The last pixel width seen. -1 makes the first view change with any other width count as
        /// a change.
        /// </summary>
        private double _previousPixelSize = -1;

        /// <summary>
        /// Called to detect change in mapper view, to recalc point size
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="viewCoords"></param>
        private void onMapperViewChanged(object sender, Rect viewCoords)
        {
            var layer = Layer as PolylineOverlay;
            if (layer == null || !layer.IsActive) return; // Don't do this on inactive layers 

            double currentPixelWidth = GetPixelWidth(MapControl);
            // Redraws only on a real zoom change and only for real-unit widths, whose pixel width
            // depends on scale. The stored width is updated either way.
            if (currentPixelWidth != _previousPixelSize)
            {
                if (layer.UseRealUnitWidth)
                {
                    Update();
                }
                _previousPixelSize = currentPixelWidth;
            }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Calculate the pixel width use for drawing the currently mapped line
        /// </summary>
        /// <returns></returns>
        private double calcLineWidth(PolylineOverlay layer, double pixelSize)
        {
            // Without real-unit width, LineThickness is used as the drawn width unchanged.
            if (!layer.UseRealUnitWidth) return layer.LineThickness;
            // A zero or negative pixel size cannot be divided by, so the width falls back to 1.
            if (pixelSize <= 0)
            {
                return 1; // Min 
            }
            // Real-unit thickness divided by the size of one pixel gives pixels. For example, 0.5
            // at 0.05 per pixel draws 10 pixels wide.
            return layer.LineThickness / pixelSize;
        }
        #endregion

        /// <summary>
        /// Prepares the overlay editor for tear-down from memory.
        /// </summary>
        public override void OnDeleted()
        {
            // Unhooks the view-changed handler added in the constructor, then removes all map
            // layers and caches.
            MapControl.OnViewChangedChangedEvent -= onMapperViewChanged;
            Clear();
        }
    }
}
