/*
 * Draws and edits the labelled lines of a LineOverlay on the map. Each line owns two draggable
 * nodes (start at 2i, end at 2i+1), one arrow and one label. updateShapesCount keeps these lists
 * in step with the items, and Update copies item values into them and pushes them to three mapper
 * layers. Creating a line is a two-step state machine in CreateState: the first click adds an item
 * with both ends at the click, mouse moves drag its end, and the second click fixes the end or a
 * right-click discards the line. The selected item is watched through its PropertyChanged, so its
 * edits redraw at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Shapes;

namespace ControlOverlays
{
    /// <summary>
    /// Editor of a line-label guide: in Create mode a click sets a line's start and a second
    /// click its end; in Edit mode the ends can be dragged and a right-click on an end deletes
    /// the line.
    /// </summary>
    public class LineOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Set when a right-click on a node deletes its line, so the mouse-up that follows is
        /// swallowed instead of moving a vertex.
        /// </summary>
        private bool _ignoreNodeMouseUp;
        /// <summary>
        /// Backing field of _nodes, created on first use with the layer's MapperId.
        /// </summary>
        private NodeList _nodes_;
        private readonly List<ShapeArrow> _lineShapes = new List<ShapeArrow>();
        private readonly List<ShapeText> _labelTexts = new List<ShapeText>();

        public LineOverlayEditor(MapControl mapper, LineOverlay layer)
            : base(mapper, layer)
        {
        }

        private LineOverlay _layer => Layer as LineOverlay;

        private NodeList _nodes => _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));

        public WindowLineControls _ControlWindow
        {
            get => wx as WindowLineControls;
            set => ControlWindow = value;
        }

        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

        #region Mouse events

        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;
            // Node names map back to vertex indices, and an index outside the layer's vertices is
            // ignored.
            var nodeIdx = _nodes.GetIndexByName(dragData.Key);
            if (nodeIdx < 0 || nodeIdx >= _layer.VertexCount)
            {
                return;
            }

            // A right-click on a node deletes that node's line, unless it is the last line, which
            // gets a beep instead.
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // right click > delete the line of this end
                if (_layer.Items.Count > 1)
                {
                    _ignoreNodeMouseUp = true;
                    Commands.DeleteLine.Execute(Tuple.Create(_layer, nodeIdx / 2), MapControl);
                }
                else
                {
                    Beeper.Beep(800, 200);
                }
                return;
            }

            base.MapControl_DraggablePointMouseDown(sender, dragData);
            // The vertex position before the drag is kept for undo, and the dragged line becomes
            // the selected one.
            DragUndoPoint = _layer.GetVertex(nodeIdx);
            _layer.SelectedItem = _layer.Items[nodeIdx / 2];
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointDraggedEvent(sender, dragData);
            var point = dragData.Value;
            // While dragging, MoveVertex gets true as its last argument; the mouse-up call passes
            // false with the final position.
            MoveVertex(_nodes.GetIndexByName(dragData.Key), point.X, point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }

            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            // A node that was clicked but not moved leaves its vertex unchanged.
            if (!WasNodeDragged)
            {
                return;
            }
            var point = dragData.Value;
            MoveVertex(_nodes.GetIndexByName(dragData.Key), point.X, point.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Only the first click of a line is handled here.
            if (EditMode != OverlayEditMode.Create || CreateState != 0)
            {
                return;
            }
            // once a line is started, its second click comes through the shape handler (the line
            // being drawn lies under the cursor); a click on a shape raises both events
            processMouseDown(e.location_Real);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            // Shape events carry pixel positions, so the position is converted to map coordinates
            // before use.
            var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(geoLocation);
        }

        private void processMouseDown(Point geoLocation)
        {
            var rightClick = Mouse.RightButton == MouseButtonState.Pressed;
            switch (CreateState)
            {
                // First left click: adds a line with both ends at the click, and from here on the
                // code treats SelectedItem as the line being drawn; a right-click does nothing.
                case 0:
                    if (!rightClick)
                    {
                        _layer.AddItem(geoLocation, geoLocation, "Label", false, true);
                        CreateState = 1;
                    }
                    break;
                case 1:
                    if (!rightClick)
                    {
                        // Second left click: fixes the end, leaves Create mode and hands the
                        // finished line to CreateLine.
                        _layer.SelectedItem.EndPoint = geoLocation;
                        EditMode = OverlayEditMode.None;
                        Commands.CreateLine.Execute(_layer, MapControl);
                    }
                    else
                    {
                        // cancel the line being drawn
                        _layer.RemoveItem(_layer.SelectedItem);
                        // Right-click: the unfinished line is dropped and the mapper layers are
                        // cleared.
                        Clear();
                    }
                    // Either way, the next click starts a fresh line.
                    CreateState = 0;
                    break;
            }
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create || CreateState != 1 || _layer.SelectedItem == null)
            {
                return;
            }
            // The end follows the cursor until the second click.
            _layer.SelectedItem.EndPoint = e.location_Real;
        }

        #endregion

        public override void Update()
        {
            // The lists are resized first so the indexing below matches the item count.
            updateShapesCount();

            for (var i = 0; i < _layer.Items.Count; i++)
            {
                var item = _layer.Items[i];

                _nodes[2 * i].CenterUtm = item.StartPoint;
                _nodes[2 * i + 1].CenterUtm = item.EndPoint;
                // The selected line's nodes use NODE_COLOR and all others use NODE_COLOR_INACTIVE.
                var nodeColor = item == _layer.SelectedItem ? NODE_COLOR : NODE_COLOR_INACTIVE;
                _nodes[2 * i].FillColor = nodeColor;
                _nodes[2 * i + 1].FillColor = nodeColor;

                var line = _lineShapes[i];
                line.StartPoint = item.StartPoint;
                line.EndPoint = item.EndPoint;
                line.LineColor = _layer.LineColor;
                line.LineWidth = _layer.LineThickness;
                line.ArrowAtStart = item.ArrowAtStart;
                line.ArrowAtEnd = item.ArrowAtEnd;

                var text = _labelTexts[i];
                text.Text = item.Label;
                text.TextColor = _layer.TextColor;
                // The label sits at the line's middle, turned with it, and is pushed square to the
                // text by half its size plus the line width plus 2, so it clears the line.
                // Example: size 10 and thickness 1 give an offset of 8.
                text.Location = Utility.GetCenter(item.StartPoint, item.EndPoint);
                text.Size = PointsToUnits(_layer.TextSize);
                text.TextAngle = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(item.StartPoint, item.EndPoint));
                text.OffsetAngle = text.TextAngle + 90;
                text.Offset = text.Size / 2 + _layer.LineThickness + 2;
            }

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>(_lineShapes));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_labelTexts));

            // Nodes are shown only in Edit mode.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }

            SetZIndex(ZIndex);

            // The thumbview is not rebuilt for the print editor or while a node is being dragged.
            if (!_isPrintEditor && !IsDraggingNode)
            {
                _layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Arrows go at zIndex, labels one above them and nodes two above, so the handles stay on
        /// top.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
        }

        /// <summary>
        /// Keeps two nodes, one arrow and one label per line.
        /// </summary>
        private void updateShapesCount()
        {
            var count = _layer.Items.Count;
            // When items were removed, the surplus shapes at the tail are dropped and the mapper
            // layers are cleared, so the next pushes rebuild them from the trimmed lists.
            if (_lineShapes.Count > count)
            {
                _nodes.Remove(_nodes.Count - 2 * count);
                _lineShapes.RemoveRange(count, _lineShapes.Count - count);
                _labelTexts.RemoveRange(count, _labelTexts.Count - count);
                Clear();
            }
            while (_lineShapes.Count < count)
            {
                _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12, "Click and drag (right-click to delete the line)");
                _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12, "Click and drag (right-click to delete the line)");
                _lineShapes.Add(new ShapeArrow(new Point(0, 0), new Point(0, 0), _layer.LineColor, _layer.LineThickness,
                    DashStyles.Solid, false, true, null, 2 * _lineShapes.Count + 1)
                {
                    ArrowHeadSize = 12
                });
                _labelTexts.Add(new ShapeText(new Point(0, 0), "", _layer.TextColor, null, PointsToUnits(_layer.TextSize))
                {
                    Id = 2 * _labelTexts.Count + 2
                });
            }
        }

        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                // The window is pointed at the new selection and the item's handler is re-hooked;
                // removing it first keeps it attached only once.
                case nameof(LineOverlay.SelectedItem):
                    if (_ControlWindow != null)
                    {
                        _ControlWindow.LineLabel = _layer.SelectedItem;
                    }
                    if (_layer.SelectedItem != null)
                    {
                        _layer.SelectedItem.PropertyChanged -= selectedItem_PropertyChanged;
                        _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;
                    }
                    Update();
                    break;
                // Other appearance changes only need a redraw.
                case nameof(LineOverlay.Items):
                case nameof(LineOverlay.LineColor):
                case nameof(LineOverlay.LineThickness):
                case nameof(LineOverlay.TextSize):
                case nameof(LineOverlay.TextColor):
                    Update();
                    break;
            }
        }

        private void selectedItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is LineLabel line))
            {
                return;
            }
            // unsubscribe when no longer the active line
            if (_layer.SelectedItem != line)
            {
                // Handlers stay on former selections until their next change, when they are
                // removed here.
                line.PropertyChanged -= selectedItem_PropertyChanged;
                return;
            }
            Update();
        }

        public override Window CreateControlWindow()
        {
            // the line nearest to where the window was asked for becomes the edited one
            if (OpenFocusLocation is { } focus && _layer.Items.Count >= 2)
            {
                // With two or more lines, the line whose middle is nearest the place the window
                // was opened from becomes the selected one; otherwise the current line, or the
                // first line, is used.
                _layer.SelectedItem = _layer.Items.MinItem(l => (Utility.GetCenter(l.StartPoint, l.EndPoint) - focus).Length).Item1;
            }
            if (_layer.SelectedItem == null && _layer.Items.Count > 0)
            {
                _layer.SelectedItem = _layer.Items[0];
            }
            if (_layer.SelectedItem != null)
            {
                _layer.SelectedItem.PropertyChanged -= selectedItem_PropertyChanged;
                _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;
            }

            return new WindowLineControls
            {
                DataContext = _layer,
                LineLabel = _layer.SelectedItem,
                Owner = ParentWindow
            };
        }
    }
}
