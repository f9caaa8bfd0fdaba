/*
 * Connects map mouse events to a SurfaceWarp layer and turns its settings into a warped design
 * surface on the map. Mouse moves find the design surface and the boundary or region under the
 * cursor and record them as a potential selection; a mouse down commits that selection and lays
 * the layer's frame over it. Layer notices come back through OnLayerPropertyChanged, which uses
 * the layer's StateCounter to handle each state change once and sends it to the redraw methods or
 * to warpSurface. warpSurface keeps grid snapshots so every warp starts from the same base, and
 * ResetWarpation and ApplyWarpation later restore or commit the surface using the snapshot taken
 * before the first warp.
 */
using Shapes;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mapper;
using Brushes = System.Windows.Media.Brushes;
using ControlOverlays;
using ControlGradeDesign.HelperCode;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;
using TopoLib;
using SurfaceLib.HelperCode;

namespace ControlWarpSurface
{
    /// <summary>
    /// Editor of the warp surface tool: a click picks the area and design surface, the frame of
    /// control points is laid over it, and every change of the frame or of an offset re-warps the
    /// surface from its state before the warp (modelled on TransformSurfaceEditor).
    /// </summary>
    public class WarpSurfaceEditor : OverlayEditor
    {
        #region Constructors

        public WarpSurfaceEditor(MapControl mapper, SurfaceWarp layer) :
            base(mapper, layer) { }

        #endregion

        #region Properties

        /// <summary>
        /// Name of the raster layer holding the cut/fill preview; showCutFillSurface and
        /// DeleteCutFillSurface both use it.
        /// </summary>
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

