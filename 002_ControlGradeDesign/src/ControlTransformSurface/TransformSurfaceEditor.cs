/*
 * Lets the user pick a boundary, a region or a region part over a design surface on the map, then
 * tilts and raises that area of the surface around a draggable base and tip node. Mouse-move
 * handlers cache what lies under the cursor, and the mouse-down handler turns that into the
 * layer's selection and places the two nodes. Layer property changes, filtered by a state counter,
 * redraw the outlines and indicator, re-run the adjustment, and refresh the statistics and
 * cut/fill raster. The adjustment is always rebuilt from cached grid snapshots rather than from
 * the already changed surface. ResetTransformation and ApplyTransformation end an editing session
 * by handing the pre-edit or current grid to the design-elevation command.
 */
using Shapes;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Mapper;
using Brushes = System.Windows.Media.Brushes;
using ControlOverlays;
using ControlGradeDesign.HelperCode;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;
using TopoLib;
using System.Text;
using System.Windows.Media.Imaging;

namespace ControlTransformSurface
{
    /// <summary>
    /// Map overlay editor bound to a SurfaceTransform layer; all handlers cast Layer to that type.
    /// </summary>
    public class TransformSurfaceEditor : OverlayEditor
    {
        #region Constructors

        public TransformSurfaceEditor(MapControl mapper, SurfaceTransform layer) :
            base(mapper, layer) { }

        #endregion

        #region Properties

        /// <summary>
        /// Name of the raster layer used for the cut/fill preview; it is both the key that
        /// showCutFillSurface adds under and the one that DeleteCutFillSurface removes.
        /// </summary>
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

