/*
 * Lets the user pick an active boundary, region or region part on the map and builds a design
 * elevation surface inside it. Mouse moves track what lies under the cursor and highlight it. A
 * click, or the control window's apply event, stores the selection and starts
 * CalculateBestFitAsync. That call clips the active original surfaces into per-part grids
 * (setupLayers), runs each queued part through the method chosen by SurfaceDesignTypeMode, and
 * hands the results to outputFitResult on the UI thread, which adds or merges a temporary design
 * layer, fills the fit-info tabs and redraws the cut/fill preview. _designSurfaces,
 * _createdDesignSurfaces and _activeDesignSurface link each boundary to its design, and
 * CreateControlWindow must run before parameter changes and fit tabs are reflected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using OptimisationHelpers;
using Shapes;
using Shapes2DHelper;
using SurfaceLib.HelperCode;
using TopoLib;
using VectorStructures.Boundaries;
using GridHelpers = MapLib.GridHelpers;
using Point = System.Windows.Point;

namespace ControlOverlays.SurfaceDesign
{
	public class PlaneOfBestFitEditor : OverlayEditor
	{
		/// <summary>
		/// Feature name passed to the telemetry calls made when a directional fit starts and when a
		/// multi-part result is previewed.
		/// </summary>
		public const string TOOL_NAME = "SurfaceDesign";
		/// <summary>
		/// Raster layer name for the cut/fill preview; ShowCutFillSurface and DeleteCutFillSurface
		/// delete by this name, so at most one preview raster exists at a time.
		/// </summary>
		public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

		/// <summary>
		/// Internal name and display name given to the red highlighting layer that multiFitPart
		/// builds when some strips could not be fitted.
		/// </summary>
		public const string TEMP_WARNING_OVERLAY_NAME = "Temporary Problem Area Highlighting";
		public const string WARNING_OVERLAY_NAME = "Problem Areas";

		public const double CUT_FILL_MAX_ERROR = 0.01;
		/// <summary>
		/// Pixel budgets for OmniFit: CreateOmniFitDesign halves the resolution until the
		/// valid-pixel count fits the draft or final budget, unless OverrideMaxPixels is set.
		/// </summary>
		private const int DRAFT_PIXELS_OPTIMISED = 50000;
		private const int FINAL_PIXELS_OPTIMISED = 200000;
		/// <summary>
		/// Both fills use alpha 64 of 255, so the area beneath stays visible: yellow marks the
		/// hovered area, red marks the part whose fit-info tab is selected.
		/// </summary>
		private static readonly Brush POTENTIAL_SELECTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64, 255, 255, 0));
		private static readonly Brush FITTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64, 255, 0, 0));

		/// <summary>
		/// Parts waiting to be fitted, always consumed from index 0; setupLayers replaces the whole
		/// list when CalculateBestFitAsync is called with setUpDesignQueue true.
		/// </summary>
		public List<PlaneFitPartInfo> DesignQueue { get; set; } = new List<PlaneFitPartInfo>();
		/// <summary>
		/// Parts whose processing returned true, in queue order; reset at the start of each
		/// CalculateBestFitAsync and read by outputFitResult.
		/// </summary>
		public List<PlaneFitPartInfo> PartResultList { get; set; } = new List<PlaneFitPartInfo>();

		/// <summary>
		/// One design surface per boundary; getCurrentDesignSurface looks up the selected boundary
		/// here to decide between adding a new surface and merging into or clearing an existing
		/// one.
		/// </summary>
		private readonly Dictionary<BoundaryLayerVariables, ElevationLayerVariables> _designSurfaces = new Dictionary<BoundaryLayerVariables, ElevationLayerVariables>();
		/// <summary>
		/// Every design surface added by this editor; getSourceElevationLayers leaves these out, so
		/// a later fit samples only original surfaces, and the list is also assigned to
		/// _data.ElevationLayers.
		/// </summary>
		private readonly List<ElevationLayerVariables> _createdDesignSurfaces = new List<ElevationLayerVariables>();
		private ctrlPlaneOfBestFitControls _planeOfBestFitControls;
		private ElevationGridToDirectionalPlaneOfBestFit _elevationGridToDirectionalPlaneOfBestFit;
		private WindowSurfaceDesign _controlWindow;
		/// <summary>
		/// The design surface of the boundary handled last; ShowCutFillSurface,
		/// DeleteCurrentDesignSurface and the summary tab work from it.
		/// </summary>
		private ElevationLayerVariables _activeDesignSurface;
		/// <summary>
		/// Set from the modifier keys at click time: Shift gives Merge, Ctrl gives Clear, neither
		/// gives New. Clear also makes setupLayers build a selection mask instead of sampling
		/// elevations.
		/// </summary>
		internal SurfaceOperation _currentFitOperation;
		/// <summary>
		/// First surface found overlapping the selected boundary; its display name, passed through
		/// formatOutputName, becomes the name of every result layer.
		/// </summary>
		private ElevationLayerVariables _currentFirstDonor;
		/// <summary>
		/// _existingWarningLayer is the highlighting layer already on the map.
		/// _warningLayerParameters is a pending add built by multiFitPart, and _warningPrompt is
		/// the message shown after it. outputFitResult consumes and clears both.
		/// </summary>
		private ElevationLayerVariables _existingWarningLayer;
		private Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> _warningLayerParameters;
		private Action _warningPrompt;

		/// <summary>
		/// Cached hit-test results from the last mouse move; processMouseDown and the key handlers
		/// read these instead of hit-testing again.
		/// </summary>
		private BoundaryLayerVariables _cursorLocationBoundary;
		private RegionLayerVariables _cursorLocationRegion;
		private RegionPolygon _cursorLocationRegionPart;

		/// <summary>
		/// Start time of the current run; the multi-part preview telemetry reports the elapsed time
		/// since it.
		/// </summary>
		private DateTime _started = DateTime.UtcNow;

		/// <summary>
		/// Position the slope indicator's base point moves to once a result is shown: the clicked
		/// point, or the current base point when the fit is applied from the control window.
		/// </summary>
		private Point _fitApplyLocation;

		public PlaneOfBestFitEditor(MapControl mapper, PlaneOfBestFitData layer) : base(mapper, layer) { }

		/// <summary>
		/// Typed view of the editor's layer; null if the layer is any other type.
		/// </summary>
		private PlaneOfBestFitData _data { get { return Layer as PlaneOfBestFitData; } }
		private SurfaceDesignParameters _designParameters { get { return _data.DesignParameters; } }

		#region Data members
		#region Control points
		/// <summary>
		/// Names handed out by NodeList.Add; drag events are matched against them to tell the base
		/// node from the rotation node.
		/// </summary>
		private string _baseNode;
		private string _angleNode;
		private NodeList _nodes;
		/// <summary>
		/// Builds the node list on first use with two points in a fixed order: index 0 is the
		/// square base node and index 1 the circle rotation node. updateSlopeIndicator addresses
		/// them by these indexes, and the drag handlers pass the index to MoveVertex.
		/// </summary>
		private NodeList _nodes_
		{
			get
			{
				if (_nodes == null)
				{
					_nodes = new NodeList(Layer.MapperId);
					_baseNode = _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
					_angleNode = _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 14d);
				}
				return _nodes;
			}
		}

		/// <summary>
		/// Backing fields for the indicator shapes below. Each is created on first use at the
		/// origin, then repositioned by updateSlopeIndicator, and each carries a distinct Id from 1
		/// to 7.
		/// </summary>
		private ShapeArrow _manualLine_;
		private ShapeArrow _secondaryArrow_;
		private ShapeArrow _autoLine_;
		private ShapeText _autoLineText_;
		private ShapeText _manualLineText_;
		private ShapeCircleArc _angleShape_;
		private ShapeText _angleText_;

		/// <summary>
		/// Solid blue arrow from the base point to the manual angle point.
		/// </summary>
		private ShapeArrow _manualLine
			=> _manualLine_ ?? (_manualLine_ = new ShapeArrow(new Point(0d, 0d), new Point(0d, 0d), Colors.Blue, 2d, DashStyles.Solid, false, true, null, 1));
		/// <summary>
		/// Dashed arrow whose ends and arrowheads depend on the design mode; its width is set to 0
		/// to hide it.
		/// </summary>
		private ShapeArrow _secondaryArrow
			=> _secondaryArrow_ ?? (_secondaryArrow_ = new ShapeArrow(new Point(0d, 0d), new Point(0d, 0d), Colors.Blue, 2d, DashStyles.Dash, false, true, null, 7));
		private ShapeArrow _autoLine
			=> _autoLine_ ?? (_autoLine_ = new ShapeArrow(new Point(0d, 0d), new Point(0d, 0d), Colors.DarkRed, 2d, DashStyles.Solid, false, true, null, 2));
		private ShapeText _autoLineText
			=> _autoLineText_ ?? (_autoLineText_ = new ShapeText(new Point(0d, 0d), "%", Colors.Black, null, 12d) { Offset = 12, Id = 3 });
		private ShapeText _manualLineText
			=> _manualLineText_ ?? (_manualLineText_ = new ShapeText(new Point(0d, 0d), "%", Colors.Black, null, 12d) { Offset = 12, Id = 4 });
		private ShapeCircleArc _angleShape
			=> _angleShape_ ?? (_angleShape_ = new ShapeCircleArc(new Point(0, 0), 0, 0, 0, new SolidColorBrush(MeasurementColor), MeasurementThickness, null, 0) { Id = 5 });
		private ShapeText _angleText
			=> _angleText_ ?? (_angleText_ = new ShapeText(new Point(0d, 0d), "", Colors.Black, null, 10d) { Id = 6 });
		#endregion
		#endregion

		public override ControlGradeDesign.HelperCode.MappingCursorType CreateCursor => ControlGradeDesign.HelperCode.MappingCursorType.SlopeCross;

		public override ControlGradeDesign.HelperCode.MappingCursorType EditCursor => ControlGradeDesign.HelperCode.MappingCursorType.SlopeCross;


		/// <summary>
		/// The _active guard keeps the map event handlers from being attached twice.
		/// </summary>
		protected override void Activate()
		{
			if (_active) { return; }

			MapControl.SelectionChangedEvent += onElevationsSelectionChanged;
			MapControl.KeyDown += onKeyDown;
			MapControl.KeyUp += onKeyUp;

			base.Activate();
		}

		/// <summary>
		/// Detaches the same handlers Activate attached and restores the default cursor.
		/// </summary>
		protected override void Deactivate()
		{
			if (!_active) { return; }

			MapControl.SelectionChangedEvent -= onElevationsSelectionChanged;
			MapControl.KeyDown -= onKeyDown;
			MapControl.KeyUp -= onKeyUp;
			MapControl.TypeOfCursor = ControlGradeDesign.HelperCode.MappingCursorType.Default;

			base.Deactivate();
		}


		/// <summary>
		/// Records where the dragged node started, the base point for the square node and the
		/// rotation point for the circle node, as the undo position.
		/// </summary>
		protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
		{
			base.MapControl_DraggablePointMouseDown(sender, dragData);

			if (dragData.Key == _baseNode) { DragUndoPoint = _data.BasePointUtm; }
			else if (dragData.Key == _angleNode) { DragUndoPoint = _data.RotationPoint; }
		}

		/// <summary>
		/// While dragging, MoveVertex gets true as its last argument; the mouse-up handler sends
		/// the final position with false. Keys of other draggable points give index -1 and are
		/// ignored.
		/// </summary>
		protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
		{
			if (_nodes == null) { return; }

			int index = _nodes.GetIndexByName(dragData.Key);
			if (index == -1) { return; }

			var p = dragData.Value;
			MoveVertex(index, p.X, p.Y, true);
		}

		protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
		{
			base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

			// _nodes stays null until updateSlopeIndicator first draws the indicator, so releases
			// before then are ignored.
			if (_nodes == null) { return; }

			int index = _nodes.GetIndexByName(dragData.Key);
			if (index == -1) { return; }

			var p = dragData.Value;
			MoveVertex(index, p.X, p.Y, false);
		}

		protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
		{
			var geoLocation = e.location_Real;

			processMouseDown(geoLocation);
		}

		/// <summary>
		/// Decides from the selection mode and the cached cursor hit-test whether a fit may start.
		/// If so, it stores the selection and launches the calculation; otherwise it beeps and
		/// explains why, offering to create a boundary or region when none exists.
		/// </summary>
		private void processMouseDown(Point geoLocation)
		{
			if (_data.SelectionMode == SelectionMode.Off) { return; }

			// Drops the hover highlight before the selection is committed.
			_data.PotentialSelection = null;

			bool shiftKey = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
			bool ctrlKey = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

			// Shift is tested first, so holding Shift and Ctrl together gives Merge.
			_currentFitOperation = shiftKey ? SurfaceOperation.Merge : ctrlKey ? SurfaceOperation.Clear : SurfaceOperation.New;

			bool offerToCreate = false;
			BoundaryLayerVariables boundary = null;
			RegionLayerVariables region = null;
			RegionPolygon part = null;
			bool canFit = false;
			string statement = string.Empty;
			// Each case fills boundary, region, part and canFit, and picks the message shown on
			// failure: a general one, an offer to create the missing layer when none exists, or a
			// prompt to activate one, which also switches the layer panel to the matching tab.
			switch (_data.SelectionMode)
			{
				case SelectionMode.Boundary:
					boundary = _cursorLocationBoundary;
					canFit = boundary != null;
					statement = "Your design must occur within an active boundary!";
					if (boundary == null & !_data.Boundaries.Any(b => b != null))
					{
						statement = "You must create a boundary to apply design." + System.Environment.NewLine + "Do you want to create a boundary from selected surface?";
						offerToCreate = true;
					}
					else if (boundary == null & !_data.Boundaries.Any(b => b.IsActive))
					{
						statement = "You must active a boundary to apply design";
						ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
					}
					break;
				case SelectionMode.Region:
					// Region mode fits the whole region, so part stays null and every polygon of
					// the region becomes its own queued part.
					region = _cursorLocationRegion;
					if (region != null)
					{
						boundary = _cursorLocationBoundary;
						part = null;
						canFit = boundary != null && region != null;
						statement = "Your design must occur within an active boundary and an active region!";
					}
					else
					{
						statement = "Your design must occur within an active region!";
						if (region == null & !_data.Regions.Any(b => b != null))
						{
							statement = "You must create a region to apply design." + System.Environment.NewLine + "Do you want to create a region from selected surface?";
							offerToCreate = true;
						}
						else if (region == null & !_data.Regions.Any(b => b.IsActive))
						{
							statement = "You must activate a region to apply design";
							ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
						}
					}
					break;
				case SelectionMode.RegionPart:
					// RegionPart mode passes the polygon under the cursor, so only that part is
					// fitted.
					region = _cursorLocationRegion;
					if (region != null)
					{
						boundary = _cursorLocationBoundary;
						part = _cursorLocationRegionPart;
						canFit = boundary != null && region != null;
						statement = "Your design must occur within an active boundary and an active region!";
					}
					else
					{
						statement = "Your design must occur within an active region!";
						if (region == null & !_data.Regions.Any(b => b != null))
						{
							statement = "You must create a region to apply design." + System.Environment.NewLine + "Do you want to create a region from selected surface?";
							offerToCreate = true;
						}
						else if (region == null & !_data.Regions.Any(b => b.IsActive))
						{
							statement = "You must activate a region to apply design";
							ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
						}
					}
					break;
			}

			if (canFit)
			{
				// A click is ignored while a calculation is still showing the busy indicator.
				if (Layer.BusyStatus.ShowBusyIndicator) { return; }

				_fitApplyLocation = geoLocation;

				// SetSelection must precede updateSelection and CalculateBestFitAsync, because
				// both read the selected boundary, region and part from _data.
				_data.SetSelection(boundary, region, part);
				updateSelection();

				// The returned task is discarded, so the click handler returns at once while the
				// fit runs.
				_ = CalculateBestFitAsync(setUpDesignQueue: true);
			}
			else
			{
				Beeper.Beep(470, 200);
				if (offerToCreate)
				{
					// Yes runs the create-from-selected command on the elevation layers, as a
					// boundary in Boundary mode and otherwise as a region.
					if (MessageBoxHelper.Show(statement, "Design surface error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
					{
						if (_data.SelectionMode == SelectionMode.Boundary)
							LayerCreateBoundaryFromSelected.Execute(_data.Elevations, MapControl);
						else
							LayerCreateRegionFromSelected.Execute(_data.Elevations, MapControl);
					}
				}
				else
				{
					MessageBoxHelper.ShowNonblocking(statement, "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Hit-tests boundaries and regions on every move and caches the result.
		/// SetPotentialSelection feeds OnLayerPropertyChanged, which redraws the hover highlight,
		/// and the cursor changes to show whether a click would fit.
		/// </summary>
		protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
		{
			if (_data.SelectionMode == SelectionMode.Off) { return; }

			var geoLocation = e.location_Real;

			_cursorLocationBoundary = findBoundary(geoLocation) as BoundaryLayerVariables;
			_cursorLocationRegion = findRegion(geoLocation, out _cursorLocationRegionPart);

			GeometryLayerVariables layer = null;
			RegionPolygon part = null;
			bool canFit = false;
			switch (_data.SelectionMode)
			{
				case SelectionMode.Boundary:
					layer = _cursorLocationBoundary;
					canFit = _cursorLocationBoundary != null;
					break;
				case SelectionMode.Region:
					layer = _cursorLocationRegion;
					part = null;
					canFit = _cursorLocationBoundary != null && _cursorLocationRegion != null;
					break;
				case SelectionMode.RegionPart:
					layer = _cursorLocationRegion;
					part = _cursorLocationRegionPart;
					// For hover, RegionPart mode also needs a polygon under the cursor; the click
					// path and the key-driven cursor update test only boundary and region.
					canFit = _cursorLocationBoundary != null && _cursorLocationRegion != null && part != null;
					break;
			}

			_data.SetPotentialSelection(layer, part);

			updateCursor(canFit);
		}

		/// <summary>
		/// Hand cursors show the operation a click would perform (plus for Shift/Merge, minus for
		/// Ctrl/Clear); NoCross means a click would fail. The cursor is assigned only when it
		/// differs.
		/// </summary>
		private void updateCursor(bool canFit)
		{
			bool shiftKey = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
			bool ctrlKey = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

			var cursor = ControlGradeDesign.HelperCode.MappingCursorType.NoCross;
			if (canFit) { cursor = shiftKey ? ControlGradeDesign.HelperCode.MappingCursorType.HandPlusCross : ctrlKey ? ControlGradeDesign.HelperCode.MappingCursorType.HandMinusCross : ControlGradeDesign.HelperCode.MappingCursorType.HandCross; }

			if (MapControl.TypeOfCursor != cursor) { MapControl.TypeOfCursor = cursor; }
		}

		/// <summary>
		/// Used by the key handlers: recomputes canFit from the cached hit-test, so pressing or
		/// releasing Shift or Ctrl swaps the cursor without the mouse moving.
		/// </summary>
		private void updateCursor()
		{
			bool canFit;
			switch (_data.SelectionMode)
			{
				case SelectionMode.Boundary:
					canFit = _cursorLocationBoundary != null;
					break;
				case SelectionMode.Region:
				case SelectionMode.RegionPart:
				default:
					canFit = _cursorLocationBoundary != null && _cursorLocationRegion != null;
					break;
			}
			updateCursor(canFit);
		}
		public override void Update() { }

		/// <summary>
		/// Rebuilds the selection layer: the selected boundary as a black dashed outline and the
		/// selected region or part as a dark red dotted one. Region shape ids start after the
		/// boundary shapes, so a two-polygon boundary takes ids 1 and 2 and the region starts at 3.
		/// </summary>
		private void updateSelection()
		{
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);

			List<IShape> newShapes;
			if (_data.SelectedBoundary != null) { newShapes = createShapes(_data.SelectedBoundary, null, Colors.Black, Brushes.Transparent, 5, DashStyles.Dash); }
			else { newShapes = new List<IShape>(); }
			if (_data.SelectedRegion != null) { newShapes.AddRange(createShapes(_data.SelectedRegion, _data.SelectedRegionPart, Colors.DarkRed, Brushes.Transparent, 4.5, DashStyles.Dot, newShapes.Count + 1)); }

			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, newShapes);
			MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
		}

		/// <summary>
		/// Draws the hover highlight one z-level above the selection, with a yellow fill. Nothing
		/// is drawn when the hovered item is already the selected one.
		/// </summary>
		private void updatePotentialSelection()
		{
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

			if (_data.PotentialSelection == null) { return; }

			Color lineColor;
			DashStyle dashStyle = DashStyles.Solid;
			double lineThickness;
			switch (_data.SelectionMode)
			{
				case SelectionMode.Boundary:
					if (_data.SelectedBoundary == _data.PotentialSelection) { return; }
					lineColor = Colors.Black;
					lineThickness = 4;
					break;
				case SelectionMode.Region:
					if (_data.SelectedRegion == _data.PotentialSelection) { return; }
					lineColor = Colors.Red;
					lineThickness = 4;
					break;
				default:
				case SelectionMode.RegionPart:
					// RegionPart and any other mode compare the hovered part with the selected
					// part.
					if (_data.SelectedRegionPart == _data.PotentialSelectionPart) { return; }
					lineColor = Colors.Red;
					lineThickness = 4;
					break;
			}


			List<IShape> newShapes = createShapes(_data.PotentialSelection, _data.PotentialSelectionPart, lineColor, POTENTIAL_SELECTED_AREA_BRUSH, lineThickness, dashStyle);

			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, newShapes);
			MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
		}

		/// <summary>
		/// Fills the area of the selected fit-info tab in red with no outline, on the same layer as
		/// the hover highlight; a null layer only clears it.
		/// </summary>
		private void indicateFitPart(GeometryLayerVariables layer, RegionPolygon part)
		{
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

			if (layer == null) { return; }

			Color lineColor = Colors.Transparent;
			DashStyle dashStyle = DashStyles.Solid;
			double lineThickness = 0;

			List<IShape> newShapes = createShapes(layer, part, lineColor, FITTED_AREA_BRUSH, lineThickness, dashStyle);

			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, newShapes);
			MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
		}

		/// <summary>
		/// Redraws the slope indicator: base and rotation nodes, manual and fitted direction arrows
		/// with labels, an angle arc between them, and the secondary arrow. An X of 0 means no base
		/// point has been placed yet, the same test onDesignParametersChanged uses before placing
		/// one.
		/// </summary>
		private void updateSlopeIndicator()
		{
			if (_data.BasePointUtm.X == 0) { return; }

			bool hasDataToCalculate = _data.ElevationLayers?.Any() == true;
			bool isSurfaceSelected = _data.IsOverSurface;
			bool manualDirection = _data.SlopeIndicatorMode == SlopeIndicatorMode.Manual;

			var center = _data.BasePointUtm;
			double start;
			double end;

			// Returns the bisector direction used to place the label, and fills start and end with
			// the arc's bounding angles.
			var arcAngle = Utility.GetArcAngles(_data.RotationPoint, center, _data.FitPlaneAnglePoint, out start, out end);
			_angleShape.Center = center;
			_angleShape.Radius = 28;
			_angleShape.StartAngle = start;
			_angleShape.StopAngle = end;
			_angleText.Location = center;
			// A span over 180 degrees is replaced by its complement and the label is turned to the
			// other side; start 10 and end 300 give a 290 span, so 70 is shown.
			double ang = Math.Abs(start - end);
			if (ang > 180d)
			{
				ang = 360d - ang;
				arcAngle += 180d;
			}
			_angleText.Text = Utility.FormatAngleDeg(ang);
			_angleText.Offset = 18;
			_angleText.OffsetAngle = arcAngle;
			_angleText.TextAngle = 0;
			// Arc and label appear only in manual mode over a selected surface; otherwise a zero
			// width and empty text hide them while the shapes stay in the layer.
			if (manualDirection & isSurfaceSelected)
			{
				_angleShape.BoundaryWidth = MeasurementThickness;
				_angleText.Text = Utility.FormatAngleDeg(ang);
			}
			else
			{
				_angleShape.BoundaryWidth = 0;
				_angleText.Text = "";
			}

			_manualLine.StartPoint = _data.BasePointUtm;
			_manualLine.EndPoint = _data.ManualAnglePoint;
			_manualLine.LineColor = _data.LineColor;
			_manualLine.LineWidth = manualDirection ? _data.LineThickness : 0;

			// Offset from the base point to the manual angle point, reused below to mirror the
			// secondary arrow.
			var diff = _data.ManualAnglePoint - _data.BasePointUtm;

			_secondaryArrow.StartPoint = _data.BasePointUtm;
			_secondaryArrow.ArrowAtStart = false;

			// MultiFit2 mirrors the manual line through the base point. OmniFit draws a
			// double-headed arrow across the slope direction (angle + 90) reaching 0.6 of the
			// manual line length each way, so a length of 100 gives a 120-long arrow centred on
			// the base point. Other modes hide it.
			if (_data.DesignParameters.SurfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit2)
			{
				_secondaryArrow.EndPoint = _data.BasePointUtm - diff;
				_secondaryArrow.LineWidth = _data.LineThickness;
			}
			else if (_data.DesignParameters.SurfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit)
			{
				_secondaryArrow.ArrowAtStart = true;

				var vecDir = CommonLib.HelperCode.GeoCalcs.HeadingVector(_data.ManualSlopeAngle + 90d, 0.6 * _data.ManualLineLength);

				_secondaryArrow.StartPoint = _data.BasePointUtm - vecDir;
				_secondaryArrow.EndPoint = _data.BasePointUtm + vecDir;
				_secondaryArrow.LineWidth = _data.LineThickness;
			}
			else
			{
				_secondaryArrow.LineWidth = 0;
			}

			_manualLineText.Location = _data.ManualAnglePoint;
			// Labels lie along their arrow and are offset at right angles to it.
			_manualLineText.TextAngle = Utility.GetTextAngle(CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(_manualLine.StartPoint, _manualLine.EndPoint));
			_manualLineText.OffsetAngle = _manualLineText.TextAngle + 90d;
			if (manualDirection) { _manualLineText.Text = Utility.FormatAngleDeg(_data.ManualSlopeAngle); }
			else { _manualLineText.Text = ""; }

			_autoLine.StartPoint = _data.BasePointUtm;
			_autoLine.EndPoint = _data.FitPlaneAnglePoint;
			_autoLine.LineColor = isSurfaceSelected ? _data.AutoSlopeLineColor : Colors.Gray;
			// The fitted-direction arrow needs elevation data and is shown in automatic mode, or
			// in manual mode only while over a selected surface; it turns gray when no surface is
			// selected.
			bool showAuto = hasDataToCalculate && (!manualDirection || isSurfaceSelected);
			_autoLine.LineWidth = showAuto ? _data.AutoSlopeLineThickness : 0;
			_autoLineText.Location = _data.FitPlaneAnglePoint;
			_autoLineText.TextAngle = Utility.GetTextAngle(CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(_autoLine.StartPoint, _autoLine.EndPoint));
			_autoLineText.OffsetAngle = _autoLineText.TextAngle + 90d;
			if (isSurfaceSelected)
			{
				// The slope is negated before formatting, and shown with 3 decimals after the
				// angle.
				_autoLineText.Text = $"{Utility.FormatAngleDeg(_data.FitPlaneSlopeAngle)} [{Utility.FormatPercentage(-_data.FitPlaneSlope, 3)}]";
			}
			else { _autoLineText.Text = ""; }

			// Setting a node size of 0 hides it: the base node shows when there is data or manual
			// mode, the rotation node only in manual mode.
			_nodes_[0].CenterUtm = _data.BasePointUtm; var nodeWidth = (hasDataToCalculate || manualDirection) ? 12 : 0;
			_nodes_[0].PixelWidth = nodeWidth;
			_nodes_[0].PixelHeight = nodeWidth;
			_nodes_[1].CenterUtm = _data.RotationPoint; var nodeWidth2 = manualDirection ? 14 : 0;
			_nodes_[1].PixelWidth = nodeWidth2;
			_nodes_[1].PixelHeight = nodeWidth2;

			// Nodes go to their own layer and all seven shapes to a third shape layer two z-levels
			// above the selection, so the indicator draws over both highlights.
			MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes_.GetList()), true, true, 1);
			var newShapes = new List<IShape>() {
				_angleShape, _angleText, _autoLine, _manualLine, _autoLineText, _manualLineText, _secondaryArrow };
			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, newShapes);
			MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
		}

		/// <summary>
		/// Convenience overload whose shape ids start at 1.
		/// </summary>
		private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle) =>
			createShapes(layer, part, lineColor, fillBrush, lineThickness, dashStyle, 1);

		/// <summary>
		/// Makes one outline shape per ring: only the given part if there is one, each boundary
		/// ring of a region, or each polygon of any other layer. Each shape gets one ring with a
		/// one-element zero array beside it, and ids increase by one per shape from the given
		/// start.
		/// </summary>
		private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle, int id)
		{
			var newShapes = new List<IShape>();

			if (part != null)
			{
				var partPoints = part.GetPoints(layer.Vertices);
				newShapes.Add(new ShapePolyLineWithHoles(
									new List<Point[]> { partPoints },
									new double[new List<Point[]> { partPoints }.Count],
                                    lineColor,
									fillBrush,
									lineThickness,
									dashStyle,
									PenLineCap.Flat,
									null,
									id++));
			}
			else
			{
				if (layer is RegionLayerVariables)
				{
					foreach (var boundary in (layer as RegionLayerVariables).GetBoundaries())
					{
						var boundaryPath = boundary.ToArray();

						newShapes.Add(new ShapePolyLineWithHoles(
																 new List<Point[]> { boundaryPath },
																 new double[new List<Point[]> { boundaryPath }.Count],
																 lineColor,
																 fillBrush,
																 lineThickness,
																 dashStyle,
																 PenLineCap.Flat,
                                                                 null,
																 id++));
					}
				}
				else
				{
					foreach (var polygon in layer.Polygons)
					{
						var polygonPoints = polygon.GetPoints(layer.Vertices);
						newShapes.Add(new ShapePolyLineWithHoles(
									new List<Point[]> { polygonPoints },
									new double[new List<Point[]> { polygonPoints }.Count],
																 lineColor,
																 fillBrush,
																 lineThickness,
																 dashStyle,
																 PenLineCap.Flat,
																 null,
																 id++));
					}
				}
			}
			return newShapes;
		}

		private void onElevationsSelectionChanged(object sender, EventArgs args)
		{
		}

		/// <summary>
		/// Key presses and releases only refresh the cursor, so the Shift and Ctrl variants track
		/// the keys.
		/// </summary>
		private void onKeyDown(object sender, KeyEventArgs e)
		{
			if (_data.SelectionMode == SelectionMode.Off) { return; }

			updateCursor();
		}

		private void onKeyUp(object sender, KeyEventArgs e)
		{
			if (_data.SelectionMode == SelectionMode.Off) { return; }

			updateCursor();
		}

		/// <summary>
		/// Removes the node layer, all three shape layers and any warning layer; design surfaces
		/// themselves stay on the map.
		/// </summary>
		public override void Clear()
		{
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);

			DeleteWarningLayer();
		}


		/// <summary>
		/// PotentialSelection redraws the hover highlight; BasePointUtm and ManualSlopeAngle redraw
		/// the indicator. In manual direction mode the manual angle is also copied into
		/// SlopeDirection, the reverse of the SlopeDirection case in onDesignParametersChanged.
		/// </summary>
		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);

			switch (args.PropertyName)
			{
				case nameof(PlaneOfBestFitData.PotentialSelection):
					updatePotentialSelection();
					break;
				case nameof(PlaneOfBestFitData.BasePointUtm):
					updateSlopeIndicator();
					break;
				case nameof(PlaneOfBestFitData.ManualSlopeAngle):
					if (_designParameters.ManuallySetPrimaryDirection) { _designParameters.SlopeDirection = _data.ManualSlopeAngle; }
					updateSlopeIndicator();
					break;
				case nameof(PlaneOfBestFitData.ShowCutFillSurface):
					ShowCutFillSurface();
					break;
			}
		}

		/// <summary>
		/// Subscribed from CreateControlWindow until the window closes. Turning manual direction on
		/// places a base point if none exists and syncs the angle; turning it off resets both fit
		/// methods and slope limits to automatic.
		/// </summary>
		private void onDesignParametersChanged(object sender, PropertyChangedEventArgs args)
		{
			switch (args.PropertyName)
			{
				case nameof(_designParameters.SurfaceDesignTypeMode):
				case nameof(_designParameters.ManuallySetPrimaryDirection):
					// The node layer is removed here and re-added by updateSlopeIndicator with
					// sizes that match the new mode.
					MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
					if (_designParameters.ManuallySetPrimaryDirection)
					{
						_data.SlopeIndicatorMode = SlopeIndicatorMode.Manual;
						if (_data.BasePointUtm.X == 0)
						{
							// The first switch to manual places the base point at the centre of
							// the view, with a reference length of a quarter of the shorter view
							// side, so an 800 by 600 view gives 150.
							var l = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height);
							_data.ReferenceLineLength = l / 4;
							_data.BasePointUtm = new Point(MapControl.ViewCoordinatesReal.X + MapControl.ViewCoordinatesReal.Width / 2,
														   MapControl.ViewCoordinatesReal.Y + MapControl.ViewCoordinatesReal.Height / 2);
						}
						_data.ManualSlopeAngle = _designParameters.SlopeDirection;
					}
					else
					{
						// The flag stops bestFitMethodChanged from reacting between the two
						// assignments; after the primary method becomes AutoOptimized the
						// secondary may still be UseValue, which would turn manual direction back
						// on.
						_setFitsToAutoFlag = true;
						_designParameters.PrimaryBestFitMethod = DirectionalBestFitMethods.AutoOptimized;
						_designParameters.SecondaryBestFitMethod = DirectionalBestFitMethods.AutoOptimized;
						_setFitsToAutoFlag = false;
						_designParameters.LimitPrimarySlope = false;
						_designParameters.LimitSecondarySlope = false;
						_data.SlopeIndicatorMode = SlopeIndicatorMode.Automatic;
					}
					updateSlopeIndicator();
					break;
				case nameof(_designParameters.SlopeDirection):
					_data.ManualSlopeAngle = _designParameters.SlopeDirection;
					break;
				case nameof(_designParameters.PrimaryBestFitMethod):
				case nameof(_designParameters.SecondaryBestFitMethod):
					bestFitMethodChanged();
					break;
			}
		}
		bool _setFitsToAutoFlag = false;
		/// <summary>
		/// Choosing UseValue for either direction forces manual primary direction, and clears the
		/// slope limit of each direction set to UseValue.
		/// </summary>
		private void bestFitMethodChanged()
		{
			if (_setFitsToAutoFlag) { return; }
			if (_designParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.UseValue ||
				_designParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.UseValue)
			{
				_designParameters.ManuallySetPrimaryDirection = true;
				if (_designParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.UseValue) { _designParameters.LimitPrimarySlope = false; }
				if (_designParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.UseValue) { _designParameters.LimitSecondarySlope = false; }
			}
		}

		/// <summary>
		/// The window binds to the layer. Parameter changes and the window's apply event are wired
		/// here, and onControlWindowClosing removes them.
		/// </summary>
		public override Window CreateControlWindow()
		{
			_controlWindow = new WindowSurfaceDesign {
				DataContext = Layer,
				Owner = ParentWindow
			};
			_controlWindow.Loaded += onControlWindowLoaded;
			_controlWindow.Closing += onControlWindowClosing;

			_planeOfBestFitControls = _controlWindow.planeOfBestFitControls;
			_designParameters.PropertyChanged += onDesignParametersChanged;
			_planeOfBestFitControls.BestFitAppliedEvent += onBestFitApply;

			return _controlWindow;
		}

		/// <summary>
		/// Passes each listed property name to InitializeProperties on load, then sets the
		/// indicator mode from ManuallySetPrimaryDirection and, in manual mode, copies the slope
		/// direction into the manual angle.
		/// </summary>
		private void onControlWindowLoaded(object sender, RoutedEventArgs args)
		{
			InitializeProperties(_data, nameof(_data.SelectionMode));
			var dps = _designParameters;
			InitializeProperties(dps.Balancing,
								 nameof(dps.Balancing.CompactionRatio),
								 nameof(dps.Balancing.VerticalShiftMeters),
								 nameof(dps.Balancing.ImportCubicMeters),
								 nameof(dps.Balancing.ExportCubicMeters)
								 );
			InitializeProperties(dps,
								 nameof(dps.SurfaceDesignTypeMode),
								 nameof(dps.PlaneOffsetType),
								 nameof(dps.SlopeDirection),
								 nameof(dps.PrimaryBestFitMethod),
								 nameof(dps.SecondaryBestFitMethod),
								 nameof(dps.PrimaryForcedPercentSlope),
								 nameof(dps.SecondaryForcedPercentSlope),
								 nameof(dps.LimitPrimarySlope),
								 nameof(dps.LimitSecondarySlope),
								 nameof(dps.PrimaryForcedPercentSlopeMin),
								 nameof(dps.PrimaryForcedPercentSlopeMax),
								 nameof(dps.SecondaryForcedPercentSlopeMin),
								 nameof(dps.SecondaryForcedPercentSlopeMax),
								 nameof(dps.SecondarySlopeCannotExceedPrimarySlope),
								 nameof(dps.ManuallySetPrimaryDirection),
								 nameof(dps.UseStrips),
								 nameof(dps.PlaneStripWidth),
								 nameof(dps.PlaneStripLength),
								 nameof(dps.UseStripLengths),
								 nameof(dps.SlopeRangeMaximum),
								 nameof(dps.SlopeRangeMinimum),
								 nameof(dps.SegmentWidth),
								 nameof(dps.SegmentLength),
								 nameof(dps.PerformPreliminarySideslopeAdjustment),
								 nameof(dps.SequentialAdjustment),
								 nameof(dps.CalculateOnlyCutsForMinMaxSlope),
								 nameof(dps.CalculateStripCrossSlopeFits),
								 nameof(dps.MultiFitStartLock),
								 nameof(dps.MultiFitEndLock),
								 nameof(dps.ImportExportVolume),
								 nameof(dps.LimitFillTotal),
								 nameof(dps.FillTotalUpperVolume),
								 nameof(dps.LimitCutTotal),
								 nameof(dps.CutTotalUpperVolume),
								 nameof(dps.LimitSlopeRate),
								 nameof(dps.SlopeRateUpperChangePerCent),
								 nameof(dps.SlopeRateUpperDistanceMeters),
								 nameof(dps.LimitCut),
								 nameof(dps.CutUpperMetres),
								 nameof(dps.LimitFill),
								 nameof(dps.FillUpperMetres),
								 nameof(dps.LimitDirSlopeLower),
								 nameof(dps.DirSlopeLowerPerCent),
								 nameof(dps.LimitDirSlopeUpper),
								 nameof(dps.DirSlopeUpperPerCent),
								 nameof(dps.LimitCrossSlopeLower),
								 nameof(dps.CrossSlopeLowerPerCent),
								 nameof(dps.LimitCrossSlopeUpper),
								 nameof(dps.CrossSlopeUpperPerCent),
								 nameof(dps.LimitHeightLower),
								 nameof(dps.HeightLowerMetres),
								 nameof(dps.LimitHeightUpper),
								 nameof(dps.HeightUpperMetres),
								 nameof(dps.ExpandAdvancedOmniFit),
								 nameof(dps.DraftOmniFit),
								 nameof(dps.BustGilgais),
								 nameof(dps.SlopeDirection),
								 nameof(dps.UseDirectionalSmoothing),
								 nameof(dps.UseMaxSlopeSmooth),
								 nameof(dps.MaxSlope),
								 nameof(dps.SlopeKillerAggression),
								 nameof(dps.SlopeKillerKernelSize),
								 nameof(dps.PrimarySmoothingStrength),
								 nameof(dps.SecondarySmoothingStrength)
								 );

			_data.SlopeIndicatorMode = dps.ManuallySetPrimaryDirection ? SlopeIndicatorMode.Manual : SlopeIndicatorMode.Automatic;
			if (_data.SlopeIndicatorMode == SlopeIndicatorMode.Manual) { _data.ManualSlopeAngle = dps.SlopeDirection; }
		}

		/// <summary>
		/// Trims empty margins from each created design surface and rebuilds its bitmap. The colour
		/// range comes from the active real surfaces, not from each grid's own values. The grid and
		/// origin locals receive the trimmed output on each pass.
		/// </summary>
		public void ResizeRect()
		{
			var elevations = _data.Elevations.OfType<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface);
			var range = ElevationLayerHelpers.GetRangeFromElevationLayers(elevations);
			var min = range.Item1;
			var max = range.Item2;

			double[,] grid = null;
			Point origin = default;
			foreach (var layer in _createdDesignSurfaces.Cast<LayerVariables>().ToList())
			{
				if (layer is ElevationLayerVariables elv)
				{
					GridHelpers.TrimEmptySpaceInGridLayer(elv.GridLayer, ref grid, ref origin);
					elv.GridLayer.Grid = grid;
					elv.GridLayer.Origin = origin;

					elv.ElevationBitmap = elv.CreateElevationBitmap(min, max);
				}
			}
		}

		/// <summary>
		/// Stores the effective balancing values and each listed design parameter as the last
		/// edited value for its type and name, plus the selection mode. The list mirrors the one in
		/// onControlWindowLoaded, so a new parameter belongs in both.
		/// </summary>
		public void CacheProperties()
		{
			var surfaceDesignParametersType = typeof(SurfaceDesignParameters);
			var surfaceDesignParameters = _designParameters;

			var currentBalance = surfaceDesignParameters.BalancingEffective;
			CacheUtil.SaveCachableValues(currentBalance);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SurfaceDesignTypeMode), surfaceDesignParameters.SurfaceDesignTypeMode);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PlaneOffsetType), surfaceDesignParameters.PlaneOffsetType);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeDirection), surfaceDesignParameters.SlopeDirection);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PrimaryBestFitMethod), surfaceDesignParameters.PrimaryBestFitMethod);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondaryBestFitMethod), surfaceDesignParameters.SecondaryBestFitMethod);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PrimaryForcedPercentSlope), surfaceDesignParameters.PrimaryForcedPercentSlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondaryForcedPercentSlope), surfaceDesignParameters.SecondaryForcedPercentSlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitPrimarySlope), surfaceDesignParameters.LimitPrimarySlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitSecondarySlope), surfaceDesignParameters.LimitSecondarySlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PrimaryForcedPercentSlopeMin), surfaceDesignParameters.PrimaryForcedPercentSlopeMin);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PrimaryForcedPercentSlopeMax), surfaceDesignParameters.PrimaryForcedPercentSlopeMax);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondaryForcedPercentSlopeMin), surfaceDesignParameters.SecondaryForcedPercentSlopeMin);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondaryForcedPercentSlopeMax), surfaceDesignParameters.SecondaryForcedPercentSlopeMax);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondarySlopeCannotExceedPrimarySlope), surfaceDesignParameters.SecondarySlopeCannotExceedPrimarySlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.ManuallySetPrimaryDirection), surfaceDesignParameters.ManuallySetPrimaryDirection);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.UseStrips), surfaceDesignParameters.UseStrips);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PlaneStripWidth), surfaceDesignParameters.PlaneStripWidth);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PlaneStripLength), surfaceDesignParameters.PlaneStripLength);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.UseStripLengths), surfaceDesignParameters.UseStripLengths);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeRangeMaximum), surfaceDesignParameters.SlopeRangeMaximum);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeRangeMinimum), surfaceDesignParameters.SlopeRangeMinimum);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SegmentWidth), surfaceDesignParameters.SegmentWidth);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SegmentLength), surfaceDesignParameters.SegmentLength);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PerformPreliminarySideslopeAdjustment), surfaceDesignParameters.PerformPreliminarySideslopeAdjustment);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SequentialAdjustment), surfaceDesignParameters.SequentialAdjustment);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CalculateOnlyCutsForMinMaxSlope), surfaceDesignParameters.CalculateOnlyCutsForMinMaxSlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CalculateStripCrossSlopeFits), surfaceDesignParameters.CalculateStripCrossSlopeFits);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.MultiFitStartLock), surfaceDesignParameters.MultiFitStartLock);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.MultiFitEndLock), surfaceDesignParameters.MultiFitEndLock);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.ImportExportVolume), surfaceDesignParameters.ImportExportVolume);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitFillTotal), surfaceDesignParameters.LimitFillTotal);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.FillTotalUpperVolume), surfaceDesignParameters.FillTotalUpperVolume);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitCutTotal), surfaceDesignParameters.LimitCutTotal);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CutTotalUpperVolume), surfaceDesignParameters.CutTotalUpperVolume);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitSlopeRate), surfaceDesignParameters.LimitSlopeRate);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeRateUpperChangePerCent), surfaceDesignParameters.SlopeRateUpperChangePerCent);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeRateUpperDistanceMeters), surfaceDesignParameters.SlopeRateUpperDistanceMeters);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitCut), surfaceDesignParameters.LimitCut);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CutUpperMetres), surfaceDesignParameters.CutUpperMetres);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitFill), surfaceDesignParameters.LimitFill);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.FillUpperMetres), surfaceDesignParameters.FillUpperMetres);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitDirSlopeLower), surfaceDesignParameters.LimitDirSlopeLower);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.DirSlopeLowerPerCent), surfaceDesignParameters.DirSlopeLowerPerCent);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitDirSlopeUpper), surfaceDesignParameters.LimitDirSlopeUpper);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.DirSlopeUpperPerCent), surfaceDesignParameters.DirSlopeUpperPerCent);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitCrossSlopeLower), surfaceDesignParameters.LimitCrossSlopeLower);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CrossSlopeLowerPerCent), surfaceDesignParameters.CrossSlopeLowerPerCent);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitCrossSlopeUpper), surfaceDesignParameters.LimitCrossSlopeUpper);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.CrossSlopeUpperPerCent), surfaceDesignParameters.CrossSlopeUpperPerCent);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitHeightLower), surfaceDesignParameters.LimitHeightLower);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.HeightLowerMetres), surfaceDesignParameters.HeightLowerMetres);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.LimitHeightUpper), surfaceDesignParameters.LimitHeightUpper);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.HeightUpperMetres), surfaceDesignParameters.HeightUpperMetres);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.ExpandAdvancedOmniFit), surfaceDesignParameters.ExpandAdvancedOmniFit);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.DraftOmniFit), surfaceDesignParameters.DraftOmniFit);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.BustGilgais), surfaceDesignParameters.BustGilgais);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeDirection), surfaceDesignParameters.SlopeDirection);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.UseDirectionalSmoothing), surfaceDesignParameters.UseDirectionalSmoothing);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.UseMaxSlopeSmooth), surfaceDesignParameters.UseMaxSlopeSmooth);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.MaxSlope), surfaceDesignParameters.MaxSlope);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeKillerAggression), surfaceDesignParameters.SlopeKillerAggression);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SlopeKillerKernelSize), surfaceDesignParameters.SlopeKillerKernelSize);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.PrimarySmoothingStrength), surfaceDesignParameters.PrimarySmoothingStrength);
			CacheLastEditedPropertyValue(surfaceDesignParametersType, nameof(surfaceDesignParameters.SecondarySmoothingStrength), surfaceDesignParameters.SecondarySmoothingStrength);
			CacheLastEditedPropertyValue(typeof(PlaneOfBestFitData), nameof(_data.SelectionMode), _data.SelectionMode);

		}
		/// <summary>
		/// Unhooks the parameter, apply and closing handlers, so the closed window no longer
		/// receives parameter changes.
		/// </summary>
		private void onControlWindowClosing(object sender, CancelEventArgs args)
		{
			_designParameters.PropertyChanged -= onDesignParametersChanged;
			_planeOfBestFitControls.BestFitAppliedEvent -= onBestFitApply;
			_controlWindow.Closing -= onControlWindowClosing;
		}

		#region Multi-surface overrides for OverlayEditor
		/// <summary>
		/// Applying from the window uses the current base point as the location the indicator
		/// returns to, as no click location exists.
		/// </summary>
		private void onBestFitApply(object sender, EventArgs args)
		{
			_fitApplyLocation = _data.BasePointUtm;
			ApplyFitParameters();
		}
		#endregion

		#region Overloaded methods
		/// <summary>
		/// Leaving edit mode clears the editor's layers and re-enables the map's mouseover
		/// highlighting, which edit mode turns off.
		/// </summary>
		protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
		{
			if (currentEditMode == OverlayEditMode.Off) {
				Clear();
				MapControl.IndicateVectorLayerMouseover = true;
			}
			else if (currentEditMode == OverlayEditMode.Edit) {
				MapControl.IndicateVectorLayerMouseover = false;
			}
		}
		#endregion

		#region Utility methods
		/// <summary>
		/// Returns the first active boundary with a polygon containing the point, so with
		/// overlapping boundaries the order of _data.Boundaries decides the result; null when none
		/// match or the list is empty.
		/// </summary>
		private GeometryLayerVariables findBoundary(Point location)
		{
			var boundaries = _data.Boundaries;
			if (boundaries == null || boundaries.Count == 0) { return null; }

			foreach (var boundary in boundaries.Cast<BoundaryLayerVariables>())
			{
				if (boundary.IsActive)
				{
					foreach (var polygon in boundary.Polygons)
					{
						if (boundary.IsPointInPolygon(location.X, location.Y, polygon)) { return boundary; }
					}
				}
			}
			return null;
		}
		/// <summary>
		/// The region lookup is delegated to the region collection, which also reports the polygon
		/// hit through part.
		/// </summary>
		private RegionLayerVariables findRegion(Point location, out RegionPolygon part)
		{
			var regions = _data.Regions;
			return regions.FindRegion(location, out part);
		}

		/// <summary>
		/// Builds one grid per selected region part, or one for the whole boundary, from the active
		/// original surfaces. Surfaces whose non-null convex hull meets any ring of the boundary
		/// become donors. Returns null when nothing is selected or no surface overlaps; altMin and
		/// altMax receive the elevation range of the active surfaces.
		/// </summary>
		private List<PlaneFitPartInfo> setupLayers(bool createSelectionMask, out double altMin, out double altMax)
		{
			var selectedBoundary = _data.SelectedBoundary;
			var selectedRegion = _data.SelectedRegion;
			var selectedRegionParts = _data.SelectedRegionBoundaries;

			altMin = altMax = 0;

			if (selectedBoundary == null)
			{
				return null;
			}

			var activeElevationLayers = getSourceElevationLayers(_data.Elevations);
			var activeElevationLayerConvexHulls = getElevationLayersConvexHulls(activeElevationLayers);

			var altRange = ElevationLayerHelpers.GetRangeFromElevationLayers(activeElevationLayers);
			altMin = altRange.Item1;
			altMax = altRange.Item2;

			var potentialDonors = new List<ElevationLayerVariables>();
			// Rings are tested in parallel, so the lock guards the shared list and the Contains
			// check keeps a surface that meets several rings from being added twice.
			Parallel.ForEach(selectedBoundary.MultiBoundary.Boundaries,
							 singleBoundary =>
							 {
								 for (int j = 0; j < activeElevationLayerConvexHulls.Count; j++)
								 {
									 if (PolygonMath.RingsIntersect(singleBoundary.Boundary, activeElevationLayerConvexHulls[j]))
									 {
										 lock (potentialDonors)
										 {
											 if (!potentialDonors.Contains(activeElevationLayers[j]))
											 {
												 potentialDonors.Add(activeElevationLayers[j]);
											 }
										 }
									 }
								 }
							 });

			if (potentialDonors.Count == 0) { return null; }

			_currentFirstDonor = potentialDonors[0];

			List<Point> currentRegionPart = null;
			int currentRegionPartIndex = 0;
			if (selectedRegionParts.Count > 0) { currentRegionPart = selectedRegionParts[0]; }

			// Every part grid takes its null value, cell size and UTM zone from the first active
			// surface.
			var gridLayer = activeElevationLayers.First().GridLayer;

			var nullValue = gridLayer.NullValue;
			var cellSize = gridLayer.PixelSize;
			var cellSizeHalf = cellSize / 2;
			var utmZone = gridLayer.UtmZone;
			var utmNS = gridLayer.UtmNS;
			// A boundary with one ring uses that ring; otherwise the grid spans the convex hull of
			// all rings.
			var boundaries = selectedBoundary.MultiBoundary.Boundaries.Count == 1 ?
				selectedBoundary.MultiBoundary.Boundaries[0].Boundary : selectedBoundary.MultiBoundary.ConvexHull;

			var parts = new List<PlaneFitPartInfo>();
			// Runs once when there are no region parts, otherwise once per part, with the part
			// index advanced at the bottom.
			do
			{
				var gridWithBounds = SerializableGridLayerHelpers.CreateEmptySerializableGridLayerFromBoundary(boundaries, nullValue, cellSize, utmZone, utmNS);

				var grid = gridWithBounds.Grid;
				var env = gridWithBounds.Envelope;

				var colCount = grid.GetLength(0);
				var rowCount = grid.GetLength(1);

				// Bounds of cells that received data, in the combined grid's column and row
				// indexes, and the count of filled cells inside the current part.
				int minNotNullCol = int.MaxValue;
				int maxNotNullCol = int.MinValue;
				int minNotNullRow = int.MaxValue;
				int maxNotNullRow = int.MinValue;
				int nonNullPixels = 0;

				bool designSurface = false;

				foreach (var boundary in selectedBoundary.MultiBoundary.Boundaries)
				{
					// A grid per ring in which only cells holding NaN are sampled; any still NaN
					// afterwards are turned into nullValue before the overlay.
					var tempGridWithBounds = SerializableGridLayerHelpers.CreateDefaultSerializableGridLayerFromBoundary(boundary.Boundary, nullValue, double.NaN, cellSize, utmZone, utmNS);
					var tempGrid = tempGridWithBounds.Grid;
					var currentEnvelope = tempGridWithBounds.Envelope;

					var currentColCount = tempGrid.GetLength(0);
					var currentRowCount = tempGrid.GetLength(1);

					// Offsets place the ring grid inside the combined grid: columns from the left
					// edges, rows from the top edges because row 0 is the top. A combined left
					// edge of 1000, a ring left edge of 1020 and a cell size of 5 give xOffset 4.
					var xOffset = (int)((currentEnvelope.X - env.X) / cellSize);
					var yOffset = (int)(((env.Y + env.Height) - (currentEnvelope.Y + currentEnvelope.Height)) / cellSize);

					object lockObject = new object();

					// Columns are processed in parallel; each cell is written by one thread only,
					// while the shared bounds and count are updated under lockObject.
					Parallel.For(0, currentColCount, x =>
					{
						for (int y = 0; y < currentRowCount; y++)
						{
							if (double.IsNaN(tempGrid[x, y]))
							{
								// Cell centre: the left edge plus x cells plus half a cell, and
								// the top edge minus y cells minus half a cell.
								var currentLocation = new Point(currentEnvelope.X + x * cellSize + cellSizeHalf,
																currentEnvelope.Y + currentEnvelope.Height - y * cellSize - cellSizeHalf);
								bool inRegion = isWithin(currentLocation, currentRegionPart);

								bool hasValue = false;
								{
									// With a selection mask, a cell becomes 1 where any donor has
									// the point selected. Otherwise it takes the first donor
									// elevation that is neither null nor the donor's null value,
									// so donor order sets priority. The part is marked Design when
									// that donor is a design surface.
									if (createSelectionMask)
									{
										bool isSelected = false;
										foreach (var donor in potentialDonors)
										{
											if (donor.IsPointSelected(currentLocation))
											{
												isSelected = true;
												break;
											}
										}

										// Cells outside the current part still widen the bounds
										// but are neither written nor counted, so every part is
										// clipped to the extent of the whole boundary's data.
										if (isSelected)
										{
											if (inRegion) { tempGrid[x, y] = 1; }
											hasValue = true;
										}
									}
									else
									{
										foreach (var donor in potentialDonors)
										{
											var elevation = donor.GetElevation(currentLocation, false);
											if (elevation != null && elevation != donor.GridLayer.NullValue)
											{
												if (inRegion) { tempGrid[x, y] = (double)elevation; }
												hasValue = true;
												if (donor.SurfaceType == SurfaceType.Design)
												{
													designSurface = true;
													break;
												}
												else
												{
													break;
												}
											}
										}
									}
								}

								if (hasValue)
								{
									lock (lockObject)
									{
										if (xOffset + x < minNotNullCol) { minNotNullCol = xOffset + x; }
										if (yOffset + y < minNotNullRow) { minNotNullRow = yOffset + y; }
										if (xOffset + x > maxNotNullCol) { maxNotNullCol = xOffset + x; }
										if (yOffset + y > maxNotNullRow) { maxNotNullRow = yOffset + y; }
										if (inRegion) { nonNullPixels++; }
									}
								}
							}
						}
					});

					// Replace temp NaN values with the raster's nullValue.
					for (int x = 0; x < currentColCount; x++)
					{
						for (int y = 0; y < currentRowCount; y++)
						{
							if (double.IsNaN(tempGrid[x, y])) { tempGrid[x, y] = nullValue; }
						}
					}

					// The ring grid is copied into grid in place, and the same array is stored
					// back.
					var overlaid = OverlayNonNullGridValues(grid, env, tempGrid, currentEnvelope, nullValue);

					gridWithBounds.Grid = overlaid;
				}

				// A part with no filled cells inside its region is left out of the queue.
				if (nonNullPixels > 0)
				{
					gridWithBounds = ElevationLayerVariables.ClipMargins(gridWithBounds, minNotNullCol, maxNotNullCol, minNotNullRow, maxNotNullRow);

					var layer = new ElevationLayerVariables(false, 100, gridWithBounds) { DataUnits = "METERS" };
					layer.SurfaceType = designSurface ? SurfaceType.Design : SurfaceType.Original;
					// Area is the cell area times the filled count; a cell size of 0.5 with 400
					// cells gives 100.
					var area = gridWithBounds.PixelSize * gridWithBounds.PixelSize * nonNullPixels;

					RegionPolygon selectedRegionPart = null;
					// Without an explicit part, the polygon is taken by position, pairing
					// SelectedRegionBoundaries[i] with SelectedRegion.Polygons[i].
					if (_data.SelectedRegion != null) { selectedRegionPart = (_data.SelectedRegionPart != null ? _data.SelectedRegionPart : _data.SelectedRegion.Polygons[currentRegionPartIndex]); }
					// OriginalPartLayerClone keeps an unmodified copy of the sampled grid for
					// balancing and statistics, because multiFitPart may overwrite the source
					// layer's grid between passes.
					var part = new PlaneFitPartInfo {
						OriginalPartLayerClone = new ElevationLayerVariables(false, 100, SerializableGridLayerHelpers.Clone(layer.GridLayer)) { DataUnits = layer.DataUnits },
						SourcePartLayer = layer, SourcePartArea = area,
						BoundaryLayer = selectedBoundary, RegionLayer = selectedRegion, RegionPart = selectedRegionPart
					};

					parts.Add(part);
				}

				currentRegionPartIndex++;
				if (selectedRegionParts.Count == 0 || currentRegionPartIndex >= selectedRegionParts.Count) { break; }

				currentRegionPart = selectedRegionParts[currentRegionPartIndex];
			} while (true);
			return parts;
		}

		/// <summary>
		/// Active original surfaces, leaving out any design surface this editor has created.
		/// </summary>
		private List<ElevationLayerVariables> getSourceElevationLayers(LayerVariablesCollection surfaces)
		{
			var activeElevationLayers = surfaces.Cast<ElevationLayerVariables>().Where(l => l.IsActiveOriginalSurface).ToList();
			return activeElevationLayers.Where(layer => !_createdDesignSurfaces.Contains(layer)).ToList();

		}
		private bool isWithin(Point point, List<Point> boundary)
		{
			// A null ring means no region restriction, so every point counts as inside.
			if (boundary == null) { return true; }

			return PolygonMath.PointInPolygon(boundary, point);
		}

		/// <summary>
		/// Hulls keep the order of the layers, so index j of a hull also indexes its layer in
		/// setupLayers.
		/// </summary>
		private List<List<Point>> getElevationLayersConvexHulls(IEnumerable<ElevationLayerVariables> elevationLayers)
		{
			var hulls = new List<List<Point>>(elevationLayers.Count());
			foreach (var layer in elevationLayers)
			{
				hulls.Add(layer.GridNonNullConvexHull);
			}
			return hulls;
		}

		/// <summary>
		/// Copies every overlay cell that is not nulValueOverlay into the underlay, in place, and
		/// returns the underlay. Both grids need the same pixel size, compared exactly, and the
		/// overlay must lie inside the underlay, or ArgumentException is thrown.
		/// </summary>
		public static double[,] OverlayNonNullGridValues(double[,] gridUnderlay, Rect envelopeUnderlay,
														 double[,] gridOverlay, Rect envelopeOverlay, double nulValueOverlay)
		{
			var pixelSizeUnderlay = envelopeUnderlay.Width / gridUnderlay.GetLength(0);
			var pixelSizeOverlay = envelopeOverlay.Width / gridOverlay.GetLength(0);
			if (pixelSizeUnderlay != pixelSizeOverlay) { throw new ArgumentException("Pixel size in overlay grid does not match underlay grid."); }

			if (envelopeUnderlay.X > envelopeOverlay.X || envelopeUnderlay.Y > envelopeOverlay.Y ||
				(envelopeUnderlay.X + envelopeUnderlay.Width) < (envelopeOverlay.X + envelopeOverlay.Width) ||
				(envelopeUnderlay.Y + envelopeUnderlay.Height) < (envelopeOverlay.Y + envelopeOverlay.Height))
			{ throw new ArgumentException("Overlay grid does not lie within underlay grid."); }

			var pixelSize = pixelSizeUnderlay;

			var leftEdge = envelopeOverlay.X - envelopeUnderlay.X;
			var rightEdge = (envelopeUnderlay.X + envelopeUnderlay.Width) - (envelopeOverlay.X + envelopeOverlay.Width);
			var upEdge = envelopeOverlay.Y - envelopeUnderlay.Y;
			var downEdge = (envelopeUnderlay.Y + envelopeUnderlay.Height) - (envelopeOverlay.Y + envelopeOverlay.Height);

			// Column offset comes from the left edges and row offset from the top edges, rounded
			// away from zero to absorb floating error. An underlay spanning 0..100 on both axes
			// with an overlay spanning 20..40 by 50..70 at pixel size 1 maps overlay[0,0] to
			// underlay[20,30].
			var left = (int)Math.Round(leftEdge / pixelSize, 0, MidpointRounding.AwayFromZero);
			var right = (int)Math.Round(rightEdge / pixelSize, 0, MidpointRounding.AwayFromZero);
			var down = (int)Math.Round(upEdge / pixelSize, 0, MidpointRounding.AwayFromZero);
			var top = (int)Math.Round(downEdge / pixelSize, 0, MidpointRounding.AwayFromZero);

			var nBigX = gridOverlay.GetLength(0);
			var nBigY = gridOverlay.GetLength(1);

			double value;
			for (int x = 0; x < nBigX; x++)
			{
				for (int y = 0; y < nBigY; y++)
				{
					value = gridOverlay[x, y];
					if (value != nulValueOverlay) { gridUnderlay[x + left, y + top] = value; }
				}
			}
			return gridUnderlay;
		}
		#endregion

		/// <summary>
		/// Always rebuilds the queue from the current selection; the task is not awaited.
		/// </summary>
		public void ApplyFitParameters() => _ = CalculateBestFitAsync(setUpDesignQueue: true);

		/// <summary>
		/// Rebuilds the queue when asked, or uses the existing one, and reports an error when it is
		/// empty. It clears any warning layer, then runs every part with the chosen method: mostly
		/// on a worker task, but the directional fit starts on the calling thread and ends through
		/// its completion event. Cancellation resets the busy status quietly, a missing file is
		/// reported, and any other error resets the status and is rethrown.
		/// </summary>
		public async Task CalculateBestFitAsync(bool setUpDesignQueue = true)
		{
			bool isClear = _currentFitOperation == SurfaceOperation.Clear;

			PartResultList = new List<PlaneFitPartInfo>();

			double minAlt = 0, maxAlt = 0;

			if (setUpDesignQueue) { DesignQueue = setupLayers(isClear, out minAlt, out maxAlt); }

			if (DesignQueue == null || DesignQueue.Count == 0)
			{
				Beeper.Beep(470, 200);
				MessageBox.Show("You must have at least one active surface within your area of interest to perform this operation!", "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			var DPs = _designParameters;

			try
			{
				_started = DateTime.UtcNow;

				DeleteWarningLayer();

				switch (DPs.SurfaceDesignTypeMode)
				{
					case SurfaceDesignTypeMode.PlaneOfBestFit:
						await Task.Run(() =>
						{
							processDesignQueueWith(part => planeFitPart(part), allowCancel: true);
						});
						break;
					case SurfaceDesignTypeMode.DirectionalPlaneOfBestFit:
						CommonLib.Telemetry.Obsolete_TrackFeature(TOOL_NAME, "Preview", DPs.SurfaceDesignTypeMode.ToString(), "Window");
						var g = 1;
						createDirectionalPlaneOfBestFit_PLEASE_REFACTOR(DPs.SlopeDirection,
														 DPs.PrimaryBestFitMethod, DPs.SecondaryBestFitMethod,
														 DPs.PrimaryForcedPercentSlope / g, DPs.SecondaryForcedPercentSlope / g, DPs.LimitPrimarySlope,
														 DPs.PrimaryForcedPercentSlopeMin / g, DPs.PrimaryForcedPercentSlopeMax / g, DPs.LimitSecondarySlope,
														 DPs.SecondaryForcedPercentSlopeMin / g, DPs.SecondaryForcedPercentSlopeMax / g,
														 DPs.SecondarySlopeCannotExceedPrimarySlope,
														 DPs.UseStrips, DPs.PlaneStripWidth, DPs.UseStripLengths, DPs.PlaneStripLength);
						break;
					case SurfaceDesignTypeMode.MultiFit:
						// Multi-Fit always uses the UserBound method with the segment size and
						// slope range. The parameters are kept in LastSeenStripParameters because
						// multiFitPart re-runs itself with them for the preliminary and sequential
						// passes.
						var stripParameters = new StripParameters {
							SelectionBitArray = null, SlopeDirection = DPs.SlopeDirection, StripWidth = DPs.SegmentWidth,
							DirectionalBestFitMethod = DirectionalBestFitMethods.UserBound,
							SlopeMinimum = DPs.SlopeRangeMinimum, SlopeMaximum = DPs.SlopeRangeMaximum, SectionLength = DPs.SegmentLength,
							CalculateOnlyCutsForMinMaxSlope = DPs.CalculateOnlyCutsForMinMaxSlope, CalculateStripCrossSlopeFits = DPs.CalculateStripCrossSlopeFits,
							CutFillRatio = DPs.CutFillRatio, TargetCutFillRatio = DPs.CutFillRatio,
							StartElevationConstraint = DPs.MultiFitStartLock, EndElevationConstraint = DPs.MultiFitEndLock
						};
						LastSeenStripParameters = stripParameters;
						await Task.Run(() =>
						{
							processDesignQueueWith(part => multiFitPart(part, stripParameters, DPs.PerformPreliminarySideslopeAdjustment), allowCancel: true);
						});
						break;
					case SurfaceDesignTypeMode.MultiFit2:
						await Task.Run(() =>
						{
							processDesignQueueWith(part => multiTwoWayPart(part), allowCancel: true);
						});
						break;
					case SurfaceDesignTypeMode.OmniFit:
						await Task.Run(() =>
						{
							processDesignQueueWith(part => omniFitPart(part), allowCancel: true);
						});
						break;
					case SurfaceDesignTypeMode.Smooth:
						await Task.Run(() =>
						{
							processDesignQueueWith(part => smoothPart(part), allowCancel: true);
						});
						break;
					case SurfaceDesignTypeMode.Duplicate:
						await Task.Run(() =>
						{
							processDesignQueueWith(part => duplicatePart(part), allowCancel: false);
						});
						break;
					default:
						throw new NotImplementedException("This algorithm has not been implemented yet.");
				}
			}
			catch (FileNotFoundException ex)
			{
				MessageBox.Show(ex.Message, "File Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
				_data.BusyStatus.FinishAndResetCancelled();
			}
			catch (OperationCanceledException)
			{
				_data.BusyStatus.FinishAndResetCancelled();
			}
			catch
			{
				_data.BusyStatus.FinishAndResetCancelled();
				throw;
			}

		}

		/// <summary>
		/// Runs the two-way multi-fit on a raster copy of the part, using the slope direction,
		/// segment width and length, compaction ratio and slope range. The result is balanced
		/// against the unmodified clone, and the layer is built with the clone's georeferencing.
		/// The telemetry scope records these inputs and the raster size.
		/// </summary>
		private bool multiTwoWayPart(PlaneFitPartInfo part)
		{
			var layer = part.SourcePartLayer;
			var dps = _designParameters;
			var busyStatus = _data.BusyStatus;

			var rasterStore = layer.GridLayer.ToRasterStore("Serialized Grid");
			using (CommonLib.Telemetry.TrackFunction("Multifit 2 way", busyStatus,
				("raster envelope", layer.GridLayer.Envelope),
				("raster pixels (h x w)", $"{rasterStore.ColumnCount}x{rasterStore.RowCount}"),
				("SlopeDirection", dps.SlopeDirection),
				("SegmentWidth", dps.SegmentWidth),
				("SegmentLength", dps.SegmentLength),
				("BalancingEffective.CompactionRatio", dps.BalancingEffective.CompactionRatio),
				("SlopeRangeMinimum", dps.SlopeRangeMinimum),
				("SlopeRangeMaximum", dps.SlopeRangeMaximum)))
			{
				ProgressChangedEventHandlerExtensions.Report(busyStatus.ProgressChangedEventHandler, 0, "Processing");
				busyStatus.IsIndeterminate = false;
				busyStatus.AllowCancel = true;
				var fittedGrid = SurfaceLib.MultiFitTwoWay.Process(rasterStore, dps.SlopeDirection, dps.SegmentWidth, dps.SegmentLength, dps.BalancingEffective.CompactionRatio, dps.SlopeRangeMinimum, dps.SlopeRangeMaximum,
					busyStatus.CancellationToken, busyStatus.ProgressChangedEventHandler).Grid;

				var clonedFit = part.OriginalPartLayerClone;

				// BalanceGrid takes the grid by reference and also returns it; the returned grid
				// is the one kept.
				fittedGrid = dps.Balancing.BalanceGrid(clonedFit.GridLayer, ref fittedGrid);

				part.ResultLayer = new ElevationLayerVariables {
					DataUnits = "METERS",
					GridLayer = new SerializableGridLayer {
						Grid = fittedGrid,
						UtmNS = clonedFit.GridLayer.UtmNS,
						UtmZone = clonedFit.GridLayer.UtmZone,
						PixelSize = clonedFit.GridLayer.PixelSize,
						Origin = clonedFit.GridLayer.Origin,
						NullValue = clonedFit.GridLayer.NullValue
					},
					MapperId = clonedFit.MapperId + "_multifit",
					DisplayName = formatOutputName(_currentFirstDonor)
				};
				return true;
			}
		}

		/// <summary>
		/// Runs the OmniFit solver for one part. A partial solution (part.Best false) is kept only
		/// if the user confirms. Known solver errors are shown as messages and return false, so the
		/// part is dropped from the results; cancellation is not caught here and reaches
		/// CalculateBestFitAsync.
		/// </summary>
		private bool omniFitPart(PlaneFitPartInfo part)
		{
			try
			{
				_designParameters.LPSolveSelected = true;
				var attempt = CreateOmniFitDesign(formatOutputName(_currentFirstDonor), _designParameters, part, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken);
				if (attempt) { part.ResultLayer.DisplayName = formatOutputName(_currentFirstDonor); }
				var result = MessageBoxResult.OK;
				if (attempt && !part.Best) { result = MessageBoxHelper.Show("A partially optimized solution was found, would you like to keep it?", "Incomplete OmniFit", MessageBoxButton.OKCancel, MessageBoxImage.Information); }

				return attempt && result == MessageBoxResult.OK;
			}
			catch (TypeInitializationException ex)
			{
				// A type-initialization failure is treated as the solver library failing to load;
				// the message runs on the UI thread, and Yes opens the runtime installer for the
				// process's bitness through the shell.
				DispatcherHelper.RunOnUI(new Action(() =>
				{
					var answer = MessageBox.Show(this.ParentWindow,
									  "Cannot load the optimization DLL. This is " +
									  "usually resolved by installing Microsoft's 2022 Visual C++ Redistributable and restarting SOLRORA Design." +
									  "\nDo you want to download it now?" +
									  $"\n\n{ex.Message}",
									  "Error in OmniFit", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No);
					if (answer == MessageBoxResult.Yes)
					{
						Process.Start(new ProcessStartInfo($"https://aka.ms/vs/17/release/vc_redist.x{(Environment.Is64BitProcess ? "64" : "86")}.exe") { UseShellExecute = true });
					}
				}), DispatcherPriority.Send);
			}
			catch (InvalidModelException ex)
			{
				CommonLib.HelperCode.MessageBoxHelper.Show(ex.Message, "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (ConstraintClashException ex)
			{
				CommonLib.HelperCode.MessageBoxHelper.Show("Constraints too restrictive (" + ex.ConstraintTypes.Description() + ")", "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (NoValidSolutionException ex)
			{
				CommonLib.HelperCode.MessageBoxHelper.Show(ex.Message, "Issue in Omni-Fit", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			catch (AggregateException ex)
			{
				CommonLib.Telemetry.TrackException(ex);
				CommonLib.HelperCode.MessageBoxHelper.Show($"{ex.Message}:\r\n • " + string.Join("\r\n • ", ex.InnerExceptions.Select(exc => exc.Message)), "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (ArgumentOutOfRangeException ex)
			{
				CommonLib.HelperCode.MessageBoxHelper.Show(ex.Message, "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return false;
		}

		/// <summary>
		/// Runs on the worker task inside a busy-status scope. Parts are taken from the front of
		/// the queue, and a part is removed after processing whether it succeeded or not. Successes
		/// are passed to outputFitResult on the UI thread at Send priority. If processPart throws,
		/// the current part stays queued and the busy scope is disposed.
		/// </summary>
		private void processDesignQueueWith(Func<PlaneFitPartInfo, bool> processPart, bool allowCancel = false)
		{
			using (CommonLib.Telemetry.TrackFunction(_designParameters.SurfaceDesignTypeMode.ToString()))
			{
				using (Layer.BusyStatus.Start("Processing", allowCancel))
				{
					while (DesignQueue.Count > 0)
					{
						var designPart = DesignQueue[0];
						var origPart = designPart.SourcePartLayer;
						// Each part starts its sequential-adjustment pass count at 0, because
						// multiFitPart advances it while re-running itself.
						_designParameters.SequentialAdjustment.CountCurrent = 0;
						if (processPart(designPart)) { PartResultList.Add(designPart); }
						DesignQueue.RemoveAt(0);
					}

					if (PartResultList.Count > 0)
					{
						DispatcherHelper.RunOnUI(new Action(() =>
						{
							outputFitResult(PartResultList, _currentFitOperation);
						}), DispatcherPriority.Send);
					}
				}
			}
		}

		/// <summary>
		/// Designs one part with the linear-programming solver. The grid is downsampled to a pixel
		/// budget and rotated into the slope direction, the solver produces cut/fill depths, and
		/// the result is rotated back, blended at its edges, scaled back to full resolution,
		/// smoothed, scaled to the wanted cut/fill ratio and optionally drained. Returns false when
		/// the solver gives no result; otherwise part.ResultLayer and part.Best are set.
		/// </summary>
		public static bool CreateOmniFitDesign(string formattedName, SurfaceDesignParameters DesignParameters, PlaneFitPartInfo part, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
		{
			int downSample = 1;
			progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, "Processing..."));
			var lpSolver = new LpSolver.lpsolver();
			cancellationToken.ThrowIfCancellationRequested();
			// Unpack the raw data

			var gridLayer = part.SourcePartLayer.GridLayer;
			var nullValue = gridLayer.NullValue;
			var pixelSize = gridLayer.PixelSize;
			var grid = gridLayer.Grid;

			var nBigX = grid.GetLength(0);
			var nBigY = grid.GetLength(1);
			// Down sample if needed
			int avoidTotalBigPixels = 1;
			// Each halving of resolution quarters the pixel count. With 900000 valid pixels and
			// the final budget of 200000, two passes give 56250, so downSample becomes 4.
			int testTotalBigPixels = gridLayer.Stats.Count;
			int maxPixels = DesignParameters.OverrideMaxPixels ?? ((DesignParameters.DraftOmniFit) ? DRAFT_PIXELS_OPTIMISED : FINAL_PIXELS_OPTIMISED);
			while (testTotalBigPixels > maxPixels)
			{
				avoidTotalBigPixels *= 2;
				testTotalBigPixels /= 4;
			}
			downSample = avoidTotalBigPixels;
			cancellationToken.ThrowIfCancellationRequested();
			double[,] unRot = null;
			Rect unRotEnv = default;
			double unRotPixSize = downSample * pixelSize;
			// Above 1 the grid is resampled to the coarser pixel size; otherwise the original grid
			// and envelope are used as they are.
			if (downSample > 1)
			{
				GridHelpers.ResampleGridInterpolated(grid, gridLayer.Envelope, nullValue, unRotPixSize, ref unRot, ref unRotEnv, false);
			}
			else
			{
				unRot = grid;
				unRotEnv = gridLayer.Envelope;
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Each limit is passed only when its Limit flag is on, otherwise null. The
			// import/export estimate is split by sign: +50 becomes an estimated fill of 50 and a
			// cut of 0, and -50 the reverse.
			var limits =
				new DesignLimits(XDistance: unRotPixSize,
								 YDistance: unRotPixSize,
								 VolumeChangeAcceptableScalar: DesignParameters.BalancingOmniFit.CompactionRatio,
								 MaxFillVolumeTotal: DesignParameters.LimitFillTotal ? DesignParameters.FillTotalUpperVolume : (double?)null,
								 MaxCutVolumeTotal: DesignParameters.LimitCutTotal ? DesignParameters.CutTotalUpperVolume : (double?)null,
								 MaxRateOfChangeInSlopePercent: DesignParameters.LimitSlopeRate ? DesignParameters.SlopeRateUpperPerCent : (double?)null,
								 MaxRateOfChangeInSlopePercentTarget: DesignParameters.LimitSlopeRate ? DesignParameters.SlopeRateUpperPerCent : (double?)null,
								 ExistingField: null,
								 EstimatedRequiredFillTotal: Math.Max(0, DesignParameters.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0),
								 EstimatedRequiredCutTotal: Math.Max(0, -DesignParameters.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0));
			var regions = limits.RegionLims;
			// With BustGilgais the cross-slope lower and upper limits pass straight through.
			// Without it they are negated and swapped, so an upper of 2 and a lower of 1 become a
			// range of -2 to -1.
			regions.Add(new RegionLimits(XDistance: unRotPixSize,
										 YDistance: unRotPixSize,
										 BustGilgais: DesignParameters.BustGilgais,
										 CrossSlopeLowerPerCent: DesignParameters.BustGilgais && DesignParameters.LimitCrossSlopeLower ? DesignParameters.CrossSlopeLowerPerCent :
											 DesignParameters.LimitCrossSlopeUpper ? -DesignParameters.CrossSlopeUpperPerCent : (double?)null,
										 CrossSlopeUpperPerCent: DesignParameters.BustGilgais && DesignParameters.LimitCrossSlopeUpper ? DesignParameters.CrossSlopeUpperPerCent :
											 DesignParameters.LimitCrossSlopeLower ? -DesignParameters.CrossSlopeLowerPerCent : (double?)null,
										 DirectionalSlopeLowerPerCent: DesignParameters.LimitDirSlopeLower ? DesignParameters.DirSlopeLowerPerCent : (double?)null,
										 DirectionalSlopeUpperPerCent: DesignParameters.LimitDirSlopeUpper ? DesignParameters.DirSlopeUpperPerCent : (double?)null,
										 MaxCutVolume: DesignParameters.LimitCut ? DesignParameters.CutUpperMetres : (double?)null,
										 MaxFillVolume: DesignParameters.LimitFill ? DesignParameters.FillUpperMetres : (double?)null,
										 MinHeight: DesignParameters.LimitHeightLower ? DesignParameters.HeightLowerMetres : (double?)null,
										 MaxHeight: DesignParameters.LimitHeightUpper ? DesignParameters.HeightUpperMetres : (double?)null
										 ));

			// rotate into principal direction
			Rect unusedEnv = default;
			// The rotated grid's envelope is written into unusedEnv, and the later rotations back
			// and the breach raster all use it.
			double[,] rotGrid = MapLib.RasterMorphs.RotateGrid(unRot, unRotEnv, DesignParameters.SlopeDirection, nullValue, ref unusedEnv);

			// Null cells in the rotated grid are filled with trend values, so the solver receives
			// a complete field.
			rotGrid = MapLib.GridHelpers.SetNullValuesToTrendValue(rotGrid, nullValue, 1, preserveRangeAndReverseBias: true);

			// find downward slopes ignorning closed nulls, so we know where siltation will occur for the drainage constraint
			double[,] siltMask = null;

			// Only when gilgai busting is on: depressions in the rotated field are breached, and
			// each cell of siltMask gets the angle to its lowest neighbour, or nullValue where
			// there is none.
			if (limits.AnyBusting)
			{
				RasterStore raster = new RasterStore(RasterDataTypes.Float64, "breaches");
				raster.Envelope = unusedEnv;
				raster.SetGrid(rotGrid);

				raster.NullValue = nullValue;
				var breachedRaster = ControlPlaneOfBestFit.GilgaiBustingHelpers.GetBreachedRasterStore(raster, progressChangedEventHandler: progressChanged);
				double[,] bgg = breachedRaster.GetGrid();
				int rows = rotGrid.GetLength(0);
				int cols = rotGrid.GetLength(1);
				siltMask = new double[rows, cols];
				for (var i = 0; i < rows; i++)
				{
					for (var j = 0; j < cols; j++)
					{
						siltMask[i, j] = SurfaceLib.HelperCode.AccumulatedFlow.GetLowestNeighborAngle(i, j, bgg, nullValue, rows, cols) ?? nullValue;
					}
				}
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Solve for the rotated grid, we need to undo the rotation to get UTM grids of height adjustments
			double[,] rotatedCutFill = null;
			// The solver's progress callback forwards any task description, forwards every numeric
			// progress value except 9999, and returns true to ask the solver to stop once
			// cancellation has been requested.
			bool best = false;
			// allow cancellation during solving
			rotatedCutFill = lpSolver.Optimise(new Field(rotGrid, unRotPixSize, unRotPixSize, nullValue), ref limits, ref best, siltMask, (progress, taskDescription) =>
			{
				if (taskDescription != null)
				{
					progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, taskDescription));
				}

				if (progress != 9999)
				{
					progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, null));
				}

				if (cancellationToken.IsCancellationRequested)
				{
					return true;
				}
				return false;
			});

			if (rotatedCutFill == null)
			{
				return false;
			}

			// The part is Unchanged when the solver moved no soil and either the rotation is
			// undone or the original grid has no depressions.
			GridHelpers.GridToCutFillRatio(rotatedCutFill, nullValue, out var testCut, out var testFill, 0);
			var designSurface = GridHelpers.CloneGrid(grid);

			// When drainage is forced, the cut/fill is not rotated back, the edge masks are not
			// built, and the full-resolution grid from outputGrid becomes the result without ratio
			// scaling.
			var mustUnrotateGrid = !limits.ShouldForceDrainage;

			part.Unchanged = testCut == 0 && testFill == 0 &&
							(mustUnrotateGrid || !GridHelpers.HasDepressions(grid, nullValue));

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, $"Presenting..."));

			double[,] unrotatedCutFill = null;
			if (mustUnrotateGrid)
			{
				unrotatedCutFill = GridHelpers.CloneGrid(unRot);
				MapLib.RasterMorphs.RotateGridInto(rotatedCutFill, unusedEnv, ref unrotatedCutFill, unRotEnv, DesignParameters.SlopeDirection, nullValue, true);
			}

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(11, null));
			// Starting both extremes at plus or minus 0.0001 and only widening them keeps GlowAt
			// from dividing by zero.
			var minDelta = -0.0001;
			var maxDelta = 0.0001;

			// The solved surface is the rotated original plus its cut/fill; it is then rotated
			// back into the envelope of the unrotated grid.
			var placedSurface = GridHelpers.CloneGrid(rotGrid);
			for (var x = 0; x < placedSurface.GetLength(0); x++)
			{
				for (var y = 0; y < placedSurface.GetLength(1); y++)
				{
					if (placedSurface[x, y] != nullValue)
					{
						placedSurface[x, y] += rotatedCutFill[x, y];
					}
				}
			}
			progressChanged?.Invoke(null, new ProgressChangedEventArgs(22, null));
			var unRotatedSurface = GridHelpers.CloneGrid(unRot);
			MapLib.RasterMorphs.RotateGridInto(placedSurface, unusedEnv, ref unRotatedSurface, unRotEnv, DesignParameters.SlopeDirection, nullValue, true);

			double[,] detailRegionMask = null;
			double[,] seamlesslyTrimmedMask = null;
			if (mustUnrotateGrid)
			{
				// Largest fill and largest cut found in the unrotated cut/fill, used to normalise
				// GlowAt.
				for (var x = 0; x < unrotatedCutFill.GetLength(0); x++)
				{
					for (var y = 0; y < unrotatedCutFill.GetLength(1); y++)
					{
						var atX = unrotatedCutFill[x, y];
						if (atX != nullValue)
						{
							if (atX > maxDelta)
							{
								maxDelta = atX;
							}
							if (atX < minDelta)
							{
								minDelta = atX;
							}
						}
					}
				}

				#region Mask no-change areas from the edge of fill

				// Overlay the detail mask with the sources of fill/cut to ensure the mask
				// encompasses all the sources of volume change
				detailRegionMask = GridHelpers.CloneGrid(unrotatedCutFill);
				// Each valid cell gets a weight from 0 to 1 for how strongly the solver's surface
				// applies there.
				for (var x = 0; x < detailRegionMask.GetLength(0); x++)
				{
					for (var y = 0; y < detailRegionMask.GetLength(1); y++)
					{
						if (unrotatedCutFill[x, y] != nullValue)
						{
							detailRegionMask[x, y] = GlowAt(x, y);
						}
					}
				}
				progressChanged?.Invoke(null, new ProgressChangedEventArgs(33, null));
				// The cut/fill with nulls replaced by the nearest edge value, used as the fallback
				// depth where the weight is low.
				seamlesslyTrimmedMask = GridHelpers.SetNullValuesToNearestEdgeValue(unrotatedCutFill, nullValue);

				#endregion
			}
			// The rotated-back design surface with nulls trend-filled, so every original cell can
			// be sampled.
			var fillSurface = GridHelpers.SetNullValuesToTrendValue(unRotatedSurface, nullValue, 1, preserveRangeAndReverseBias: true);
			progressChanged?.Invoke(null, new ProgressChangedEventArgs(44, null));
			// upscale the height adjustments back to the original raster resolution
			var unscaledDeltas = new double[nBigX, nBigY];
			double[,] resizedOriginal;
			double[,] unresizedDetailMask;
			// When downsampled, each full-resolution cell samples the coarse surface and masks at
			// its map position. The depth is w times (design minus original) plus (1 - w) times
			// the fallback, so w 0.25, a difference of 0.4 and a fallback of 0.2 give 0.25.
			// Without rotation back, w stays 1 and the fallback 0.
			if (downSample > 1)
			{
				resizedOriginal = GridHelpers.CloneGrid(grid);
				unresizedDetailMask = GridHelpers.CloneGrid(grid);

				for (var y = 0; y < nBigY; y++)
				{
					for (var x = 0; x < nBigX; x++)
					{
						var rowElev = grid[x, y];
						if (rowElev == nullValue)
						{
							unscaledDeltas[x, y] = nullValue;
						}
						else
						{
							var utmXY = MapLib.RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, gridLayer.Envelope, x, y);

							var detailValue = MapLib.RasterMorphs.GetRasterValueClosestQuad(fillSurface, unRotEnv, nullValue, utmXY.X, utmXY.Y, true);

							var detailMaskValue = 0.0;
							var overLayBalance = 1.0;
							if (mustUnrotateGrid)
							{
								detailMaskValue = MapLib.RasterMorphs.GetRasterValueClosestQuad(seamlesslyTrimmedMask, unRotEnv, nullValue, utmXY.X, utmXY.Y, true);
								if (detailMaskValue == nullValue)
								{
									detailMaskValue = 0;
								}
								unresizedDetailMask[x, y] = detailMaskValue;

								overLayBalance = MapLib.RasterMorphs.GetRasterValueClosestQuad(detailRegionMask, unRotEnv, nullValue, utmXY.X, utmXY.Y, true);
							}
							if (overLayBalance == nullValue)
							{
								overLayBalance = 0;
							}

							if (detailValue != nullValue)
							{
								resizedOriginal[x, y] = detailValue;
							}
							unscaledDeltas[x, y] = overLayBalance * (detailValue - rowElev) + (1 - overLayBalance) * detailMaskValue;
						}
					}
				}
			}
			else
			{
				// At full resolution the grids align cell for cell and are read directly; when the
				// rotation is not undone the depth is simply the design minus the original.
				resizedOriginal = fillSurface;
				unresizedDetailMask = seamlesslyTrimmedMask;

				var nBigXMask = fillSurface.GetLength(0);
				var nBigYMask = fillSurface.GetLength(1);
				for (var x = 0; x < nBigXMask; x++)
				{
					for (var y = 0; y < nBigYMask; y++)
					{
						var rowElev = grid[x, y];
						if (rowElev == nullValue)
						{
							unscaledDeltas[x, y] = nullValue;
						}
						else if (mustUnrotateGrid)
						{
							var trimmedMask = detailRegionMask[x, y];
							if (trimmedMask == nullValue)
							{
								trimmedMask = 0;
							}
							unscaledDeltas[x, y] = trimmedMask * (fillSurface[x, y] - rowElev) + (1 - trimmedMask) * seamlesslyTrimmedMask[x, y];
						}
						else
						{
							unscaledDeltas[x, y] = fillSurface[x, y] - rowElev;
						}
					}
				}
			}
			progressChanged?.Invoke(null, new ProgressChangedEventArgs(37, null));

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(55, null));

			// Original plus the depths found above; SmoothAt averages over it, and it becomes the
			// result when drainage is forced.
			var outputGrid = GridHelpers.CloneGrid(grid);

			for (var x = 0; x < nBigX; x++)
			{
				for (var y = 0; y < nBigY; y++)
				{
					if (outputGrid[x, y] != nullValue)
					{
						outputGrid[x, y] += unscaledDeltas[x, y];
					}
				}
			}

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(67, null));

			// Without busting, each depth is moved toward the local average surface by the edge
			// weight: a depth of 0.2, an average minus original of 0.5 and a weight of 0.4 give
			// 0.32. SmoothAt is reached only here, when the rotation is undone, so
			// unresizedDetailMask is then set.
			if (!limits.AnyBusting && mustUnrotateGrid)
			{
				for (var y = 0; y < nBigY; y++)
				{
					for (var x = 0; x < nBigX; x++)
					{
						var elev0 = grid[x, y];
						if (elev0 != nullValue)
						{
							var atX = 0.0;
							if (downSample > 1)
							{
								var utmXY = MapLib.RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, gridLayer.Envelope, x, y);
								atX = MapLib.RasterMorphs.GetRasterValueClosestQuad(detailRegionMask, unRotEnv, nullValue, utmXY.X, utmXY.Y, true);
							}
							else
							{
								atX = detailRegionMask[x, y];
							}

							if (atX == nullValue)
							{
								atX = 0;
							}

							var deltaX = SmoothAt(x, y) - grid[x, y];
							var best_delta = unscaledDeltas[x, y];
							unscaledDeltas[x, y] = best_delta + atX * (deltaX - best_delta);
						}
					}
				}
			}

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(78, null));
			// apply scalar to balance
			var scalar = 1.0;

			// Net import minus export; fill and cut totals are measured relative to it.
			var necessaryChangeToBalance = limits.ImportFillM - limits.ExportCutM;

			MapLib.GridHelpers.GridToCutFillRatio(unscaledDeltas, nullValue, out var netCut, out var netFill, necessaryChangeToBalance);

			// Fill depths are later divided by scalar and cut depths multiplied by it, and scalar
			// is the positive root of netCut*s^2 + r*n*s - r*netFill = 0. With r 1, n 0, cut 4 and
			// fill 1 it gives 0.5, so fill becomes 2 and cut 2. Without both cut and fill it stays
			// 1.
			if (netFill > 0 && netCut > 0)
			{
				var wantBalance = DesignParameters.CutFillRatio;
				scalar = 0.5 * (-wantBalance * necessaryChangeToBalance + Math.Sqrt(wantBalance * (wantBalance * necessaryChangeToBalance * necessaryChangeToBalance + 4 * netCut * netFill))) / netCut;
			}

			progressChanged?.Invoke(null, new ProgressChangedEventArgs(89, null));
			// production of elevation grid
			if (!mustUnrotateGrid)
			{
				// Forced drainage takes the full-resolution grid as it is, with no ratio scaling.
				designSurface = outputGrid;
			}
			else
			{
				for (var x = 0; x < nBigX; x++)
				{
					for (var y = 0; y < nBigY; y++)
					{
						if (designSurface[x, y] != nullValue)
						{
							var unrescaledDelta = unscaledDeltas[x, y];
							if (unrescaledDelta > 0)
							{
								designSurface[x, y] += unrescaledDelta / scalar;
							}
							else
							{
								designSurface[x, y] += unrescaledDelta * scalar;
							}
						}
					}
				}
			}
			progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));
			// Remaining depressions are breached with a tiny gradient, then the surface is
			// balanced against the unmodified part clone.
			if (limits.ShouldForceDrainage)
			{
				if (GridHelpers.HasDepressions(designSurface, nullValue, cancellationToken))
				{
					RasterStoreFast breachRaster = new RasterStoreFast
					{
						Grid = designSurface,
						NullValue = nullValue,
						Envelope = gridLayer.Envelope
					};
					ControlPlaneOfBestFit.GilgaiBustingHelpers.BreachDepressions(breachRaster, 0.000000000001, null, default);
					designSurface = breachRaster.Grid;
				}

				designSurface = DesignParameters.BalancingOmniFit.BalanceGrid(part.OriginalPartLayerClone.GridLayer, ref designSurface);
			}

			// The result copies the source grid's georeferencing. Slopes are NaN because the
			// design is not a single plane.
			part.ResultLayer = new ElevationLayerVariables
			{
				DataUnits = "METERS",
				GridLayer = SerializableGridLayerHelpers.Clone(gridLayer, designSurface)
			};
			part.Best = best;
			part.ResultLayer.MapperId = part.SourcePartLayer.MapperId + "_omnifit";
			part.PrimarySlopeAngle = double.NaN;
			part.PrimarySlope = double.NaN;
			part.SecondarySlopeAngle = double.NaN;
			part.SecondarySlope = double.NaN;
			return true;

			// Looks at the 3x3 neighbourhood of the cut/fill and scales its largest fill by
			// maxDelta and largest cut by minDelta. The larger ratio g becomes g*(2-g), so 0.5
			// turns into 0.75, and the result is clamped to 0..1, with NaN becoming 0.
			double GlowAt(int x, int y)
			{
				var lowest = unrotatedCutFill[x, y];
				var highest = lowest;

				void include(double newVal)
				{
					if (newVal == nullValue) { return; }
					if (newVal < lowest) { lowest = newVal; }
					if (newVal > highest) { highest = newVal; }
				}

				var lastX = unrotatedCutFill.GetLength(0) - 1;
				var lastY = unrotatedCutFill.GetLength(1) - 1;
				if (x > 0)
				{
					include(unrotatedCutFill[x - 1, y]);
					if (y > 0) { include(unrotatedCutFill[x - 1, y - 1]); }
					if (y < lastY) { include(unrotatedCutFill[x - 1, y + 1]); }
				}
				if (x < lastX)
				{
					include(unrotatedCutFill[x + 1, y]);
					if (y > 0) { include(unrotatedCutFill[x + 1, y - 1]); }
					if (y < lastY) { include(unrotatedCutFill[x + 1, y + 1]); }
				}
				if (y > 0) { include(unrotatedCutFill[x, y - 1]); }
				if (y < lastY) { include(unrotatedCutFill[x, y + 1]); }

				var glow = Math.Max(highest / maxDelta, lowest / minDelta);
				glow *= 2 - glow;
				if (glow > 1) { glow = 1; }
				else if (glow < 0 || double.IsNaN(glow)) { glow = 0; }
				return glow;
			}

			// Averages the cell with each opposite pair of neighbours (left/right, both diagonals,
			// up/down) where both are valid, up to 9 cells. Pairs that would leave the grid are
			// skipped, and the diagonal bound uses unresizedDetailMask, whose size matches the
			// grid.
			double SmoothAt(int x, int y)
			{
				var sum = outputGrid[x, y];
				var count = 1;

				void includePair(double oneSide, double otherSide)
				{
					if (oneSide != nullValue && otherSide != nullValue)
					{
						sum += oneSide;
						sum += otherSide;
						count += 2;
					}
				}

				if (0 < x && x < nBigX - 1)
				{
					includePair(outputGrid[x - 1, y], outputGrid[x + 1, y]);
					if (0 < y && y < unresizedDetailMask.GetLength(1) - 1)
					{
						includePair(outputGrid[x - 1, y - 1], outputGrid[x + 1, y + 1]);
						includePair(outputGrid[x - 1, y + 1], outputGrid[x + 1, y - 1]);
					}
				}
				if (0 < y && y < nBigY - 1)
				{
					includePair(outputGrid[x, y - 1], outputGrid[x, y + 1]);
				}
				return sum / count;
			}
		}

		/// <summary>
		/// Fits one least-squares plane to the part. A null grid returns false. The fit is balanced
		/// against the clone, and the coefficients set the part's steepest downhill direction and
		/// slope, which are also written back as the slope direction and primary slope with
		/// secondary 0.
		/// </summary>
		private bool planeFitPart(PlaneFitPartInfo part)
		{
			var origPart = part.SourcePartLayer;
			var arr = GridHelpers.CloneGrid(origPart.GridLayer.Grid);
			var nul = origPart.GridLayer.NullValue;
			double[,] resultGrid;
			double[] result;
			resultGrid = FitPlaneToGrid.GetPlaneOfBestFit(arr, out result, nul, _data.BusyStatus.CancellationToken);

			if (resultGrid == null) { return false; }

			var clonedFit = part.OriginalPartLayerClone;

			resultGrid = _designParameters.Balancing.BalanceGrid(clonedFit.GridLayer, ref resultGrid);

			var sframeLayer = new ElevationLayerVariables {
				DataUnits = "METERS",
				GridLayer = new SerializableGridLayer {
					Grid = resultGrid,
					UtmNS = clonedFit.GridLayer.UtmNS,
					UtmZone = clonedFit.GridLayer.UtmZone,
					PixelSize = clonedFit.GridLayer.PixelSize,
					Origin = clonedFit.GridLayer.Origin,
					NullValue = nul
				},
				MapperId = clonedFit.MapperId + "_pbf",
				DisplayName = formatOutputName(_currentFirstDonor)
			};

			// Fewer than 3 coefficients throws; CalculateBestFitAsync resets the busy status and
			// rethrows it.
			if (result.CountIsLesserThan(3))
			{
				throw new InvalidOperationException("An error has occurred while calculating. " + result.Count());
			}

			// The first two coefficients are divided by the pixel size, per cell becoming per
			// distance unit, and the first is negated: 0.02 per cell at pixel size 2 becomes
			// -0.01.
			double[] parameters = new double[3] { (result[0] / sframeLayer.GridLayer.PixelSize) * -1, (result[1] / sframeLayer.GridLayer.PixelSize), result[2] };

			var pp = new CommonLib.HelperCode.PlaneParameters((-1 * (parameters[1])), (-1 * (parameters[0])), 1, parameters[2]);

			part.ResultLayer = sframeLayer;
			// Adding 180 turns the direction of steepest rise into the downhill direction, and the
			// slope is negated to match.
			part.MaximumSlopeAngle = CommonLib.HelperCode.AngleCalcs.AngleAdd(TopoLib.PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(pp), 180);
			part.MaximumSlope = -TopoLib.PlaneCalcs.CalculateMaximumPositivePercentSlope(pp);
			part.PrimarySlopeAngle = double.NaN;
			part.PrimarySlope = double.NaN;
			part.SecondarySlopeAngle = double.NaN;
			part.SecondarySlope = double.NaN;

			_designParameters.SlopeDirection = part.MaximumSlopeAngle;
			_designParameters.PrimaryForcedPercentSlope = part.MaximumSlope;
			_designParameters.SecondaryForcedPercentSlope = 0;

			return true;
		}

		/// <summary>
		/// Trims the name and appends " Design Surface" unless the name already ends with it,
		/// ignoring case. "Paddock 3" becomes "Paddock 3 Design Surface"; null or empty gives
		/// "Design Surface".
		/// </summary>
		private static string formatOutputName(ElevationLayerVariables baseLayer) => formatOutputName(baseLayer?.DisplayName?.Trim());
		private static string formatOutputName(string name)
		{
			if (string.IsNullOrEmpty(name)) { return "Design Surface"; }
			if (!name.EndsWith("Design Surface", StringComparison.CurrentCultureIgnoreCase)) { name += " Design Surface"; }
			return name;
		}

		/// <summary>
		/// Starts the directional fit of the first queued part on the calling thread and turns on
		/// the busy indicator. The part's unmodified clone rides in Tag for balancing, and the
		/// completion event finishes the part and starts the next. The segment length is passed
		/// only when strip lengths are used.
		/// </summary>
		private void createDirectionalPlaneOfBestFit_PLEASE_REFACTOR(double primaryDirection,
													 DirectionalBestFitMethods primaryBestFitMethod, DirectionalBestFitMethods secondaryBestFitMethod,
													 double primaryPercentSlope, double secondaryPercentSlope, bool limitPrimarySlope,
													 double primaryPercentSlopeMin, double primaryPercentSlopeMax, bool limitSecondarySlope,
													 double secondaryPercentSlopeMin, double secondaryPercentSlopeMax,
													 bool secondarySlopeCannotExceedPrimarySlope,
													 bool useStrips, double stripWidth, bool useStripSegments, double stripSegmentLength)
		{
			if (DesignQueue.Count == 0) { return; }

			ProgressChangedEventHandlerExtensions.Report(_data.BusyStatus.ProgressChangedEventHandler, 0, "Processing");

			_data.BusyStatus.ShowBusyIndicator = true;

			var part = DesignQueue[0];
			var origPart = part.SourcePartLayer;

			var cloned = GridHelpers.CloneGrid(origPart.GridLayer.Grid);
			var nul = origPart.GridLayer.NullValue;

			var rows = cloned.GetLength(0);
			var cols = cloned.GetLength(1);

			_elevationGridToDirectionalPlaneOfBestFit = new ElevationGridToDirectionalPlaneOfBestFit(cloned, origPart.GridLayer.Envelope, nul, origPart.GridLayer.PixelSize);
			_elevationGridToDirectionalPlaneOfBestFit.Tag = part.OriginalPartLayerClone;
			_elevationGridToDirectionalPlaneOfBestFit.ProcessingCompletededEvent += elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent;
			if (useStripSegments)
			{
				_elevationGridToDirectionalPlaneOfBestFit.CreateDirectionalPlaneOfBestFitUsingRegression(primaryDirection, primaryBestFitMethod, secondaryBestFitMethod, primaryPercentSlope, secondaryPercentSlope, limitPrimarySlope, primaryPercentSlopeMin, primaryPercentSlopeMax, limitSecondarySlope, secondaryPercentSlopeMin, secondaryPercentSlopeMax,
																								 secondarySlopeCannotExceedPrimarySlope, useStrips, stripWidth,
																								 stripSegmentLength);
			}
			else
			{
				_elevationGridToDirectionalPlaneOfBestFit.CreateDirectionalPlaneOfBestFitUsingRegression(primaryDirection, primaryBestFitMethod, secondaryBestFitMethod, primaryPercentSlope, secondaryPercentSlope, limitPrimarySlope, primaryPercentSlopeMin, primaryPercentSlopeMax, limitSecondarySlope, secondaryPercentSlopeMin, secondaryPercentSlopeMax,
																								 secondarySlopeCannotExceedPrimarySlope, useStrips, stripWidth);
			}
		}

		/// <summary>
		/// Unsubscribes first, so each run has one handler. It balances the result, stores the
		/// slopes, removes the finished part and starts the next, or writes the final slopes back
		/// and shows all results. A null grid leaves the part queued and ends the chain; only the
		/// busy indicator is cleared.
		/// </summary>
		private void elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent(ElevationGridToDirectionalPlaneOfBestFit sender)
		{
			_elevationGridToDirectionalPlaneOfBestFit.ProcessingCompletededEvent -= elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent;

			var result = _elevationGridToDirectionalPlaneOfBestFit.DirectionalPlaneOfBestFitGrid;
			if (result != null)
			{
				var clonedFit = _elevationGridToDirectionalPlaneOfBestFit.Tag as ElevationLayerVariables;

				result = _designParameters.Balancing.BalanceGrid(clonedFit.GridLayer, ref result);

				var layer = new ElevationLayerVariables { DataUnits = "METERS" };
				layer.GridLayer = new SerializableGridLayer {
					Grid = result,
					UtmNS = clonedFit.GridLayer.UtmNS,
					UtmZone = clonedFit.GridLayer.UtmZone,
					PixelSize = clonedFit.GridLayer.PixelSize,
					Origin = clonedFit.GridLayer.Origin,
					NullValue = clonedFit.GridLayer.NullValue
				};
				layer.MapperId = clonedFit.MapperId + "_pbf";
				layer.DisplayName = formatOutputName(_currentFirstDonor);

				// Plane Normalize
				double primaryDirPerpendicular = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection + 90;
				// Perpendicular direction wrapped into 0..360: 300 + 90 gives 30.
				if (primaryDirPerpendicular >= 360) { primaryDirPerpendicular = primaryDirPerpendicular - 360; }

				// Builds a plane through three points: the origin at height 0, and 100 units along
				// the primary and perpendicular directions at heights equal to their percent
				// slopes, since a percent is a rise per 100 units. Its steepest direction and
				// slope replace the separate values; 2% primary and 0% secondary give 2% along the
				// primary direction.
				Point origin = new Point(0d, 0d);
				Point pointPrimaryNormalized = CommonLib.HelperCode.GeoCalcs.MovePoint(origin, _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection, 100);
				Point pointSecondaryNormalized = CommonLib.HelperCode.GeoCalcs.MovePoint(origin, primaryDirPerpendicular, 100);
				double originElevation = 0;
				double pointPrimaryFarElevation = originElevation + _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
				double pointSecondaryFarElevation = originElevation + _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;

				var primaryDirCorrected = TopoLib.PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(
						TopoLib.PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(origin, pointPrimaryNormalized, pointSecondaryNormalized,
																					 originElevation, pointPrimaryFarElevation, pointSecondaryFarElevation));
				if (primaryDirCorrected < 0) { primaryDirCorrected = primaryDirCorrected + 360; }
				if (primaryDirCorrected > 360) { primaryDirCorrected = primaryDirCorrected - 360; }

				var primaryPercentSlopeCorrected = Math.Abs(
						TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(
								TopoLib.PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(origin, pointPrimaryNormalized, pointSecondaryNormalized,
																							 originElevation, pointPrimaryFarElevation, pointSecondaryFarElevation),
								primaryDirCorrected));

				PlaneFitPartInfo partInfo = DesignQueue[0];
				partInfo.ResultLayer = layer;
				var dps = _designParameters;
				// Per-direction and maximum slopes are recorded only without strips.
				if (!dps.UseStrips)
				{
					partInfo.PrimarySlopeAngle = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
					partInfo.PrimarySlope = _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
					partInfo.SecondarySlopeAngle = primaryDirPerpendicular;
					partInfo.SecondarySlope = _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;
					partInfo.MaximumSlopeAngle = primaryDirCorrected;
					partInfo.MaximumSlope = primaryPercentSlopeCorrected;
				}

				PartResultList.Add(partInfo);
				DesignQueue.RemoveAt(0);

				if (DesignQueue.Count > 0)
				{
					var g = 1;
					createDirectionalPlaneOfBestFit_PLEASE_REFACTOR(dps.SlopeDirection,
													 dps.PrimaryBestFitMethod, dps.SecondaryBestFitMethod,
													 dps.PrimaryForcedPercentSlope / g, dps.SecondaryForcedPercentSlope / g, dps.LimitPrimarySlope,
													 dps.PrimaryForcedPercentSlopeMin / g, dps.PrimaryForcedPercentSlopeMax / g, dps.LimitSecondarySlope,
													 dps.SecondaryForcedPercentSlopeMin / g, dps.SecondaryForcedPercentSlopeMax / g,
													 dps.SecondarySlopeCannotExceedPrimarySlope,
													 dps.UseStrips, dps.PlaneStripWidth, dps.UseStripLengths, dps.PlaneStripLength);
				}
				else
				{
					// After the last part, the last part's fitted direction and slopes become the
					// design parameters before all results are shown.
					dps.SlopeDirection = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
					dps.PrimaryForcedPercentSlope = 1.0 * _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
					dps.SecondaryForcedPercentSlope = 1.0 * _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;

					outputFitResult(PartResultList, _currentFitOperation);
				}
			}

			// Cleared after each part, including between the parts of a multi-part run.
			Layer.BusyStatus.ShowBusyIndicator = false;
		}

		/// <summary>
		/// Fits directional strips to one part. A preliminary pass runs across the slope direction
		/// within plus or minus |SlopeMinimum|, replaces the source grid and then runs the normal
		/// pass. With sequential adjustment on, each pass turns the direction by Interval and feeds
		/// its result to the next, so start 0, interval 30 and count 3 give passes at 0, 30 and 60.
		/// </summary>
		internal bool multiFitPart(PlaneFitPartInfo part, StripParameters stripParameters, bool preliminary = false)
		{
			var layer = part.SourcePartLayer;
			var dps = _designParameters;

			var cloned = GridHelpers.CloneGrid(layer.GridLayer.Grid);
			var nul = layer.GridLayer.NullValue;

			ProgressChangedEventHandlerExtensions.Report(_data.BusyStatus.ProgressChangedEventHandler, 0, "Processing");

			var dir = preliminary ? AngleCalcs.AngleAdd(stripParameters.SlopeDirection, 90) : stripParameters.SlopeDirection;
			if (!preliminary && dps.SequentialAdjustment != null && dps.SequentialAdjustment.IsEnabled)
				dir = AngleCalcs.AngleAdd(dps.SequentialAdjustment.StartDirection, dps.SequentialAdjustment.Interval * dps.SequentialAdjustment.CountCurrent);
			var minSlope = preliminary ? -1 * Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMinimum;
			var maxSlope = preliminary ? Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMaximum;
			var multiplier = 1;

			double fractionStripsComplete;
			// Progress arrives on the worker thread and is marshalled to the UI thread before it
			// updates the busy indicator.
			ProgressChangedEventHandler progressChangedEvent = (s, e) => {
				DispatcherHelper.RunOnUI(new Action(() =>
				{
					_data.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
				}), DispatcherPriority.Send);
			};

			var result = ElevationGridToDirectionalStripsOfBestFit.CreateDirectionalStripsOfBestFit(cloned, layer.GridLayer.Envelope, nul, layer.GridLayer.PixelSize,
																		   dir, stripParameters.StripWidth, stripParameters.DirectionalBestFitMethod, out bool constraintEnforced, out fractionStripsComplete, 0.0, minSlope / multiplier,
																		   maxSlope / multiplier, stripParameters.SectionLength, dps.CalculateOnlyCutsForMinMaxSlope,
																		   dps.CalculateStripCrossSlopeFits, stripParameters.TargetCutFillRatio,
																		   stripParameters.StartElevationConstraint, stripParameters.EndElevationConstraint,
																		   progressChangedEvent, _data.BusyStatus.CancellationToken);

			// When some strips were too constrained, cells the fit left null but the original had
			// are given the original elevation and marked 1 in a red half-opaque layer. That layer
			// and its message are stored for outputFitResult rather than added here.
			if (constraintEnforced)
			{
				#region Create warning layer
				var layerGrid = layer.GridLayer.Grid;
				var rows = layerGrid.GetLength(0);
				var cols = layerGrid.GetLength(1);
				var highlightingGrid = GridHelpers.InitializeGridWithValue(rows, cols, nul);

				for (var x = 0; x < rows; x++)
				{
					for (var y = 0; y < cols; y++)
					{
						// If the cell wasn't filled into by the strip fit, mark it as highlighted but use the original elevation
						if (result.DirectionalStripsOfBestFitGrid[x, y] == nul && layerGrid[x, y] != nul)
						{
							highlightingGrid[x, y] = 1;
							result.DirectionalStripsOfBestFitGrid[x, y] = layerGrid[x, y];
						}
					}
				}

				var highlightingGridLayer = SerializableGridLayerHelpers.Clone(layer.GridLayer, highlightingGrid);
				var highlightLayer = new ElevationLayerVariables(false, 100, highlightingGridLayer) { DataUnits = "METERS" };
				highlightLayer.SourceColorTableList = MapLib.ColorTablesLib.CreateSingleColourColorTableList(System.Windows.Media.Colors.Red);
				highlightLayer.Name = TEMP_WARNING_OVERLAY_NAME;
				highlightLayer.DisplayName = WARNING_OVERLAY_NAME;
				highlightLayer.SurfaceType = SurfaceType.HighlightingLayer;
				highlightLayer.IsTemporaryLayer = true;
				highlightLayer.Opacity = 50;

				_warningLayerParameters = Tuple.Create(highlightLayer, _existingWarningLayer, 0, true, (SerializableGridLayer)null);
				// The share shown is the unfitted fraction: 0.875 of strips complete gives 12.5%.
				_warningPrompt = () => MessageBox.Show(_controlWindow ?? ParentWindow,
									 string.Format("Some strips in the Multi-Fit were too constrained ({0:F1}%)." +
												   "\nTry allowing a wider range of slopes.", (100 - 100 * fractionStripsComplete)) +
									 "\n\nValid strips are shown.",
									 "Multi-Fit incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
				#endregion
			}

			// The preliminary result replaces the source grid, and the normal pass then runs with
			// LastSeenStripParameters.
			if (preliminary)
			{
				if (result.DirectionalStripsOfBestFitGrid != null)
				{
					part.SourcePartLayer.GridLayer.Grid = result.DirectionalStripsOfBestFitGrid;
					return multiFitPart(part, LastSeenStripParameters, false);
				}
				return false;
			}

			if (dps.SequentialAdjustment != null && dps.SequentialAdjustment.IsEnabled)
			{
				// Re-runs until CountCurrent reaches Count - 1, each time on the previous pass's
				// result.
				if (dps.SequentialAdjustment.CountCurrent < dps.SequentialAdjustment.Count - 1 && result.DirectionalStripsOfBestFitGrid != null)
				{
					layer.GridLayer.Grid = result.DirectionalStripsOfBestFitGrid;
					dps.SequentialAdjustment.CountCurrent++;
					return multiFitPart(part, LastSeenStripParameters, false);
				}
			}

			// A null grid returns false; an empty one is only logged and still produces a layer.
			if (result.DirectionalStripsOfBestFitGrid == null) { return false; }

			var resultGrid = result.DirectionalStripsOfBestFitGrid;
			if (resultGrid.Length == 0) { CommonLib.Telemetry.Info("createStripsOfConstrainedSlope_Completed_resultGrind is empty"); }

			var clonedFit = part.OriginalPartLayerClone;

			resultGrid = dps.Balancing.BalanceGrid(clonedFit.GridLayer, ref resultGrid);

			var sframeLayer = new ElevationLayerVariables { DataUnits = "METERS" };
			sframeLayer.GridLayer = new SerializableGridLayer {
				Grid = resultGrid,
				UtmNS = clonedFit.GridLayer.UtmNS,
				UtmZone = clonedFit.GridLayer.UtmZone,
				PixelSize = clonedFit.GridLayer.PixelSize,
				Origin = clonedFit.GridLayer.Origin,
				NullValue = clonedFit.GridLayer.NullValue
			};
			sframeLayer.MapperId = clonedFit.MapperId + "_multifit";
			sframeLayer.DisplayName = formatOutputName(_currentFirstDonor);
			part.ResultLayer = sframeLayer;
			return true;
		}

		/// <summary>
		/// Set by CalculateBestFitAsync for Multi-Fit and read by multiFitPart's repeated passes.
		/// </summary>
		public StripParameters LastSeenStripParameters { get; set; }
		/// <summary>
		/// Smooths the current grid with the primary strength along and the secondary strength
		/// across the slope, or the primary strength both ways when directional smoothing is off.
		/// The angle passed is 90 minus the slope direction, wrapped to 0..360, so 120 gives 330.
		/// The result is balanced, and its metadata comes from the unmodified clone.
		/// </summary>
		private bool smoothPart(PlaneFitPartInfo part)
		{
			var layer = part.SourcePartLayer;
			var gridLayer = part.OriginalPartLayerClone.GridLayer;
			var dps = _designParameters;
			var primaryStrength = dps.PrimarySmoothingStrength;
			var secondaryStrength = dps.UseDirectionalSmoothing ? dps.SecondarySmoothingStrength : primaryStrength;
			var result = SurfaceLib.HelperCode.PlanarSmoothing.SmoothField(GridHelpers.CloneGrid(layer.GridLayer.Grid),
																		   gridLayer.NullValue,
																		   gridLayer.PixelSize,
																		   CommonLib.HelperCode.AngleCalcs.NormalizeAngle0To360(90 - dps.SlopeDirection),
																		   primaryStrength,
																		   secondaryStrength,
																		   Layer.BusyStatus.CancellationToken);
			result = _designParameters.Balancing.BalanceGrid(gridLayer, ref result);
			var sframeLayer = new ElevationLayerVariables { DataUnits = "METERS" };
			sframeLayer.GridLayer = new SerializableGridLayer {
				Grid = result,
				UtmNS = gridLayer.UtmNS,
				UtmZone = gridLayer.UtmZone,
				PixelSize = gridLayer.PixelSize,
				Origin = gridLayer.Origin,
				NullValue = gridLayer.NullValue
			};
			sframeLayer.MapperId = layer.MapperId + "_smoothed";
			sframeLayer.DisplayName = formatOutputName(_currentFirstDonor);
			part.ResultLayer = sframeLayer;
			part.PrimarySlopeAngle = double.NaN;
			part.PrimarySlope = double.NaN;
			part.SecondarySlopeAngle = double.NaN;
			part.SecondarySlope = double.NaN;
			part.MaximumSlopeAngle = double.NaN;
			part.MaximumSlope = double.NaN;

			return true;
		}

		/// <summary>
		/// Copies the part's grid with balancing applied, so the design starts equal to the ground
		/// apart from the balancing shift.
		/// </summary>
		private bool duplicatePart(PlaneFitPartInfo part)
		{
			var layer = cloneElevationLayerVariables(part.SourcePartLayer, _designParameters.Balancing);
			layer.DisplayName = formatOutputName(_currentFirstDonor);
			layer.MapperId = part.SourcePartLayer.MapperId + "_duplicate";
			part.ResultLayer = layer;
			part.PrimarySlopeAngle = double.NaN;
			part.PrimarySlope = double.NaN;
			part.SecondarySlopeAngle = double.NaN;
			part.SecondarySlope = double.NaN;
			part.MaximumSlopeAngle = double.NaN;
			part.MaximumSlope = double.NaN;
			return true;
		}

		/// <summary>
		/// Balancing compares the clone against the layer's own grid and writes into the clone; the
		/// copy keeps the source's georeferencing and surface type.
		/// </summary>
		private static ElevationLayerVariables cloneElevationLayerVariables(ElevationLayerVariables layer, CommonWindows.HelperCode.DirtBalancingOptions balance)
		{
			var clonedGrid = GridHelpers.CloneGrid(layer.GridLayer.Grid);
			var nullValue = layer.GridLayer.NullValue;
			var resultGrid = clonedGrid;
			balance.BalanceGrid(layer.GridLayer.Grid, ref resultGrid, nullValue, layer.GridLayer.PixelSize);
			var e2 = new ElevationLayerVariables {
				DataUnits = "METERS",
				GridLayer = new SerializableGridLayer {
					Grid = resultGrid,
					UtmNS = layer.GridLayer.UtmNS,
					UtmZone = layer.GridLayer.UtmZone,
					PixelSize = layer.GridLayer.PixelSize,
					Origin = layer.GridLayer.Origin,
					NullValue = layer.GridLayer.NullValue
				},
				SurfaceType = layer.SurfaceType
			};
			return e2;
		}

		/// <summary>
		/// Clears every fit-info tab except the first. A single part is shown directly. Several
		/// parts are merged into one layer spanning all of their envelopes, with one tab per part
		/// titled from its region or boundary, else "Subregion n" for up to six parts or just the
		/// number beyond that.
		/// </summary>
		private void outputFitResult(List<PlaneFitPartInfo> bestFitPartLayers, SurfaceOperation operation)
		{
			var tab = _controlWindow?.tabcontrolFitInfo;
			while (tab?.Items.Count > 1) { tab.Items.RemoveAt(tab.Items.Count - 1); }

			if (bestFitPartLayers.Count == 1)
			{
				if (_designParameters.SurfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit)
				{
					var result = bestFitPartLayers[0].ResultLayer;
					// An empty Multi-Fit result shows a warning and stops; no layer is added.
					if (result != null && result.GridLayer.Stats.Count == 0)
					{
						MessageBoxHelper.ShowNonblocking("No valid elevations were produced. Try changing the parameters (e.g. increasing Plane strip width, or Section length) and run again.",
										   "Multi-Fit Design Issue", MessageBoxButton.OK, MessageBoxImage.Warning);
						return;
					}
				}

				if (operation != SurfaceOperation.Clear)
				{
					// Merging into an existing design adds a "Last Fit" tab; otherwise the part's
					// stats replace the first tab as "Design Surface". A Clear adds no part tab.
					if (getCurrentDesignSurface() != null && operation == SurfaceOperation.Merge)
					{
						string title = getPartTitle(bestFitPartLayers[0]);
						string headerToUse = title != null ? "Last Fit (" + title + ")" : "Last Fit";
						addFitInfo(bestFitPartLayers[0], headerToUse, false, bestFitPartLayers[0]);
					}
					else
					{
						addFitInfo(bestFitPartLayers[0], "Design Surface", true, bestFitPartLayers[0]);
					}
				}
				outputFitResult(bestFitPartLayers[0].ResultLayer, operation, showFinalStats: false);
				return;
			}

			var minX = double.MaxValue;
			var maxX = double.MinValue;
			var minY = double.MaxValue;
			var maxY = double.MinValue;
			foreach (var part in bestFitPartLayers)
			{
				var env = part.ResultLayer.GridLayer.Envelope;
				if (env.X < minX) { minX = env.X; }
				if (env.Y < minY) { minY = env.Y; }
				if (env.X + env.Width > maxX) { maxX = env.X + env.Width; }
				if (env.Y + env.Height > maxY) { maxY = env.Y + env.Height; }
			}
			var gridLayer = bestFitPartLayers[0].SourcePartLayer.GridLayer;
			var newEnv = new Rect(minX, minY, maxX - minX, maxY - minY);
			var serGridLayer = ElevationLayerVariables.CreateSerializableGridLayer(gridLayer, newEnv);

			var mergedFitInfo = new ElevationLayerVariables(false, 100, serGridLayer) { DataUnits = "Meters" };
			mergedFitInfo.DisplayName = formatOutputName(bestFitPartLayers[0].ResultLayer);
			var partNo = 1;
			var nText = bestFitPartLayers.Count <= 6 ? "Subregion " : "";
			foreach (var part in bestFitPartLayers)
			{
				string title = getPartTitle(part) ?? nText + partNo.ToString();
				if (operation != SurfaceOperation.Clear) { addFitInfo(part, title, false, part); }

				ElevationLayerVariables.MergeGrids(part.ResultLayer, mergedFitInfo);
				partNo++;
			}
			CommonLib.Telemetry.Obsolete_TrackFeature(TOOL_NAME, "Previewed", _designParameters.SurfaceDesignTypeMode.ToString(), "Window", DateTime.UtcNow - _started);
			outputFitResult(mergedFitInfo, operation, showFinalStats: true);
		}
		/// <summary>
		/// Marks the layer as a temporary design and adds it through LayerAddDesignElevation,
		/// together with any design already recorded for the selected boundary and the operation
		/// code. It then adds any pending warning layer, forgets a design the Clear removed, moves
		/// the indicator to the apply location, refreshes the summary tab and redraws the cut/fill
		/// preview.
		/// </summary>
		private void outputFitResult(ElevationLayerVariables bestFitLayer, SurfaceOperation operation, bool showFinalStats)
		{
			bestFitLayer.SurfaceType = SurfaceType.Design;
			bestFitLayer.IsTemporaryLayer = true;

			BoundaryLayerVariables selectedBoundary = _data.SelectedBoundary;
			if (selectedBoundary == null) { return; }
			bool isMerge = false;
			var deletedDesignSurface = getCurrentDesignSurface();
			// No design yet for this boundary: a Clear has nothing to act on, otherwise the new
			// layer is recorded as the boundary's design. With an existing design, that design
			// stays active and Merge or Clear counts as a merge.
			if (deletedDesignSurface == null)
			{
				if (operation == SurfaceOperation.Clear)
				{
					Beeper.Beep(470, 200);
					MessageBox.Show("No design surface exists at this location.", "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				_createdDesignSurfaces.Add(bestFitLayer);
				_designSurfaces[selectedBoundary] = bestFitLayer;
				_activeDesignSurface = bestFitLayer;

				_data.ElevationLayers = _createdDesignSurfaces;
			}
			else
			{
				_activeDesignSurface = deletedDesignSurface;
				isMerge = operation != SurfaceOperation.New;
			}

			LayerAddDesignElevation.Execute(Tuple.Create(bestFitLayer, deletedDesignSurface, (int)operation, true, null as SerializableGridLayer), MapControl);
			if (_warningLayerParameters != null)
			{
				LayerAddDesignElevation.Execute(_warningLayerParameters, MapControl);
				// The warning layer already shown takes the new warning's grid; otherwise the new one is added.
				if (_existingWarningLayer == null || !_data.Elevations.Contains(_existingWarningLayer))
					_existingWarningLayer = _warningLayerParameters.Item1;
				// Cleared once used, so the layer and message apply to this result only.
				_warningLayerParameters = null;

				_warningPrompt?.Invoke();
				_warningPrompt = null;
			}

			var layersDeleted = false;
			// A Clear that removed the design from the map also removes it from both lookups.
			if (operation == SurfaceOperation.Clear && !_data.Elevations.Contains(_activeDesignSurface))
			{
				_createdDesignSurfaces.Remove(_activeDesignSurface);
				_designSurfaces.Remove(selectedBoundary);

				_activeDesignSurface = null;

				layersDeleted = true;
			}
			_data.HaveActiveDesignSurface = _activeDesignSurface != null;

			if (_data.ReferenceLineLength == 0)
			{
				var l = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height);
				_data.ReferenceLineLength = l / 4;
			}

			// Changing BasePointUtm triggers OnLayerPropertyChanged, which redraws the slope
			// indicator at the apply location.
			_data.BasePointUtm = _fitApplyLocation;

			if (layersDeleted)
			{
				_controlWindow.tabcontrolFitInfo.Visibility = Visibility.Collapsed;
			}
			else
			{
				// The summary of the whole active design replaces the first tab after a merge or a
				// multi-part result.
				if (isMerge || showFinalStats)
				{
					addFitInfo(_activeDesignSurface, "Design Surface", true, null);
				}
				_controlWindow.tabcontrolFitInfo.Visibility = Visibility.Visible;
			}

			ShowCutFillSurface();
		}

		/// <summary>
		/// Title of a part: the overlay area title for a region part, else the region's name, else
		/// the boundary's name, else null.
		/// </summary>
		private string getPartTitle(PlaneFitPartInfo partInfo)
		{
			string title = null;
			if (partInfo.RegionPart != null)
			{
				var regionPoints = partInfo.RegionLayer.GetRegionPolygonPoints(partInfo.RegionPart);
				title = PointOverlay.FindAreaTitle(_data.Overlays.Cast<LayerVariables>().ToList(), regionPoints);
			}
			else if (partInfo.RegionLayer != null)
			{
				title = partInfo.RegionLayer.DisplayName;
			}
			else if (partInfo.BoundaryLayer != null)
			{
				title = partInfo.BoundaryLayer.DisplayName;
			}

			return title;
		}
		/// <summary>
		/// Design surface recorded for the selected boundary, or null when there is none or nothing
		/// is selected.
		/// </summary>
		private ElevationLayerVariables getCurrentDesignSurface()
		{
			ElevationLayerVariables designedSurface = null;
			if (_data?.SelectedBoundary != null)
			{
				_designSurfaces.TryGetValue(_data.SelectedBoundary, out designedSurface);
			}
			return designedSurface;
		}
		/// <summary>
		/// Tab text for one part: its cut/fill and slope figures against its unmodified clone.
		/// </summary>
		private void addFitInfo(PlaneFitPartInfo fitInfo, string tabHeader, bool insertAtStart, object tag)
		{
			string fitInformation = calculatePlaneFitInfo(fitInfo);
			addFitInfo(fitInformation, tabHeader, insertAtStart, tag);
		}

		/// <summary>
		/// Tab text for a whole design surface, measured against all current source surfaces.
		/// </summary>
		private void addFitInfo(ElevationLayerVariables fitLayer, string tabHeader, bool insertAtStart, object tag)
		{
			var sourceLayers = getSourceElevationLayers(_data.Elevations);
			string fitInformation = calculatePlaneFitInfo(fitLayer, sourceLayers);
			addFitInfo(fitInformation, tabHeader, insertAtStart, tag);
		}

		/// <summary>
		/// With insertAtStart, the first tab's text and header are replaced but its Tag is kept;
		/// otherwise a new read-only tab is appended, and its Tag is read back by
		/// OnTabSelectionChanged.
		/// </summary>
		private void addFitInfo(string text, string tabHeader, bool insertAtStart, object tag)
		{
			if (_controlWindow == null) { return; }

			if (insertAtStart && _controlWindow.tabcontrolFitInfo.Items.Count > 0)
			{
				var tab = _controlWindow.tabcontrolFitInfo.Items[0] as TabItem;
				(tab.Content as TextBox).Text = text;
				tab.Header = tabHeader;
			}
			else
			{
				var textBox = new TextBox {
					MaxHeight = 200,
					IsReadOnly = true,
					Padding = new Thickness(5, 7, 5, 7),
					HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
					VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
					FontFamily = new FontFamily("Courier New"),
					TextWrapping = TextWrapping.Wrap,
					Text = text
				};
				var tab = new TabItem { Header = tabHeader, Content = textBox, Tag = tag };
				_controlWindow.tabcontrolFitInfo.Items.Add(tab);
			}
		}

		/// <summary>
		/// Difference of the result from the unmodified clone gives cut/fill and changed-area
		/// figures using the effective balancing, followed by the slope figures. It returns "No
		/// Design" when there is no result, the result has no valid cells, or no difference layer.
		/// The trims drop one trailing line break.
		/// </summary>
		private string calculatePlaneFitInfo(PlaneFitPartInfo fitLayerInfo)
		{
			var sourceLayer = fitLayerInfo.OriginalPartLayerClone;
			var resultLayer = fitLayerInfo?.ResultLayer;
			if (resultLayer == null || resultLayer.GridLayer.Stats.Count == 0) { return "No Design"; }

			var differenceLayer = ElevationLayerVariables.CreateDifferenceLayer(new ElevationLayerVariables[] { resultLayer }, new ElevationLayerVariables[] { sourceLayer }, out SerializableGridLayer changlessMask);
			if (differenceLayer == null) { return "No Design"; }

			var compactionRatio = _designParameters.BalancingEffective.CompactionRatioEffective;
			var importExportCubicMeters = _designParameters.BalancingEffective.ImportExportCubicMetersEffective;
			var differenceText = ElevationLayerVariables.CalculateCutFillStats(differenceLayer.GridLayer, compactionRatio, importExportCubicMeters);
			string changlessCalculationText = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(changlessMask, resultLayer.GridLayer);

			var slopeText = ElevationLayerVariables.FormatSlopeStats(fitLayerInfo.PrimarySlopeAngle,
																	 fitLayerInfo.PrimarySlope,
																	 fitLayerInfo.SecondarySlopeAngle,
																	 fitLayerInfo.SecondarySlope,
																	 fitLayerInfo.MaximumSlopeAngle,
																	 fitLayerInfo.MaximumSlope);

			var sb = new StringBuilder();
			sb.AppendLine(differenceText);
			sb.AppendLine(changlessCalculationText);
			sb.Append(slopeText);

			var outStr = sb.ToString().TrimEnd('\n').TrimEnd('\r');
			return outStr;
		}

		/// <summary>
		/// Unlike the per-part version, this uses Balancing rather than BalancingEffective and adds
		/// no slope figures.
		/// </summary>
		private string calculatePlaneFitInfo(ElevationLayerVariables fitLayer, List<ElevationLayerVariables> sourceLayers)
		{
			var differenceLayer = ElevationLayerVariables.CreateDifferenceLayer(new List<ElevationLayerVariables>() { fitLayer },
																		  sourceLayers,
																		  out SerializableGridLayer changlessMask);

			var compactionRatio = _designParameters.Balancing.CompactionRatioEffective;
			var importExportCubicMeters = _designParameters.Balancing.ImportExportCubicMetersEffective;
			var differenceText = ElevationLayerVariables.CalculateCutFillStats(differenceLayer.GridLayer, compactionRatio, importExportCubicMeters);
			string changlessCalculationText = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(changlessMask, fitLayer.GridLayer);

			var sb = new StringBuilder();
			sb.AppendLine(differenceText);
			sb.Append(changlessCalculationText);

			var outStr = sb.ToString().TrimEnd('\n').TrimEnd('\r');
			return outStr;
		}

		/// <summary>
		/// Removes the active design from the map if it is still there, then from both lookups, and
		/// refreshes the indicator.
		/// </summary>
		public void DeleteCurrentDesignSurface()
		{
			if (_activeDesignSurface == null) { return; }

			var index = _data.Elevations.IndexOf(_activeDesignSurface);
			if (index >= 0)
			{
				var tuple = Tuple.Create(_data.Elevations, index);
				LayerDelete.Execute(tuple, MapControl);
			}

			_createdDesignSurfaces.Remove(_activeDesignSurface);
			if (_data.SelectedBoundary != null) { _designSurfaces.Remove(_data.SelectedBoundary); }
			_activeDesignSurface = null;
			_data.ElevationLayers = _createdDesignSurfaces;

			updateSlopeIndicator();
		}

		/// <summary>
		/// Deletes every created design in one command and empties both lookups.
		/// </summary>
		public void DeleteDesignedSurfaces()
		{
			if (_createdDesignSurfaces.Count == 0) { return; }

			var layers = _createdDesignSurfaces.Cast<LayerVariables>().ToList();
			var tuple = Tuple.Create(_data.Elevations, layers);
			LayersDelete.Execute(tuple, MapControl);

			_createdDesignSurfaces.Clear();
			_designSurfaces.Clear();
			_activeDesignSurface = null;
			_data.ElevationLayers = _createdDesignSurfaces;

			updateSlopeIndicator();
		}

		/// <summary>
		/// Clears the temporary flag on every created design; the editor still tracks them.
		/// </summary>
		public void UnmarkDesignedSurfaces()
		{
			foreach (var elevationLayer in _createdDesignSurfaces)
			{
				elevationLayer.IsTemporaryLayer = false;
			}
		}

		private void setImportExport(List<PlaneFitPartInfo> fitParts, double importExport)
		{
			if (fitParts == null || fitParts.Count == 0) { return; }

			foreach (var part in fitParts)
			{
				var layerOriginal = part.OriginalPartLayerClone.GridLayer;
				var layerResult = part.ResultLayer.GridLayer;

				GridHelpers.SetImportExport(importExport, layerResult, layerOriginal);
			}
		}

		/// <summary>
		/// A tag that is not a part, as on the summary tab, clears the highlight; a region part
		/// takes precedence over its boundary.
		/// </summary>
		public void OnTabSelectionChanged(object tabTag)
		{
			var partInfo = tabTag as PlaneFitPartInfo;
			if (partInfo == null) { indicateFitPart(null, null); return; }

			GeometryLayerVariables layer = partInfo.BoundaryLayer;
			RegionPolygon part = null;
			if (partInfo.RegionLayer != null)
			{
				layer = partInfo.RegionLayer;
				part = partInfo.RegionPart;
			}


			indicateFitPart(layer, part);
		}

		/// <summary>
		/// The old preview is always removed first, so turning ShowCutFillSurface off clears it. A
		/// new one is drawn from the active design against the source surfaces when both exist and
		/// the design has valid cells.
		/// </summary>
		public void ShowCutFillSurface()
		{
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);

			if (!_data.ShowCutFillSurface) { return; }

			if (_activeDesignSurface == null) { return; }

			var designSurface = new List<ElevationLayerVariables>() { _activeDesignSurface };
			var originalSurfaces = getSourceElevationLayers(_data.Elevations);

			if (originalSurfaces.Count == 0) { return; }

			var cutFillLayer = ElevationLayerVariables.CreateDifferenceLayer(designSurface, originalSurfaces, out SerializableGridLayer changlessMask);
			if (designSurface.Sum(elv => elv.GridLayer.Stats.Count) <= 0 || cutFillLayer == null) { return; }

			var cutFillBitmap = ElevationLayerVariables.CreateDifferenceBitmap(cutFillLayer);

			MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, cutFillLayer.GridLayer.Envelope, cutFillBitmap);
		}

		public void DeleteCutFillSurface()
		{
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
		}

		/// <summary>
		/// Deletes the warning layer from the map and forgets it, so the next warning is added
		/// fresh.
		/// </summary>
		internal void DeleteWarningLayer()
		{
			if (_existingWarningLayer != null)
			{
				var tuple = Tuple.Create(_data.Elevations, new List<LayerVariables>() { _existingWarningLayer });
				LayersDelete.Execute(tuple, MapControl);
				_existingWarningLayer = null;
			}
		}
	}
}