        /// <summary>
        /// Yellow at alpha 64 of 255, so the area under the cursor is tinted without hiding the
        /// surface.
        /// </summary>
        private readonly static Brush POTENTIAL_SELECTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64, 255, 255, 0));

        /// <summary>
        /// StateCounter value of the last layer state handled; a notice that arrives while the
        /// layer's counter still equals it is skipped.
        /// </summary>
        private int _previousUpdateStateCounter = 0;

        /// <summary>
        /// What lay under the cursor at the last mouse move; processMouseDown reads these, so a
        /// click acts on what was last hovered.
        /// </summary>
        private BoundaryLayerVariables _cursorLocationBoundary;
        private RegionLayerVariables _cursorLocationRegion;
        private RegionPolygon _cursorLocationRegionPart;
        private ElevationLayerVariables _cursorLocationSurface;

        /// <summary>
        /// Full surface grid that every warp of the current selection starts from; null until the
        /// first warp that has offsets, and nulled again by ApplyWarp and clearState.
        /// </summary>
        private SerializableGridLayer _surfaceOriginalGrid;
        /// <summary>
        /// Full surface grid taken before the first warp since the last clearState; ApplyWarp keeps
        /// it, so ResetWarpation and the undo of ApplyWarpation go back past every kept warp.
        /// </summary>
        private SerializableGridLayer _surfaceUndoGrid;
        /// <summary>
        /// Grid of the clipped surface before warping, restored before each later warp of the same
        /// selection.
        /// </summary>
        private SerializableGridLayer _clippedSurfaceOriginalGrid;
        /// <summary>
        /// The design surface clipped to the selected area; null forces a new clip on the next
        /// warp, which happens after a selection change or ApplyWarp.
        /// </summary>
        private ElevationLayerVariables _clippedDesignSurface;
        /// <summary>
        /// Difference of the clipped surface against the active original surfaces; it is the source
        /// of the cut/fill raster.
        /// </summary>
        private ElevationLayerVariables _partSurfaceDiffLayer;
        private ElevationLayerVariables _designSurfaceDiffLayer;

        /// <summary>
        /// Built on first use and then reused, so each handle keeps its place in the list across
        /// redraws.
        /// </summary>
        private NodeList _nodes_;
        private NodeList _nodes
        {
            get
            {
                // One handle per control point, in the layer's vertex order; the centre is square.
                if (_nodes_ == null)
                {
                    // Nine handles are added in vertex order, so a handle's index is the vertex
                    // number the layer's GetVertex and MoveVertex expect.
                    _nodes_ = new NodeList(Layer.MapperId);
                    for (int i = 0; i < 9; i++)
                    {
                        var type = i == SurfaceWarp.VERTEX_CENTER ? Mapper.HelperCode.DraggablePointTypes.Square : Mapper.HelperCode.DraggablePointTypes.Circle;
                        // The centre handle is drawn larger (14 against 12) besides being square.
                        _nodes_.Add(type, NODE_COLOR, i == SurfaceWarp.VERTEX_CENTER ? 14 : 12);
                    }
                }
                return _nodes_;
            }
        }

        #endregion

        #region Abstract Properties

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.PickPoint; }
        }

        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.PickPoint; }
        }

        #endregion

        #region Base Class

        /// <summary>
        /// Returns early if not active, so the cursor is only reset and the base only deactivated
        /// once.
        /// </summary>
        protected override void Deactivate()
        {
            if (!_active)
            {
                return;
            }
            MapControl.TypeOfCursor = MappingCursorType.Default;
            base.Deactivate();
        }

        /// <summary>
        /// Records where the grabbed control point stood before the drag; a name not in the node
        /// list gives index -1 and records nothing.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            int index = _nodes.GetIndexByName(dragData.Key);
            if (index >= 0)
            {
                DragUndoPoint = (Layer as SurfaceWarp).GetVertex(index);
            }
        }

        /// <summary>
        /// Each drag step moves the control point; the frame notices this raises only redraw the
        /// indicator while a node is dragged, as OnLayerPropertyChanged checks IsDraggingNode.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointDraggedEvent(sender, dragData);
            int index = _nodes.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            MoveVertex(index, point.X, point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int index = _nodes.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            // Not dragging any more, so this last move warps the surface.
            MoveVertex(index, point.X, point.Y, true);
        }

        /// <summary>
        /// Only the map location is used; the button and other event data are ignored.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            processMouseDown(e.location_Real);
        }

        /// <summary>
        /// Commits what the last mouse move found under the cursor as the selection, or explains
        /// why it cannot. A click on the area and surface already selected changes nothing.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            SurfaceWarp layer = Layer as SurfaceWarp;

            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            // The hover highlight is dropped before the click is handled.
            layer.PotentialSelection = null;

            bool showActionPrompt = false;
            BoundaryLayerVariables boundaryLayer = null;
            RegionLayerVariables regionLayer = null;
            RegionPolygon regionPart = null;
            bool canApply = false;
            // Default message, used when the mode's checks below set no more specific one.
            string message = "Please choose a location on design surface\nwithin an active boundary or region!";

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    boundaryLayer = _cursorLocationBoundary;
                    // Boundary mode needs both an enclosing boundary and a design surface under
                    // the cursor.
                    canApply = boundaryLayer != null && _cursorLocationSurface != null;
                    // With no boundary in the project at all, the user is offered to create one
                    // instead of just being told.
                    if (boundaryLayer == null && !layer.ProjVars.BoundaryLayers.Any(b => b != null))
                    {
                        message = "You must create a boundary to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a boundary from selected surface?";
                        showActionPrompt = true;
                    }
                    else if (boundaryLayer == null && !layer.ProjVars.BoundaryLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a boundary to apply adjustment";
                        // Switches the layer panel to the boundaries tab, where a boundary can be
                        // made active.
                        ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
                    }
                    break;

                case SelectionMode.Region:
                case SelectionMode.RegionPart:
                    regionLayer = _cursorLocationRegion;
                    if (regionLayer != null)
                    {
                        if (layer.SelectionMode == SelectionMode.RegionPart)
                        {
                            regionPart = _cursorLocationRegionPart;
                        }
                        // Region mode needs only the region; RegionPart mode also needs the part
                        // under the cursor.
                        canApply = (layer.SelectionMode == SelectionMode.Region || regionPart != null) && _cursorLocationSurface != null;
                    }
                    else if (!layer.ProjVars.RegionLayers.Any(b => b != null))
                    {
                        message = "You must create a region to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a region from selected surface?";
                        showActionPrompt = true;
                    }
                    else if (!layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a region to apply adjustment";
                        // Switches the layer panel to the regions tab, where a region can be made
                        // active.
                        ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                    }
                    break;
            }

            if (canApply)
            {
                // Only a selection that differs in area, part or surface is taken.
                if (boundaryLayer != layer.SelectedBoundary || regionLayer != layer.SelectedRegion ||
                    regionPart != layer.SelectedRegionPart || _cursorLocationSurface != layer.SelectedSurface)
                {
                    // A pending warp on the previous surface is kept or undone before the
                    // selection moves on.
                    if (_cursorLocationSurface != layer.SelectedSurface && _surfaceUndoGrid != null)
                    {
                        // Yes commits the old warp and clears the cached state; No puts the old
                        // surface back, and ResetWarpation(false) clears the state as well.
                        if (MessageBox.Show("You have selected a different surface - would you like to keep adjustments made on previously selected surface?", "Surface Adjustments", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            ApplyWarpation();
                            clearState();
                        }
                        else
                        {
                            ResetWarpation(false);
                        }
                    }
                    else
                    {
                        // The warp so far stays on the surface; the new area warps from there.
                        ApplyWarp();
                    }

                    // Raises SelectionPropertyGroup, which OnLayerPropertyChanged sends to
                    // updateSelection.
                    layer.SetSelection(boundaryLayer, regionLayer, regionPart, _cursorLocationSurface);
                    // The next warp must clip the new area, not reuse the old clip.
                    _clippedDesignSurface = null;

                    // Boundary mode sets only boundaryLayer and the region modes only regionLayer,
                    // so this takes whichever area was chosen.
                    GeometryLayerVariables area = (GeometryLayerVariables)boundaryLayer ?? regionLayer;
                    // The frame covers the part's extent in RegionPart mode, else the whole
                    // area's. SetFrame's notices reach warpSurface, which returns early here
                    // because the offsets were zeroed and no base grid is held.
                    layer.SetFrame(GeometryLayerVariables.GetExtent(regionPart != null ? regionPart.GetPointsList(area.Vertices) : area.Vertices.ToList()));
                }
            }
            else
            {
                // Any click that cannot select beeps before the message is shown.
                Beeper.Beep(470, 200);
                if (showActionPrompt)
                {
                    // Yes runs the command that builds a boundary or region, matching the mode,
                    // from the elevation layers.
                    if (MessageBoxHelper.Show(message, "Surface Adjustment", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                    {
                        if (layer.SelectionMode == SelectionMode.Boundary)
                        {
                            LayerCreateBoundaryFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                        }
                        else
                        {
                            LayerCreateRegionFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                        }
                    }
                }
                else
                {
                    // Plain notices do not block the map, unlike the yes/no prompt above.
                    MessageBoxHelper.ShowNonblocking(message, "Surface Adjustment", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Tracks what lies under the cursor on every move, so the hover highlight and cursor shape
        /// show whether a click would select.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            SurfaceWarp layer = Layer as SurfaceWarp;

            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            Point location = e.location_Real;

            GeometryLayerVariables geometryLayer = null;
            RegionPolygon regionPart = null;

            // Finds the topmost elevation layer at the location; only a design surface is kept.
            _cursorLocationSurface = ElevationLayerVariables.FindTopSurface(location, layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().ToList(), true);
            // Only design surfaces can be warped.
            if (_cursorLocationSurface != null && _cursorLocationSurface.SurfaceType != SurfaceType.Design)
            {
                _cursorLocationSurface = null;
            }

            bool canFit = false;
            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    // Boundary mode clears the region fields, so processMouseDown never sees a
                    // stale region.
                    _cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary(location, layer.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList(), true);
                    _cursorLocationRegion = null;
                    geometryLayer = _cursorLocationBoundary;
                    canFit = _cursorLocationBoundary != null && _cursorLocationSurface != null;
                    break;

                case SelectionMode.Region:
                case SelectionMode.RegionPart:
                    _cursorLocationBoundary = null;
                    // The part under the cursor is returned through the out field even in Region
                    // mode; it is only used in RegionPart mode.
                    _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(location, layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(), true, out _cursorLocationRegionPart);
                    geometryLayer = _cursorLocationRegion;
                    if (layer.SelectionMode == SelectionMode.RegionPart)
                    {
                        regionPart = _cursorLocationRegionPart;
                    }
                    // Same test as processMouseDown applies, so the cursor shape predicts the
                    // result of a click.
                    canFit = _cursorLocationRegion != null && (layer.SelectionMode == SelectionMode.Region || regionPart != null) && _cursorLocationSurface != null;
                    break;
            }

            // Raises a notice only when the layer or part changes, so the highlight is not redrawn
            // on every move.
            layer.SetPotentialSelection(geometryLayer, regionPart);

            // The cursor is only set when it differs from the one shown.
            MappingCursorType desiredCursor = canFit ? MappingCursorType.PickPoint : MappingCursorType.NoCross;
            if (MapControl.TypeOfCursor != desiredCursor)
            {
                MapControl.TypeOfCursor = desiredCursor;
            }
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Removes the handles, the selection outlines, the hover highlight and the frame drawing;
        /// the cut/fill raster is left for DeleteCutFillSurface.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        /// <summary>
        /// Sends each layer notice to the matching redraw or warp. SetOffsets, for instance, bumps
        /// the counter once and raises nine offset notices; the first runs warpSurface and the
        /// other eight are skipped.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            SurfaceWarp layer = Layer as SurfaceWarp;
            // One state change can raise several notices; it is handled once.
            if (layer.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }

            // Notices not listed here, such as the statistics texts, are ignored; most of them do
            // not bump the counter anyway.
            switch (args.PropertyName)
            {
                case nameof(SurfaceWarp.SelectionPropertyGroup):
                    updateSelection();
                    break;
                case nameof(SurfaceWarp.PotentialSelection):
                    updatePotentialSelection();
                    break;
                case nameof(SurfaceWarp.CenterPoint):
                case nameof(SurfaceWarp.HalfWidth):
                case nameof(SurfaceWarp.HalfHeight):
                case nameof(SurfaceWarp.Rotation):
                    updateIndicator();
                    // While a handle is dragged only the frame moves; the warp follows on mouse-up.
                    if (!IsDraggingNode)
                    {
                        warpSurface();
                    }
                    break;
                case nameof(SurfaceWarp.PointACOffset):
                case nameof(SurfaceWarp.PointCOffset):
                case nameof(SurfaceWarp.PointBCOffset):
                case nameof(SurfaceWarp.PointAOffset):
                case nameof(SurfaceWarp.CenterOffset):
                case nameof(SurfaceWarp.PointBOffset):
                case nameof(SurfaceWarp.PointADOffset):
                case nameof(SurfaceWarp.PointDOffset):
                case nameof(SurfaceWarp.PointBDOffset):
                // A new compaction ratio changes the warp's cut/fill balance, so it re-warps like
                // an offset.
                case nameof(SurfaceWarp.CompactionRatio):
                    warpSurface();
                    break;
                case nameof(SurfaceWarp.ShowCutFillSurface):
                    showCutFillSurface();
                    break;
            }

            // Recorded after handling, so notices raised again within this same state are skipped.
            _previousUpdateStateCounter = layer.StateCounter;
        }

        /// <summary>
        /// The control window binds straight to the layer, so its edits arrive here as layer
        /// notices.
        /// </summary>
        public override Window CreateControlWindow()
        {
            var window = new WindowWarpSurface();
            window.DataContext = Layer;
            window.Owner = ParentWindow;
            return window;
        }

        /// <summary>
        /// Leaving edit mode removes this editor's drawings and gives the map its mouseover
        /// highlighting back; entering it turns that off and draws the frame.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (currentEditMode == OverlayEditMode.None)
            {
                Clear();
                MapControl.IndicateVectorLayerMouseover = true;
                return;
            }
            MapControl.IndicateVectorLayerMouseover = false;
            updateIndicator();
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Redraws the committed selection as dashed outlines, black for a boundary and dark red
        /// for a region or its part; region shape ids continue after the boundary's.
        /// </summary>
        private void updateSelection()
        {
            SurfaceWarp layer = Layer as SurfaceWarp;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            var shapes = new List<IShape>();
            if (layer.SelectedBoundary != null)
            {
                shapes.AddRange(createShapes(layer.SelectedBoundary, null, Colors.Black, Brushes.Transparent, 5, DashStyles.Dash, 1));
            }
            if (layer.SelectedRegion != null)
            {
                shapes.AddRange(createShapes(layer.SelectedRegion, layer.SelectedRegionPart, Colors.DarkRed, Brushes.Transparent, 4.5, DashStyles.Dot, shapes.Count + 1));
            }
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
        }

        /// <summary>
        /// Highlights the hovered area unless it is the one already selected; in RegionPart mode
        /// only the parts are compared.
        /// </summary>
        private void updatePotentialSelection()
        {
            SurfaceWarp layer = Layer as SurfaceWarp;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            if (layer.PotentialSelection == null)
            {
                return;
            }

            Color lineColor;
            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    if (layer.SelectedBoundary == layer.PotentialSelection)
                    {
                        return;
                    }
                    lineColor = Colors.Black;
                    break;
                case SelectionMode.Region:
                    if (layer.SelectedRegion == layer.PotentialSelection)
                    {
                        return;
                    }
                    lineColor = Colors.Red;
                    break;
                default:
                    if (layer.SelectedRegionPart == layer.PotentialSelectionPart)
                    {
                        return;
                    }
                    lineColor = Colors.Red;
                    break;
            }

            var shapes = createShapes(layer.PotentialSelection, layer.PotentialSelectionPart, lineColor, POTENTIAL_SELECTED_AREA_BRUSH, 4.0, DashStyles.Solid, 1);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
        }

        /// <summary>
        /// Draws the frame (outline and middle lines) and its control points.
        /// </summary>
        private void updateIndicator()
        {
            // Before the first selection the frame has no size, so nothing is drawn.
            SurfaceWarp layer = Layer as SurfaceWarp;
            if (!layer.HaveFrame)
            {
                return;
            }

            // Handles are placed at the frame's current control points in vertex order.
            for (int i = 0; i < layer.VertexCount; i++)
            {
                _nodes[i].CenterUtm = layer.GetVertex(i);
            }
            MapControl.UpdateDraggablePointsLayer(
                MapperLayerNameNodes, new List<Mapper.HelperCode.DraggablePoint>(_nodes.GetList()), true, true, 1);

            Point v(int i) => layer.GetVertex(i);
            // Closed ring through the four corners, AC to BC to BD to AD and back to AC.
            var outline = new List<Point[]>
            {
                new[] { v(SurfaceWarp.VERTEX_AC), v(SurfaceWarp.VERTEX_BC), v(SurfaceWarp.VERTEX_BD), v(SurfaceWarp.VERTEX_AD), v(SurfaceWarp.VERTEX_AC) }
            };
            // Frame outline plus the two dotted middle lines A to B and C to D, with shape ids 1
            // to 3.
            var shapes = new List<IShape>
            {
                new ShapePolyLineWithHoles(outline, new double[outline.Count], Colors.Blue, Brushes.Transparent, 2.0, DashStyles.Solid, PenLineCap.Flat, null, 1),
                new ShapeArrow(v(SurfaceWarp.VERTEX_A), v(SurfaceWarp.VERTEX_B), Colors.Blue, 1.0, DashStyles.Dot, false, false, null, 2),
                new ShapeArrow(v(SurfaceWarp.VERTEX_C), v(SurfaceWarp.VERTEX_D), Colors.Blue, 1.0, DashStyles.Dot, false, false, null, 3),
            };
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
        }

        /// <summary>
        /// Builds one polyline shape per ring: the part's ring if a part is given, otherwise a
        /// region's boundaries or each polygon of the layer. Ids run up from the one given.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle, int id)
        {
            var shapes = new List<IShape>();
            IEnumerable<Point[]> rings;
            if (part != null)
            {
                rings = new[] { part.GetPoints(layer.Vertices) };
            }
            else if (layer is RegionLayerVariables regionLayer)
            {
                rings = regionLayer.GetBoundaries().Select(b => b.ToArray());
            }
            else
            {
                rings = layer.Polygons.Select(p => p.GetPoints(layer.Vertices));
            }
            foreach (var points in rings)
            {
                var polylines = new List<Point[]> { points };
                shapes.Add(new ShapePolyLineWithHoles(polylines, new double[polylines.Count], lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++));
            }
            return shapes;
        }

        #endregion

        #region Warp

        private void warpSurface()
        {
            SurfaceWarp layer = Layer as SurfaceWarp;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;
            if (surfaceLayer == null || !layer.HaveFrame)
            {
                return;
            }

            // As in the transform tool: the first real change snapshots the surface (the base of
            // every later warp, and the state Reset returns to); later runs restore the base
            // first, so warps never stack.
            if (_surfaceOriginalGrid == null)
            {
                // Without offsets nothing is snapshotted and the surface stays untouched, as after
                // a new frame with zeroed offsets.
                if (!layer.HasOffsets)
                {
                    return;
                }
                _surfaceOriginalGrid = surfaceLayer.GetGridState();
                // Taken only once, so it still holds the pre-warp surface after ApplyWarp nulls
                // the base grid.
                if (_surfaceUndoGrid == null)
                {
                    _surfaceUndoGrid = surfaceLayer.GetGridState();
                }
            }
            else
            {
                // The previous preview is undone on the full surface before the new warp.
                surfaceLayer.CopyFromGrid(_surfaceOriginalGrid.Grid);
            }

            // The clip area is the selected boundary if any, otherwise the selected region.
            LayerVariables areaEncumbrance = (LayerVariables)layer.SelectedBoundary ?? (LayerVariables)layer.SelectedRegion;
            if (_clippedDesignSurface == null)
            {
                _clippedDesignSurface = surfaceLayer.ClipToBoundary(areaEncumbrance, layer.SelectedRegionPart, true);
                if (_clippedDesignSurface == null)
                {
                    // If clipping yields nothing, no warp is made and HaveWarp is not set.
                    return;
                }
                // The clipped surface's unwarped grid, restored before each later warp of this
                // selection.
                _clippedSurfaceOriginalGrid = _clippedDesignSurface.GetGridState();
            }
            else
            {
                _clippedDesignSurface.CopyFromGrid(_clippedSurfaceOriginalGrid.Grid);
            }

            // Control points in map coordinates and their offsets are passed in the same vertex
            // order, with the r2logr radial basis and the layer's compaction ratio; only the
            // clipped surface is warped.
            _clippedDesignSurface.WarpSurface(Enumerable.Range(0, layer.VertexCount).Select(layer.GetVertex).ToArray(),
                layer.Offsets, RadialBasisFunctions.r2logr, layer.CompactionRatio, false);
            // The warped clip is pushed onto the selected surface as a preview, with 1 and no undo
            // grid, where ResetWarpation and ApplyWarpation pass 0.
            var data = Tuple.Create(_clippedDesignSurface, surfaceLayer, 1, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(data, MapControl);

            layer.HaveWarp = true;
            updateStatistics();
            showCutFillSurface();
        }

        /// <summary>
        /// Drops all cached grids and statistics. The grids are nulled before SetOffsets(0), so the
        /// offset notice it raises finds no base grid and does not warp again.
        /// </summary>
        private void clearState()
        {
            SurfaceWarp layer = Layer as SurfaceWarp;
            _surfaceOriginalGrid = null;
            _surfaceUndoGrid = null;
            _clippedSurfaceOriginalGrid = null;
            _clippedDesignSurface = null;
            _partSurfaceDiffLayer = null;
            _designSurfaceDiffLayer = null;
            layer.DesignSurfaceStatistics = null;
            layer.PartStatistics = null;
            layer.SetOffsets(0);
            layer.HaveWarp = false;
        }

        /// <summary>
        /// Removes the cut/fill preview raster from the map.
        /// </summary>
        public void DeleteCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
        }

        /// <summary>
        /// Puts the surface back as it was before the first warp. On closing the cached state is
        /// left alone, because the editor is going away.
        /// </summary>
        public void ResetWarpation(bool closing)
        {
            // Does nothing unless a warp was made and its pre-warp grid is held.
            SurfaceWarp layer = Layer as SurfaceWarp;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;
            if (surfaceLayer == null || _surfaceUndoGrid == null || !layer.HaveWarp)
            {
                return;
            }

            // The grid before the first change replaces the surface, recorded as the previews are.
            var data = Tuple.Create(new ElevationLayerVariables(false, 100, _surfaceUndoGrid.Clone()) { DataUnits = "METERS" }, surfaceLayer, 0, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(data, MapControl);

            // Only when staying open are the cache, offsets and cut/fill raster cleared.
            if (!closing)
            {
                clearState();
                DeleteCutFillSurface();
            }
        }

        /// <summary>
        /// Commits the warped surface, with the state before the first warp for its undo.
        /// </summary>
        public void ApplyWarpation()
        {
            // Commits the surface as it stands, with flag true and the pre-warp grid as its undo;
            // the cache is left for the caller, as processMouseDown calls clearState after it.
            SurfaceWarp layer = Layer as SurfaceWarp;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;
            if (surfaceLayer == null || !layer.HaveWarp)
            {
                return;
            }

            // The current grid is wrapped in a new layer in metres; the preview on the surface
            // becomes the committed state.
            var data = Tuple.Create(
                new ElevationLayerVariables(false, 100, surfaceLayer.GetGridState()) { DataUnits = "METERS" },
                surfaceLayer,
                0,
                true,
                _surfaceUndoGrid);
            LayerAddDesignElevation.Execute(data, MapControl);
        }

        /// <summary>
        /// Keeps the warp so far on the surface and zeroes the offsets, so the next warp starts
        /// from the warped surface. The undo grid is kept, so Reset still goes back to the start.
        /// </summary>
        public void ApplyWarp()
        {
            // The base and clip are nulled before SetOffsets(0), so the offset notice finds no
            // base and warpSurface returns without touching the warped surface.
            SurfaceWarp layer = Layer as SurfaceWarp;
            _surfaceOriginalGrid = null;
            _clippedDesignSurface = null;
            layer.SetOffsets(0);
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Compares the warped clip, then the whole surface, with the active original surfaces and
        /// sets the part and design statistics texts.
        /// </summary>
        private void updateStatistics()
        {
            SurfaceWarp layer = Layer as SurfaceWarp;
            ElevationLayerVariables warpLayer = layer.SelectedSurface;
            if (warpLayer == null || _clippedDesignSurface == null)
            {
                return;
            }

            var activeOriginalSurfaces = layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveOriginalSurface).ToList();

            _partSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(_clippedDesignSurface, activeOriginalSurfaces, out SerializableGridLayer differenceGrid);
            // With no original surface to compare, the part statistics are cleared.
            layer.PartStatistics = _partSurfaceDiffLayer == null ? null : formatStatistics(_partSurfaceDiffLayer, differenceGrid, _clippedDesignSurface, layer.CompactionRatio);

            // When the clip covers the same envelope as the whole surface, the part difference is
            // reused instead of computed twice, and differenceGrid keeps the part's grid.
            if (_clippedDesignSurface.GridLayer.Envelope != warpLayer.GridLayer.Envelope)
            {
                _designSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(warpLayer, activeOriginalSurfaces, out differenceGrid);
            }
            else
            {
                _designSurfaceDiffLayer = _partSurfaceDiffLayer;
            }

            if (_designSurfaceDiffLayer == null)
            {
                layer.DesignSurfaceStatistics = null;
                // Setting DesignSurfaceStatistics to a text later clears this hint in the layer.
                layer.NoStatisticsHint = "No base surface found for statistics.";
            }
            else
            {
                layer.DesignSurfaceStatistics = formatStatistics(_designSurfaceDiffLayer, differenceGrid, warpLayer, layer.CompactionRatio);
            }
        }

        /// <summary>
        /// Joins cut/fill totals at the compaction ratio, the difference stats of the grid, and the
        /// slope of a plane fitted to the surface when one can be fitted.
        /// </summary>
        private static string formatStatistics(ElevationLayerVariables differenceLayer, SerializableGridLayer differenceGrid, ElevationLayerVariables surface, double? compactionRatio)
        {
            var statistics = new StringBuilder();
            statistics.AppendLine(ElevationLayerVariables.CalculateCutFillStats(differenceLayer.GridLayer, compactionRatio, null));
            statistics.AppendLine(ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(differenceGrid, surface.GridLayer));

            double[] planeNormal = surface.FitPlane();
            if (planeNormal != null)
            {
                double direction = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(planeNormal);
                // Brings the bearing back into 0 to 360 by one turn; -30 becomes 330 and 370
                // becomes 10.
                if (direction < 0)
                {
                    direction += 360;
                }
                else if (direction > 360)
                {
                    direction -= 360;
                }
                double percentSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(planeNormal, direction);
                // Only the direction and slope are known here, so the other four stats are NaN.
                statistics.Append(ElevationLayerVariables.FormatSlopeStats(double.NaN, double.NaN, double.NaN, double.NaN, direction, percentSlope));
            }
            return statistics.ToString();
        }

        /// <summary>
        /// The old raster is always removed first, so turning the option off or losing the
        /// difference layer clears the map.
        /// </summary>
        private void showCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            if (!(Layer as SurfaceWarp).ShowCutFillSurface || _partSurfaceDiffLayer == null)
            {
                return;
            }

            // Drawn over the envelope of the part difference grid, so it only covers the selected
            // area.
            WriteableBitmap image = ElevationLayerVariables.CreateDifferenceBitmap(_partSurfaceDiffLayer);
            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, _partSurfaceDiffLayer.GridLayer.Envelope, image);
        }

        #endregion
    }
}