        /// <summary>
        /// Yellow with alpha 64 of 255 (about 25% opacity), so the hovered area is tinted while the
        /// map stays visible beneath it.
        /// </summary>
        private readonly static Brush POTENTIAL_SELECTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64, 255, 255, 0));

        /// <summary>
        /// Last layer StateCounter this editor reacted to; property notifications that arrive
        /// without a counter change are ignored.
        /// </summary>
        private int _previousUpdateStateCounter = 0;

        /// <summary>
        /// The four cursor-location fields are refreshed on every mouse move and read on mouse
        /// down, so a click acts on whatever the last move found under the cursor.
        /// </summary>
        private BoundaryLayerVariables _cursorLocationBoundary;
        private RegionLayerVariables _cursorLocationRegion;
        private RegionPolygon _cursorLocationRegionPart;
        private ElevationLayerVariables _cursorLocationSurface;

        /// <summary>
        /// Full-surface grid captured when the first non-zero offset is applied; each later
        /// re-transform restores the surface from it so adjustments never stack.
        /// </summary>
        private SerializableGridLayer _surfaceOriginalGrid;
        /// <summary>
        /// Grid as it was before the first change in this session; it survives ApplyTransform and
        /// is used by ResetTransformation and ApplyTransformation.
        /// </summary>
        private SerializableGridLayer _surfaceUndoGrid;
        /// <summary>
        /// Grid of the clipped area before any tilt, restored into _clippedDesignSurface before
        /// each re-transform.
        /// </summary>
        private SerializableGridLayer _clippedSurfaceOriginalGrid;
        /// <summary>
        /// Copy of the selected surface clipped to the selected boundary or region; it is built
        /// once per selection and cached.
        /// </summary>
        private ElevationLayerVariables _clippedDesignSurface;
        /// <summary>
        /// Difference between the clipped design and the active original surfaces; it feeds part
        /// statistics and the cut/fill raster.
        /// </summary>
        private ElevationLayerVariables _partSurfaceDiffLayer;
        /// <summary>
        /// Difference layer for the whole design surface; it is reused from the part layer when the
        /// clip covers the same envelope.
        /// </summary>
        private ElevationLayerVariables _designSurfaceDiffLayer;

        /// <summary>
        /// Names returned by NodeList.Add, compared against drag event keys to tell the base node
        /// from the rotate node.
        /// </summary>
        private string _baseNode;
        private string _rotateNode;
        private NodeList _nodes_;
        /// <summary>
        /// Created on first access; the base node is added first and the rotate node second, so
        /// they sit at indexes 0 and 1, which updateIndicator relies on.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _baseNode = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                    _rotateNode = _nodes_.Add(Mapper.HelperCode.DraggablePointTypes.Circle, NODE_COLOR, 14);
                }
                return _nodes_;
            }
        }

        private ShapeArrow _axisLine_;
        /// <summary>
        /// Solid arrow between the layer's two axis points, created lazily with zero-length
        /// endpoints until updateIndicator sets them.
        /// </summary>
        private ShapeArrow _axisLine
        {
            get
            {
                if (_axisLine_ == null)
                {
                    _axisLine_ = new ShapeArrow(new Point(), new Point(), Colors.Blue, 2.0,
                        System.Windows.Media.DashStyles.Solid, true, true, null, 1);
                }
                return _axisLine_;
            }
        }

        private ShapeArrow _rotateLine_;
        /// <summary>
        /// Dotted line from the base node to the tip node, also updated by updateIndicator.
        /// </summary>
        private ShapeArrow _rotateLine
        {
            get
            {
                if (_rotateLine_ == null)
                {
                    _rotateLine_ = new ShapeArrow(new Point(), new Point(), Colors.Blue, 2.0,
                        System.Windows.Media.DashStyles.Dot, false, false, null, 2);
                }
                return _rotateLine_;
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
        /// Guards on _active so activating twice does not re-run the base activation.
        /// </summary>
        protected override void Activate()
        {
            if (_active)
            {
                return;
            }
            base.Activate();
        }

        /// <summary>
        /// Restores the default cursor before the base deactivation, since mouse moves here may
        /// have left a PickPoint or NoCross cursor.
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

        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            SurfaceTransform layer = Layer as SurfaceTransform;
            // Remembers the node's position before the drag starts as DragUndoPoint, choosing the
            // base or tip point by the dragged node's name.
            if (dragData.Key == _baseNode)
            {
                DragUndoPoint = layer.BasePoint;
            }
            else if (dragData.Key == _rotateNode)
            {
                DragUndoPoint = layer.TipPoint;
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Uses the backing field directly; the node list already exists once a node can be
            // dragged, because updateIndicator creates it when drawing the nodes.
            int index = _nodes_.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            // The index follows the order in which the nodes were added (0 base, 1 tip), and the
            // final argument is passed as true for both drag and release.
            MoveVertex(index, point.X, point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // Throws if the node list was never created, since the index lookup below needs it.
            if (_nodes_ == null)
            {
                throw new ArgumentNullException(nameof(_nodes_));
            }

            int index = _nodes_.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            MoveVertex(index, point.X, point.Y, true);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            Point location = e.location_Real;
            processMouseDown(location);
        }

        /// <summary>
        /// Turns the surface, boundary or region cached by the last mouse move into the layer's
        /// selection, or explains by message why it cannot.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            // Clears the hover highlight so a click does not leave it drawn over the new
            // selection.
            layer.PotentialSelection = null;

            bool showActionPrompt = false;
            BoundaryLayerVariables boundaryLayer = null;
            RegionLayerVariables regionLayer = null;
            RegionPolygon regionPart = null;
            bool canApply = false;
            // Default message, kept when the cursor is outside any usable area but active
            // boundaries or regions exist.
            string message = "Please choose a location on design surface\nwithin an active boundary or region!";

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    boundaryLayer = _cursorLocationBoundary;
                    canApply = boundaryLayer != null && _cursorLocationSurface != null;
                    // Any(b => b != null) is false only when the list holds no layers at all,
                    // which triggers an offer to create one from the selected surface.
                    if (boundaryLayer == null && !layer.ProjVars.BoundaryLayers.Any(b => b != null))
                    {
                        message = "You must create a boundary to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a boundary from selected surface?";
                        showActionPrompt = true;
                    }
                    else if (boundaryLayer == null && !layer.ProjVars.BoundaryLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a boundary to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
                    }
                    break;

                case SelectionMode.Region:
                    regionLayer = _cursorLocationRegion;
                    if (regionLayer != null)
                    {
                        canApply = regionLayer != null && _cursorLocationSurface != null;
                    }
                    else if (regionLayer == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                    {
                        message = "You must create a region to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a region from selected surface?";
                        showActionPrompt = true;
                    }
                    else if (regionLayer == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a region to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                    }
                    break;

                case SelectionMode.RegionPart:
                    regionLayer = _cursorLocationRegion;
                    if (regionLayer != null)
                    {
                        regionPart = _cursorLocationRegionPart;
                        // Region-part mode also needs the specific polygon that enclosed the
                        // cursor, not just its region.
                        canApply = regionLayer != null && regionPart != null && _cursorLocationSurface != null;
                    }
                    else if (regionLayer == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                    {
                        message = "You must create a region to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a region from selected surface?";
                        showActionPrompt = true;
                    }
                    else if (regionLayer == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a region to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                    }
                    break;
            }

            if (canApply)
            {
                // A click on the already selected area and surface changes nothing; it neither
                // beeps nor moves the nodes.
                if (boundaryLayer != layer.SelectedBoundary || regionLayer != layer.SelectedRegion ||
                    regionPart != layer.SelectedRegionPart || _cursorLocationSurface != layer.SelectedSurface)
                {
                    // Switching to another surface with pending edits (an undo grid exists) asks
                    // whether to keep them: Yes commits them and clears all cached state, No rolls
                    // the old surface back.
                    if (_cursorLocationSurface != layer.SelectedSurface && _surfaceUndoGrid != null)
                    {
                        if (MessageBox.Show("You have selected a different surface - would you like to keep adjustments made on previously selected surface?", "Surface Adjustments", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            ApplyTransformation();
                            _surfaceOriginalGrid = null;
                            _clippedDesignSurface = null;
                            layer.SetTransform(0, 0);
                            _surfaceUndoGrid = null;
                            _clippedSurfaceOriginalGrid = null;
                            _partSurfaceDiffLayer = null;
                            _designSurfaceDiffLayer = null;
                            layer.DesignSurfaceStatistics = null;
                            layer.PartStatistics = null;
                            layer.SetTransform(0, 0);
                            layer.HaveTransform = false;
                        }
                        else
                        {
                            ResetTransformation(false);
                        }
                    }

                    layer.SetSelection(boundaryLayer, regionLayer, regionPart, _cursorLocationSurface);
                    // Drops the cached clip so the next transform clips the new selection.
                    _clippedDesignSurface = null;

                    // Keeps the previous arrow length for a new placement; with none yet, uses a
                    // fifth of the smaller view side, e.g. a 1000 × 600 view gives 120.
                    double length = layer.BaseToTipDistance;
                    if (length == 0)
                    {
                        length = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height) / 5;
                    }
                    // The base goes at the click and the tip is offset from it along Y by the
                    // chosen length.
                    layer.SetBaseTip(geoLocation, new Point(geoLocation.X, geoLocation.Y - length));
                    return;
                }
            }
            else
            {
                // Any case that cannot apply beeps, then either asks whether to create a boundary
                // or region or shows a non-blocking notice.
                Beeper.Beep(470, 200);
                if (showActionPrompt)
                {
                    if (MessageBoxHelper.Show(message, "Surface Adjustment", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                    {
                        if (layer.SelectionMode == SelectionMode.Boundary)
                        {
                            // Creates the boundary or region from the project's elevation layers,
                            // choosing which by the current selection mode.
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
                    MessageBoxHelper.ShowNonblocking(message, "Surface Adjustment", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Hit-tests the cursor against boundaries or regions (per the mode) and against surfaces,
        /// caches the results for the next click, and updates the hover highlight and cursor.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            Point location = e.location_Real;

            GeometryLayerVariables geometryLayer = null;
            RegionPolygon regionPart = null;
            bool canFit = false;

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    // The final true argument is passed to each Find call; the found boundary
                    // becomes both the cached target and the hover geometry.
                    _cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary(location, layer.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList(), true);
                    _cursorLocationRegion = null;
                    geometryLayer = _cursorLocationBoundary;
                    canFit = _cursorLocationBoundary != null && _cursorLocationSurface != null;
                    break;

                case SelectionMode.Region:
                    _cursorLocationBoundary = null;
                    // In Region mode the enclosing part is still captured through the out field
                    // but not highlighted, so the whole region is shown.
                    _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(location, layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(), true, out _cursorLocationRegionPart);
                    geometryLayer = _cursorLocationRegion;
                    regionPart = null;
                    canFit = _cursorLocationRegion != null && _cursorLocationSurface != null;
                    break;

                case SelectionMode.RegionPart:
                    _cursorLocationBoundary = null;
                    _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(location, layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(), true, out _cursorLocationRegionPart);
                    geometryLayer = _cursorLocationRegion;
                    regionPart = _cursorLocationRegionPart;
                    canFit = _cursorLocationRegion != null && regionPart != null && _cursorLocationSurface != null;
                    break;
            }

            // Picks the top surface under the cursor; anything other than a design surface is
            // discarded, so only design surfaces can be adjusted.
            _cursorLocationSurface = ElevationLayerVariables.FindTopSurface(location, layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().ToList(), true);

            if (_cursorLocationSurface != null && _cursorLocationSurface.SurfaceType != SurfaceType.Design)
            {
                _cursorLocationSurface = null;
            }

            // Passes the hovered geometry (or null) to the layer, which the layer exposes as
            // PotentialSelection for drawing.
            layer.SetPotentialSelection(geometryLayer, regionPart);

            updateCursor(canFit);
        }

        /// <summary>
        /// Shows PickPoint when a click could apply and NoCross otherwise, assigning only on change
        /// to avoid resetting the cursor on every move.
        /// </summary>
        private void updateCursor(bool canFit)
        {
            MappingCursorType desiredCursor = MappingCursorType.NoCross;
            if (canFit)
            {
                desiredCursor = MappingCursorType.PickPoint;
            }

            if (MapControl.TypeOfCursor != desiredCursor)
            {
                MapControl.TypeOfCursor = desiredCursor;
            }
        }

        /// <summary>
        /// Left empty; redraws are driven by OnLayerPropertyChanged instead.
        /// </summary>
        public override void Update()
        {
        }

        /// <summary>
        /// Redraws the committed selection from scratch: the boundary as a black dashed outline and
        /// the region or part as a dark red dotted outline.
        /// </summary>
        private void updateSelection()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            List<IShape> shapes;

            if (layer.SelectedBoundary != null)
            {
                shapes = createShapes(layer.SelectedBoundary, null, Colors.Black, Brushes.Transparent, 5, System.Windows.Media.DashStyles.Dash);
            }
            else
            {
                shapes = new List<IShape>();
            }

            if (layer.SelectedRegion != null)
            {
                // Region shape IDs start after the boundary shapes, e.g. two boundary shapes (IDs
                // 1 and 2) make the region start at 3, keeping IDs distinct within the layer.
                shapes.AddRange(createShapes(layer.SelectedRegion, layer.SelectedRegionPart, Colors.DarkRed, Brushes.Transparent, 4.5, System.Windows.Media.DashStyles.Dot, shapes.Count + 1));
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
        }

        /// <summary>
        /// Draws the hover highlight in its own vector layer, one Z step above the selection, and
        /// draws nothing when the hovered item is already selected.
        /// </summary>
        private void updatePotentialSelection()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

            if (layer.PotentialSelection == null)
            {
                return;
            }

            Color lineColor;
            DashStyle dashStyle = System.Windows.Media.DashStyles.Solid;
            double thickness;

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    if (layer.SelectedBoundary == layer.PotentialSelection)
                    {
                        return;
                    }
                    lineColor = Colors.Black;
                    thickness = 4.0;
                    break;

                case SelectionMode.Region:
                    if (layer.SelectedRegion == layer.PotentialSelection)
                    {
                        return;
                    }
                    lineColor = Colors.Red;
                    thickness = 4.0;
                    break;

                case SelectionMode.RegionPart:
                default:
                    // In part mode the comparison is between polygons, so hovering another part of
                    // the selected region still highlights it.
                    if (layer.SelectedRegionPart == layer.PotentialSelectionPart)
                    {
                        return;
                    }
                    lineColor = Colors.Red;
                    thickness = 4.0;
                    break;
            }

            var shapes = createShapes(layer.PotentialSelection, layer.PotentialSelectionPart, lineColor, POTENTIAL_SELECTED_AREA_BRUSH, thickness, dashStyle);

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
        }

        /// <summary>
        /// Positions the axis arrow, the base-to-tip line and both draggable nodes from the layer's
        /// points, in a third vector layer above the highlight.
        /// </summary>
        private void updateIndicator()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            // An X of 0 on either point is treated as "not yet placed", so nothing is drawn before
            // the first click.
            if (layer.BasePoint.X == 0 || layer.TipPoint.X == 0)
            {
                return;
            }

            _axisLine.StartPoint = layer.AxisPoint1;
            _axisLine.EndPoint = layer.AxisPoint2;
            _rotateLine.StartPoint = layer.BasePoint;
            _rotateLine.EndPoint = layer.TipPoint;
            _nodes[0].CenterUtm = layer.BasePoint;
            _nodes[1].CenterUtm = layer.TipPoint;

            MapControl.UpdateDraggablePointsLayer(
                MapperLayerNameNodes, new List<Mapper.HelperCode.DraggablePoint>(_nodes.GetList()), true, true, 1);

            var shapes = new List<IShape>() { _axisLine, _rotateLine };
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
        }

        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, System.Windows.Media.DashStyle dashStyle)
        {
            return createShapes(layer, part, lineColor, fillBrush, lineThickness, dashStyle, 1);
        }

        /// <summary>
        /// Builds one filled outline per polygon, numbering shapes from id upward: a given part
        /// yields one shape, a region layer one per boundary from GetBoundaries, and any other
        /// geometry one per polygon.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, System.Windows.Media.DashStyle dashStyle, int id)
        {
            List<IShape> shapes = new List<IShape>();
            if (part != null)
            {
                Point[] points = part.GetPoints(layer.Vertices);
                var polylines = new List<Point[]>() { points };
                // One scale factor per polyline, left at the default 0.0.
                double[] scaleFactors = new double[polylines.Count];
                ShapePolyLineWithHoles shape = new ShapePolyLineWithHoles(polylines, scaleFactors, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++ );
                shapes.Add(shape);
            }
            else
            {
                if (layer is RegionLayerVariables regionLayer)
                {
                    foreach (var boundary in regionLayer.GetBoundaries())
                    {
                        Point[] points = boundary.ToArray();
                        var polylines = new List<Point[]>() { points };
                        double[] scaleFactors = new double[polylines.Count];
                        var shape = new ShapePolyLineWithHoles(polylines, scaleFactors, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);
                        shapes.Add(shape);
                    }
                }
                else
                {
                    foreach (RegionPolygon polygon in layer.Polygons)
                    {
                        Point[] points = polygon.GetPoints(layer.Vertices);
                        var polylines = new List<Point[]>() { points };
                        double[] scaleFactors = new double[polylines.Count];
                        ShapePolyLineWithHoles shape = new ShapePolyLineWithHoles(polylines, scaleFactors, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);
                        shapes.Add(shape);
                    }
                }
            }
            return shapes;
        }

        /// <summary>
        /// Removes the node layer and all three vector layers; the cut/fill raster is removed
        /// separately by DeleteCutFillSurface.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        /// <summary>
        /// Routes each layer property change to the matching redraw or recomputation, once per
        /// StateCounter value.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            SurfaceTransform layer = Layer as SurfaceTransform;
            // An unchanged StateCounter means this state was already handled, so repeated
            // notifications do no work.
            if (layer.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case nameof(SurfaceTransform.SelectionPropertyGroup):
                    updateSelection();
                    break;
                case nameof(SurfaceTransform.PotentialSelection):
                    updatePotentialSelection();
                    break;
                case nameof(SurfaceTransform.BasePoint):
                case nameof(SurfaceTransform.TipPoint):
                    updateIndicator();
                    // While a node is being dragged only the indicator follows the pointer; the
                    // surface is re-transformed only when a change arrives outside a drag.
                    if (IsDraggingNode)
                    {
                        break;
                    }
                    transformSurface();
                    break;
                case nameof(SurfaceTransform.TipOffset):
                case nameof(SurfaceTransform.TipGrade):
                case nameof(SurfaceTransform.VerticalOffset):
                    transformSurface();
                    break;
                case nameof(SurfaceTransform.ShowCutFillSurface):
                    showCutFillSurface();
                    break;
                case nameof(SurfaceTransform.CompactionRatio):
                    updateStatistics();
                    break;
            }

            // Recorded after the switch, so the handling above runs at most once for each counter
            // value.
            _previousUpdateStateCounter = layer.StateCounter;
        }

        /// <summary>
        /// The control window binds directly to the layer, so its fields edit the same properties
        /// this editor listens to.
        /// </summary>
        public override System.Windows.Window CreateControlWindow()
        {
            var window = new WindowTransformSurface();
            window.DataContext = Layer;
            window.Owner = ParentWindow;
            return window;
        }

        /// <summary>
        /// Leaving edit mode clears the editor's drawings and restores the map's vector-layer
        /// mouseover indication; entering Edit turns that indication off.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (currentEditMode == OverlayEditMode.None)
            {
                Clear();
                MapControl.IndicateVectorLayerMouseover = true;
                return;
            }
            if (currentEditMode == OverlayEditMode.Edit)
            {
                MapControl.IndicateVectorLayerMouseover = false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds the preview from snapshots: restore the originals, apply tip and offset to the
        /// clipped copy, push it into the surface, then refresh statistics and the raster.
        /// </summary>
        private void transformSurface()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;
            if (surfaceLayer == null)
            {
                return;
            }

            if (_surfaceOriginalGrid == null)
            {
                // On a fresh session with both offsets at zero there is nothing to apply, so no
                // snapshot is taken.
                if (layer.VerticalOffset == 0 && layer.TipOffset == 0)
                {
                    return;
                }

                _surfaceOriginalGrid = surfaceLayer.GetGridState();

                // The undo grid is taken only once, so after ApplyTransform starts a new baseline,
                // a reset still returns to the grid from before the first change.
                if (_surfaceUndoGrid == null)
                {
                    _surfaceUndoGrid = surfaceLayer.GetGridState();
                }
            }
            else
            {
                // Restoring first keeps offsets absolute, e.g. changing VerticalOffset from 1 to
                // 1.5 yields a 1.5 shift, not 2.5.
                surfaceLayer.CopyFromGrid(_surfaceOriginalGrid.Grid);
            }

            // A selected boundary takes precedence over a selected region as the clip area.
            LayerVariables areaEncumbrance = (LayerVariables)layer.SelectedBoundary ?? (LayerVariables)layer.SelectedRegion;

            if (_clippedDesignSurface == null)
            {
                _clippedDesignSurface = surfaceLayer.ClipToBoundary(areaEncumbrance, layer.SelectedRegionPart, true);
                // If clipping returns null, the surface keeps the grid just restored and no
                // preview is pushed.
                if (_clippedDesignSurface == null)
                {
                    return;
                }
                _clippedSurfaceOriginalGrid = _clippedDesignSurface.GetGridState();
            }
            else
            {
                _clippedDesignSurface.CopyFromGrid(_clippedSurfaceOriginalGrid.Grid);
            }

            // The clipped copy is tilted and offset, then handed with the target surface to the
            // design-elevation command, which applies it to the map layer.
            _clippedDesignSurface.TipAndOffsetSurface(layer.BasePoint, layer.TipPoint, layer.TipOffset, layer.VerticalOffset, false);
            var data = Tuple.Create(_clippedDesignSurface, surfaceLayer, 1, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(data, MapControl);

            // Marks that a preview has been pushed; ResetTransformation and ApplyTransformation do
            // nothing without it.
            layer.HaveTransform = true;
            updateStatistics();
            showCutFillSurface();
        }

        /// <summary>
        /// Compares the adjusted design against every active original surface, first for the
        /// selected area and then for the whole surface, and publishes both texts.
        /// </summary>
        private void updateStatistics()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;

            ElevationLayerVariables transformLayer = layer.SelectedSurface;
            if (transformLayer == null)
            {
                return;
            }

            //Get all active original surfaces
            var activeOriginalSurfaces = new List<ElevationLayerVariables>();
            foreach (ElevationLayerVariables elevler in layer.ProjVars.ElevationLayers)
            {
                if (elevler.IsActiveOriginalSurface)
                {
                    activeOriginalSurfaces.Add(elevler);
                }
            }

            // differenceGrid comes from the part comparison and may be replaced by the
            // whole-surface comparison before display.
            calculatePartStatistics(activeOriginalSurfaces, transformLayer, out SerializableGridLayer differenceGrid);

            calculateDesignSurfaceStatistics(activeOriginalSurfaces, transformLayer, ref differenceGrid);

            displayStatistics(transformLayer, differenceGrid);
        }

        /// <summary>
        /// Fills PartStatistics with cut/fill volumes (using the compaction ratio), new-surface
        /// differences and slope of a plane fitted to the clipped area, or null when no difference
        /// layer results.
        /// </summary>
        private void calculatePartStatistics(List<ElevationLayerVariables> activeOriginalSurfaces, ElevationLayerVariables currentSurface, out SerializableGridLayer differenceGrid)
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            _partSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(_clippedDesignSurface, activeOriginalSurfaces, out differenceGrid);

            // Calculate Cut/Fill stats for differences layer (for part of design covered by region)
            if (_partSurfaceDiffLayer == null)
            {
                layer.PartStatistics = null;
            }
            else
            {
                double? compactionRatio = layer.CompactionRatio;

                // Calculate stats for part differences
                string partDifferenceStatsStr = ElevationLayerVariables.CalculateCutFillStats(
                        _partSurfaceDiffLayer.GridLayer, compactionRatio, null);

                string designSurfaceDifferencesStatsStr = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(
                        differenceGrid, _clippedDesignSurface.GridLayer);

                string designSurfaceSlopeStatsStr = string.Empty;
                double[] designSurfaceSlopePlaneNormal = _clippedDesignSurface.FitPlane();
                if (designSurfaceSlopePlaneNormal != null)
                {
                    double dirOfMaxSlopeDegrees = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(designSurfaceSlopePlaneNormal);
                    // Brings the bearing into 0–360 with one wrap, e.g. -30 becomes 330 and 390
                    // becomes 30.
                    if (dirOfMaxSlopeDegrees < 0)
                    {
                        dirOfMaxSlopeDegrees += 360;
                    }
                    else if (dirOfMaxSlopeDegrees > 360)
                    {
                        dirOfMaxSlopeDegrees -= 360;
                    }
                    double percentSlopeKmAlongBearing = PlaneCalcs.CalculatePercentSlopeAlongBearing(designSurfaceSlopePlaneNormal, dirOfMaxSlopeDegrees);
                    // Only direction and percent slope are known here, so the other four slope
                    // fields are passed as NaN.
                    designSurfaceSlopeStatsStr = ElevationLayerVariables.FormatSlopeStats(Double.NaN, Double.NaN, Double.NaN, Double.NaN, dirOfMaxSlopeDegrees, percentSlopeKmAlongBearing);
                }
                var statistics = new StringBuilder();
                statistics.AppendLine(partDifferenceStatsStr);
                statistics.AppendLine(designSurfaceDifferencesStatsStr);
                statistics.Append(designSurfaceSlopeStatsStr);
                layer.PartStatistics = statistics.ToString();
            }
        }

        /// <summary>
        /// Produces the difference layer for the whole design surface, recomputing only when the
        /// clip's envelope differs from the surface's.
        /// </summary>
        private void calculateDesignSurfaceStatistics(List<ElevationLayerVariables> activeOriginalSurfaces, ElevationLayerVariables currentSurface, ref SerializableGridLayer differenceGrid)
        {
            // Calculate design surface statistics - Cut/Fill stats for differences layer (for all of design)
            if (_clippedDesignSurface == null)
            {
                _designSurfaceDiffLayer = null;
            }
            else if (_clippedDesignSurface.GridLayer.Envelope != currentSurface.GridLayer.Envelope)
            {
                // A fresh comparison over the whole surface also replaces differenceGrid, so the
                // display uses matching grids.
                _designSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(currentSurface, activeOriginalSurfaces, out differenceGrid);
            }
            else
            {
                // When the envelopes compare equal, the part result is reused.
                _designSurfaceDiffLayer = _partSurfaceDiffLayer;
            }
        }

        /// <summary>
        /// Formats whole-surface statistics like the part statistics, but from the full surface's
        /// grid and fitted plane; with no difference layer it shows a hint instead.
        /// </summary>
        private void displayStatistics(ElevationLayerVariables transformLayer, SerializableGridLayer differenceGrid)
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            if (_designSurfaceDiffLayer == null)
            {
                layer.DesignSurfaceStatistics = null;
                layer.NoStatisticsHint = "No base surface found for statistics.";
            }
            else
            {
                double? compactionRatio = layer.CompactionRatio;

                string designSurfaceCutFillStatsStr = ElevationLayerVariables.CalculateCutFillStats(
                        _designSurfaceDiffLayer.GridLayer, compactionRatio, null);

                string designSurfaceDifferencesStatsStr = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(
                     differenceGrid, transformLayer.GridLayer);

                string designSurfaceSlopeStatsStr = string.Empty;
                double[] designSurfaceSlopePlaneNormal = transformLayer.FitPlane();
                if (designSurfaceSlopePlaneNormal != null)
                {
                    double dirOfMaxSlopeDegrees = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(designSurfaceSlopePlaneNormal);
                    if (dirOfMaxSlopeDegrees < 0)
                    {
                        dirOfMaxSlopeDegrees += 360;
                    }
                    else if (dirOfMaxSlopeDegrees > 360)
                    {
                        dirOfMaxSlopeDegrees -= 360;
                    }
                    double percentSlopeKmAlongBearing = PlaneCalcs.CalculatePercentSlopeAlongBearing(designSurfaceSlopePlaneNormal, dirOfMaxSlopeDegrees);
                    designSurfaceSlopeStatsStr = ElevationLayerVariables.FormatSlopeStats(Double.NaN, Double.NaN, Double.NaN, Double.NaN, dirOfMaxSlopeDegrees, percentSlopeKmAlongBearing);
                }

                var statistics = new StringBuilder();
                statistics.AppendLine(designSurfaceCutFillStatsStr);
                statistics.AppendLine(designSurfaceDifferencesStatsStr);
                statistics.Append(designSurfaceSlopeStatsStr);
                layer.DesignSurfaceStatistics = statistics.ToString();
            }
        }

        public void DeleteCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
        }

        /// <summary>
        /// Puts the pre-edit undo grid back into the selected surface through the same command the
        /// previews use; it does nothing without a surface, an undo grid or a pushed preview.
        /// </summary>
        public void ResetTransformation(bool closing)
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;
            if (surfaceLayer == null)
            {
                return;
            }

            if (_surfaceUndoGrid == null)
            {
                return;
            }

            if (!layer.HaveTransform)
            {
                return;
            }

            // The grid before the first change replaces the surface, recorded as the previews are.
            var data = Tuple.Create(new ElevationLayerVariables(false, 100, _surfaceUndoGrid.Clone()) { DataUnits = "METERS" }, surfaceLayer, 0, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(data, MapControl);

            // When closing is true, the cached grids and layer statistics are left as they are;
            // otherwise everything is cleared for a new session.
            if (!closing)
            {
                _surfaceOriginalGrid = null;
                _surfaceUndoGrid = null;
                _clippedSurfaceOriginalGrid = null;
                _clippedDesignSurface = null;
                _partSurfaceDiffLayer = null;
                _designSurfaceDiffLayer = null;
                layer.DesignSurfaceStatistics = null;
                layer.PartStatistics = null;
                layer.SetTransform(0, 0);
                layer.HaveTransform = false;
            }
        }

        /// <summary>
        /// Commits the current surface grid through the command, passing true and the pre-edit undo
        /// grid where previews and reset pass false and null. It clears no cached state itself.
        /// </summary>
        public void ApplyTransformation()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            ElevationLayerVariables surfaceLayer = layer.SelectedSurface;

            if (surfaceLayer == null)
            {
                return;
            }

            if (!layer.HaveTransform)
            {
                return;
            }

            var data = Tuple.Create(
                new ElevationLayerVariables(false, 100, surfaceLayer.GetGridState()) { DataUnits = "METERS" },
                surfaceLayer,
                0,
                true,
                this._surfaceUndoGrid);
            LayerAddDesignElevation.Execute(data, MapControl);
        }

        /// <summary>
        /// Always removes the old raster first, so turning the option off or recomputing leaves no
        /// stale image; only the part difference layer is drawn.
        /// </summary>
        private void showCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            if (!(Layer as SurfaceTransform).ShowCutFillSurface)
            {
                return;
            }
            if (_partSurfaceDiffLayer == null)
            {
                return;
            }

            WriteableBitmap image =
                ElevationLayerVariables.CreateDifferenceBitmap(_partSurfaceDiffLayer);

            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, _partSurfaceDiffLayer.GridLayer.Envelope, image);
        }

        /// <summary>
        /// Starts a new baseline without touching the undo grid: the next non-zero offset snapshots
        /// the already adjusted surface and clips again.
        /// </summary>
        public void ApplyTransform()
        {
            SurfaceTransform layer = Layer as SurfaceTransform;
            _surfaceOriginalGrid = null;
            _clippedDesignSurface = null;
            layer.SetTransform(0, 0);
        }

        #endregion
    }
}
