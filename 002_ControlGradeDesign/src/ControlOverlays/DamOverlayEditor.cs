using CommonLib.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using static ControlOverlays.Commands;
using ControlOverlays.Models;
using MapLib;
using MapLib.Design_Tools;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CommonLib;
using CommonWindows.HelperCode;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using ControlGradeDesign.HelperCode;
namespace ControlOverlays {
	/// <summary>
	/// Map editor for a DamOverlay layer: it owns the drawn shapes and draggable handles, and the
	/// background design run whose results it writes back onto the layer.
	/// </summary>
	public class DamOverlayEditor : OverlayEditor {		
		public const string TEMP_DESIGN_FIT_SURFACE_NAME = "Temporary Best Fit Surface";
		public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
		/// <summary>
		/// Set when a mouse-down was fully handled (vertex insert or delete) so the matching
		/// mouse-up does not run the drag-finish logic.
		/// </summary>
		private bool _ignoreNodeMouseUp;
		/// <summary>
		/// The temporary design surface now shown on the map; showPreviewLayer removes the previous
		/// one by name before creating the next.
		/// </summary>
		public ElevationLayerVariables ActiveDesignSurface;
		/// <summary>
		/// Watches nested property changes on the current SweepLine so profile edits can redraw and
		/// reschedule the design.
		/// </summary>
		NotifyPropertyChangedRecursive<SweepLine> _recursiveListener;
		/// <summary>
		/// Created disabled; a design-relevant change starts it, and its tick runs one design pass
		/// and stops it, so changes made while it is running lead to a single run.
		/// </summary>
		readonly DispatcherTimer _scheduleAutoUpdate;
		public DamOverlayEditor(MapControl mapper, DamOverlay layer) : this(mapper, layer, null) { }
		/// <summary>
		/// Backing fields for the lazily created shape and node lists below; each is built on first
		/// use.
		/// </summary>
		NodeList _nodes_;
		NodeList _draggableNodes_;
		NodeList _profileLocationNodes_;
		PolygonList _damShapes_;
		LineList _measurementShapes_;
		TextList _measurementTexts_;
		TextList _areaTexts_;
		ShapeList _angleShapes_;
		TextList _angleTexts_;
		/// <summary>
		/// Every design surface this editor has added, temporary or made permanent, so they can be
		/// deleted or restored later.
		/// </summary>
		readonly List<LayerVariables> _createdDesignSurfaces = new List<LayerVariables>();
		/// <summary>
		/// Guide polyline layers added to the overlay collection during design runs, tracked so the
		/// next run or a delete removes exactly these.
		/// </summary>
		readonly List<LayerVariables> _guidelines = new List<LayerVariables>();
		/// <summary>
		/// Sorted water depths and cell area from the last design run; Item1 stays null until a run
		/// has got that far, and the water statistics and chart read it.
		/// </summary>
		private ValueTuple<List<double>, double> _cutsAndFills;
		/// <summary>
		/// Cut and fill totals cached from the last design run, so a compaction ratio change can
		/// rebuild the earthworks text without rerunning the design.
		/// </summary>
		readonly statsPrecursors _dirtStatsInputs = new statsPrecursors();
		/// <summary>
		/// Source for the running water-model refresh; a new refresh cancels the previous one
		/// through it.
		/// </summary>
		CancellationTokenSource _refreshWaterModelCancellationToken;
		
		/// <summary>
		/// Raw volumes and cell counts from one design run; Primed stays false until a run has
		/// filled them in.
		/// </summary>
		class statsPrecursors {
			/// <summary>
			/// Becomes true only after a design run has filled the other fields; before that
			/// ProduceDirtStats yields null.
			/// </summary>
			public bool Primed;
			public double CutM3;
			public double CutPixelCount;
			public double FillM3;
			public double FillPixelCount;
			public double CellArea;
			public double? ImportExportUsed;

			/// <summary>
			/// Converts cell counts to areas by multiplying by CellArea, e.g. CellArea 4 and 250
			/// cut cells give 1000 square metres of cut area, and the total area is the sum of cut
			/// and fill cells times CellArea.
			/// </summary>
			public string ProduceDirtStats(double compactionRatio) {
				return !Primed ? null : ElevationLayerVariables.CompileEarthWorksDetails(compactionRatio, ImportExportUsed, string.Empty, true, CutM3, CellArea * CutPixelCount, FillM3, CellArea * FillPixelCount, CellArea * (CutPixelCount + FillPixelCount));
			}
		}
		
		/// <summary>
		/// Wires three listeners: edit-mode changes redraw, layer property changes mark the design
		/// stale and may schedule a run, and sweep-line changes are forwarded to the recursive
		/// listener.
		/// </summary>
		public DamOverlayEditor(MapControl mapper, DamOverlay layer, DamOverlayEditor parentEditor) :
			base(mapper, layer, parentEditor) {			
			// Draw the nodes for editing
			_draggableNodes.Add(DraggablePointTypes.Square, Colors.Gray, 12, "Click and drag to move whole polygon around");
			// Order matters: the drag handler treats index 0 (the square added just before) as the
			// move-whole-polygon handle and index 1 as the rotate handle.
			_draggableNodes.Add(DraggablePointTypes.Circle, Colors.Gray, 12, "Click and drag to rotate");
			// Half-second delay before an automatic design run after a change.
			_scheduleAutoUpdate = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.5), IsEnabled = false };
			// The task returned by ApplyDamDesignAsync is not awaited here; the timer stops itself
			// after starting the run so it fires once per start.
			_scheduleAutoUpdate.Tick += (s, e) => { ApplyDamDesignAsync(false); _scheduleAutoUpdate.Stop(); };

			// Redraw when the edit mode changes
			PropertyChanged += (s, e) => {
				// Switching between create and edit mode changes which layers and handles exist,
				// so the whole drawing is refreshed.
				if (e.PropertyName == nameof(EditMode)) Update();
			};
			
			// Redraw lines when colors etc change
			SweepLine oldSweepVal = null;
			// Keeps oldSweepVal as the sweep line seen last, and routes design inputs to the stale
			// flag and the auto-update timer.
			Layer.PropertyChanged += (s, e) => {
				switch (e.PropertyName) {
					case nameof(DamOverlay.SweepLine):
						if (oldSweepVal != null) setSweepLinePropertyChange(true);
						oldSweepVal = _data.SweepLine;
						setSweepLinePropertyChange(false);
                        break;
					case nameof(DamOverlay.AutoUpdateChanges):
					case nameof(DamOverlay.DamBottomHeading):
					case nameof(DamOverlay.DamBottomSlope):
					case nameof(DamOverlay.DamBottomCrossSlope):
					case nameof(DamOverlay.DamBottomHeight):
					case nameof(DamOverlay.Balance):
					case nameof(DamOverlay.Vertex):
						// Any of these inputs makes the current design surface out of date; a run
						// is scheduled only with auto-update on and not in the middle of a drag,
						// so dragging doesn't start runs for each step.
						_data.RequiresUpdate = true;
						if (_data.AutoUpdateChanges && !IsDraggingNode) {
							// The timer's Tag records which property started the run.
							_scheduleAutoUpdate.Tag = e.PropertyName;
							_scheduleAutoUpdate.Start();
						}
                        break;
					case nameof(DamOverlay.CompactionRatio):
						// With a volumetric balance the compaction ratio changes the design
						// itself, so it is handled like the other design inputs and jumps to their
						// shared block.
						if (_data.Balance.IsVolumetric) goto case nameof(DamOverlay.AutoUpdateChanges);
						// Otherwise only the earthworks text depends on compaction, so it is
						// rebuilt from the cached totals of the last run.
						_data.EarthWorks = _dirtStatsInputs.ProduceDirtStats(_data.Balance.CompactionRatio);
						// Without water-fill results from a previous run the analysis text can't
						// be built yet.
						if (_cutsAndFills.Item1 == null) break;
						_data.AnalysisInfo = _data.EarthWorks + "\n\n"+_data.CenterlineStats+"\n\n" + calculateWaterDepthStats();
                        break;
					// Freeboard only affects the water statistics and chart, so only the water
					// model is rebuilt from the cached depths.
					case nameof(DamOverlay.FreeBoard):
						refreshWaterModelAsync(_cutsAndFills);
						break;
				}
			};
		}

		/// <summary>
		/// With connect true, makes a recursive listener on the current SweepLine and subscribes
		/// the local handler; with false, detaches the handler from the existing listener if there
		/// is one.
		/// </summary>
		public void setSweepLinePropertyChange(bool connect) {
			void sweepLine_PropertyChangedRecursive(object s, string propertyNames) {
				// Ignore transactions on live nodes
				if (propertyNames.EndsWith("." + nameof(SweepProfile.Points2D))) return;
				// A profile's distance moves its marker along the outline, needing a full redraw;
				// X, node list and count changes only move the profile width markers and rotate
				// handle.
				if (propertyNames.EndsWith("." + nameof(SweepProfile.Distance))) Update();
				else if (propertyNames.EndsWith("." + nameof(Point.X))) 
					drawRotatePointAndProfileWidth();
				else if (propertyNames.EndsWith("." + nameof(SweepProfile.Nodes))) 
					drawRotatePointAndProfileWidth();
				else if (propertyNames.EndsWith(".Count")) 
					drawRotatePointAndProfileWidth();

				// Every other nested change marks the design stale, even when no run is scheduled.
				_data.RequiresUpdate = true;
				// While a design run is in progress (IsApplyingUpdates) changes don't schedule
				// another run, and toggling Lock1To1Aspect or EditSweepProfileNodesDirectly marks
				// the dam stale without starting one.
				if (_data.AutoUpdateChanges && !_data.IsApplyingUpdates && 
				    !propertyNames.EndsWith(".Lock1To1Aspect") &&
				    !propertyNames.EndsWith(".EditSweepProfileNodesDirectly")) {
					_scheduleAutoUpdate.Tag = propertyNames;
					_scheduleAutoUpdate.Start();
				}
			}
			
			if (connect) {
				_recursiveListener = new NotifyPropertyChangedRecursive<SweepLine>(_data.SweepLine);
				_recursiveListener.PropertyChangedRecursive += sweepLine_PropertyChangedRecursive;
			} else if (_recursiveListener != null) {
				_recursiveListener.PropertyChangedRecursive -= sweepLine_PropertyChangedRecursive;
			}
		}
		
		/// <summary>
		/// Vertex node names start with the layer's MapperId, which the drag handler uses to ignore
		/// points of other layers; the other node lists add a suffix so their names differ.
		/// </summary>
		NodeList _nodes { get { return _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId)); } }
		NodeList _draggableNodes { get { return _draggableNodes_ ?? (_draggableNodes_ = new NodeList(Layer.MapperId + "Draggable")); } }
		NodeList _profileLocationNodes { get { return _profileLocationNodes_ ?? (_profileLocationNodes_ = new NodeList(Layer.MapperId + "profiles")); } }
		PolygonList _damShapes { get { return _damShapes_ ?? (_damShapes_ = new PolygonList()); } }
		LineList _measurementShapes { get { return _measurementShapes_ ?? (_measurementShapes_ = new LineList()); } }
		TextList _measurementTexts { get { return _measurementTexts_ ?? (_measurementTexts_ = new TextList()); } }
		TextList _areaTexts { get { return _areaTexts_ ?? (_areaTexts_ = new TextList()); } }
		ShapeList _angleShapes { get { return _angleShapes_ ?? (_angleShapes_ = new ShapeList()); } }
		TextList _angleTexts { get { return _angleTexts_ ?? (_angleTexts_ = new TextList()); } }
		/// <summary>
		/// Null when Layer is not a DamOverlay; Update and drawRotatePointAndProfileWidth check for
		/// this, most other members assume it is set.
		/// </summary>
		DamOverlay _data { get { return Layer as DamOverlay; } }
		const string POTENTIAL_NODE_NAME = "DamsPNode";
		DraggablePoint _potentialNode_;
		Point _potentialPoint;
		/// <summary>
		/// Segment index of the perimeter point nearest the cursor, or -1 when the cursor is more
		/// than 100 units from the perimeter.
		/// </summary>
		int _potentialPointIndex;
		/// <summary>
		/// A single red circle, created on first use and reused, that follows the cursor along the
		/// perimeter to show where a click would insert a vertex.
		/// </summary>
		DraggablePoint _potentialNode {
			get {
				return _potentialNode_ ?? (_potentialNode_ = new DraggablePoint {
					CenterUtm = new Point(0, 0),
					DisplayName = false,
					PointName = POTENTIAL_NODE_NAME,
					PointToolTip = "Click to insert vertex at this location",
					DraggablePointType = DraggablePointTypes.Circle,
					FillColor = Colors.Red,
					PixelWidth = 10.5,
					PixelHeight = 10.5,
				});
			}
		}

		const string POTENTIAL_NODE_LAYER_NAME = "DamsPotentialNode";
		
		public override MappingCursorType CreateCursor { get { return MappingCursorType.PickPoint; } }
		/// <summary>
		/// Running rotation in degrees from rotate-handle drags; it places the rotate handle, and
		/// each drag step applies only its change.
		/// </summary>
		double _rotation { get; set; }

		/// <summary>
		/// Handles three cases: clicking the insert marker, right-clicking a vertex to delete it,
		/// and starting a normal drag.
		/// </summary>
		protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData) {
			_ignoreNodeMouseUp = false;
			// The insert marker is not a real vertex, so its mouse-up is skipped whichever button
			// was used.
			if (dragData.Key == POTENTIAL_NODE_NAME) {
				_ignoreNodeMouseUp = true;
				if (MouseHelpers.IsOnlyLeftPressed) {
					// Inserts between vertex segmentIndex and segmentIndex + 1; for the closing
					// edge of an n-vertex ring the index is n - 1, so the new vertex goes in at n,
					// after the last one.
					var insertParam = new Tuple<LayerVariables, int, int, Point>(_data, _potentialPointIndex, _potentialPointIndex + 1, _potentialPoint);
					InsertVertex.Execute(insertParam, MapControl);
				}
				return;
			}
			// Returns -1 when the pressed point is not one of the vertex nodes, such as the move
			// or rotate handle.
			var nodeIndex = _nodes.GetIndexByName(dragData.Key);
			// right mouse button press deletes
			if (Mouse.RightButton == MouseButtonState.Pressed && nodeIndex != -1) {
				// A right click deletes only while more than three vertices remain, so the dam
				// never drops below a triangle; with three it just ends the press.
				if (_data.Vertices.Count > 3) {
					_ignoreNodeMouseUp = true;
					var deleteParam = new Tuple<LayerVariables, int>(_data, nodeIndex);
					DeleteVertex.Execute(deleteParam, MapControl);
				}
				return;
			}
			base.MapControl_DraggablePointMouseDown(sender, dragData);
			// Records the vertex position before the drag so the move can be undone.
			if (nodeIndex != -1) DragUndoPoint = _data.Vertices[nodeIndex];
		}

		/// <summary>
		/// Moves one vertex, or the whole polygon through the move or rotate handle, to follow the
		/// dragged position.
		/// </summary>
		protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData) {
			// Drag events for points of other layers are ignored by name prefix.
			if (!dragData.Key.StartsWith(Layer.MapperId)) return;
			var utmPt = dragData.Value;
			// A default (0,0) position is taken as no position and ignored.
			if (utmPt == default(Point)) return;
			var nodeIndex = _nodes.GetIndexByName(dragData.Key);
			
			// Easy case - specific node being moved
			if (nodeIndex != -1) {
				MoveVertex(nodeIndex, utmPt.X, utmPt.Y, true);
				return;
			}

			// Processing drag events from non-nodes, such as...
			nodeIndex = _draggableNodes.GetIndexByName(dragData.Key);
			// The move handle sits on the polygon centre, so the offset from its current position
			// to the cursor is how far every vertex shifts.
			var movementVector = utmPt - _draggableNodes[nodeIndex].CenterUtm;
			// Example for the move handle: centre at (100,100) dragged to (110,95) moves every
			// vertex by (10,-5).
			if (nodeIndex == 0) {
				// ...vertex centers
				for (nodeIndex = 0; nodeIndex < _data.VertexCount; nodeIndex++) {
					Point sourcePt = _data.GetVertex(nodeIndex);
					MoveVertex(nodeIndex, sourcePt.X + movementVector.X, sourcePt.Y + movementVector.Y, true);
				}
			} else if (nodeIndex == 1) {
				// ...dam orientation
				var polygonCenter = _data.GetCenter(0);
				// The bearing from the polygon centre to the cursor, negated, is the new rotation;
				// only the change since the last step is applied, e.g. _rotation 10 and a new
				// value of 25 turn every vertex by 15 degrees around the centre.
				var newRotation = -GeoCalcs.Points2Bearing(polygonCenter, utmPt);
				var rotationDelta = newRotation - _rotation;
				_rotation = newRotation;
				for (nodeIndex = 0; nodeIndex < _data.VertexCount; nodeIndex++) {
					var sourcePt = _data.GetVertex(nodeIndex);
					var rotatedPt = GeoCalcs.RotatePointAroundPoint(sourcePt, polygonCenter, rotationDelta);
					MoveVertex(nodeIndex, rotatedPt.X, rotatedPt.Y, true);
				}
			}
		}
		
		/// <summary>
		/// After the base handling, the drag logic is replayed once with the release position so
		/// the final move is applied.
		/// </summary>
		protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData) {
			if (_ignoreNodeMouseUp) {
				_ignoreNodeMouseUp = false;
			} else {
				base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
				MapControl_DraggablePointDraggedEvent(sender, dragData);
			}
		}

		/// <summary>
		/// In create mode a bare map click only places the first vertex; once nodes exist this
		/// handler ignores clicks.
		/// </summary>
		protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e) {
			if (EditMode != OverlayEditMode.Create) return;
			if (_nodes.Count != 0) return;
			var utmPt = e.location_Real;
			processMouseDown(utmPt, false);
		}

		/// <summary>
		/// The insert marker is removed when the cursor leaves the map so it doesn't stay stuck on
		/// the outline.
		/// </summary>
		protected override void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e) {
			MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
			base.MapControl_OnMouseLeaveEvent(sender, e);
		}

		/// <summary>
		/// Clicks on the shape being drawn convert the mouse position from pixels to map
		/// coordinates and pass the click count, since a double click finishes the polygon.
		/// </summary>
		protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e) {
			if (EditMode != OverlayEditMode.Create) return;
			var doubleClick = e.MouseButtonEventArgs.ClickCount > 1;
			var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
			processMouseDown(geoLocation, doubleClick);
		}

		/// <summary>
		/// While drawing, the last vertex follows the mouse; a click pins it at the click location
		/// and adds a new moving vertex, and a double click ends drawing.
		/// </summary>
		private void processMouseDown(Point geoLocation, bool doubleClick) {
			// A right click during creation discards the whole outline and all drawn shapes.
			if (Mouse.RightButton == MouseButtonState.Pressed) {
				Clear();
				_data.Vertices.Clear();
				return;
			}

			var shapeCount = _data.Vertices.Count;
			if (shapeCount > 0) {
				// Pins the moving vertex at the click position.
				_data.Vertices[shapeCount - 1] = geoLocation;
				if (doubleClick) {
					// The first click of a double click already pinned the vertex and added a new
					// one at the same spot; when the last two vertices match and more than three
					// exist, the duplicate is dropped and drawn shapes are cleared so they are
					// rebuilt for the new count.
					if (_data.Vertices[shapeCount - 1] == _data.Vertices[shapeCount - 2] && _data.Vertices.Count > 3) {
						_data.DeleteVertex(shapeCount - 1);
						shapeCount = _data.Vertices.Count;
						Clear(); // re-cast shapes already drawn
					}

					// The dam is created only with more than three vertices, or exactly three
					// whose last two differ; otherwise the double click just returns.
					if (_data.Vertices.Count > 3 || _data.Vertices.Count == 3 && _data.Vertices[shapeCount - 1] != _data.Vertices[shapeCount - 2]) {
						_data.Vertices.UnclosePolygon();
						// Vertices are put in clockwise order before the CreateDam command runs on
						// the layer.
						if (!_data.Vertices.IsClockwise()) _data.InvertVertexOrder();
						CreateDam.Execute(Layer as DamOverlay, MapControl);
					}

					// The command changes the edit mode, whose listener redraws, so nothing is
					// drawn here.
					return; // mode change prompts repaint
				}
			}

			// Add a new node, either the first two or just one more
			var nextZ = shapeCount * 5;
			// Each new vertex gets a distance line, distance text, angle arc and angle text, using
			// four z values from shapeCount * 5; e.g. with three vertices they take z 15 to 18.
			_measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, nextZ++);
			_measurementTexts.Add("", Colors.Black, MeasurementTextSize, nextZ++);
			_angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, nextZ++);
			_angleTexts.Add("", Colors.Black, MeasurementTextSize, nextZ++);

			// The first click adds the polygon shape and two vertices at the same point, one
			// pinned and one that follows the mouse, each with its own node and measurement
			// shapes.
			if (shapeCount == 0) {
				_damShapes.Add(_data.LineColor, _data.LineThickness, DashStyles.Solid, 1);
				_measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, nextZ++);
				_measurementTexts.Add("", Colors.Black, MeasurementTextSize, nextZ++);
				_angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, nextZ++);
				_angleTexts.Add("", Colors.Black, MeasurementTextSize, nextZ++);
				_nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12); // extra node that anchors to mouse position
				_nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12); // extra node that anchors to mouse position
				_data.AddVertex(geoLocation);
				_data.AddVertex(geoLocation);
			} else {
				_nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12); // extra node that anchors to mouse position
				_data.AddVertex(geoLocation);
			}
		}

		/// <summary>
		/// In create mode the last vertex follows the cursor; in edit mode the insert marker snaps
		/// to the nearest perimeter point.
		/// </summary>
		protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e) {
			var utmPt = e.location_Real;
			MapControl.TypeOfCursor = MappingCursorType.DrainCross;
			// The insert marker is hidden at the start of every move and shown again only when the
			// cursor is near the outline.
			MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
			if (EditMode == OverlayEditMode.Create) {
				if (_nodes.Count != 0) _data.MoveVertex(_data.Vertices.Count - 1, 0, utmPt);
			} else {
				// Snap to the nearest point on the dam perimeter
				var closedVertices = _data.Vertices.ToList();  // add closing vertex
				// The first vertex is appended to a copy so the closing edge is also searched for
				// the nearest point.
				closedVertices.Add(closedVertices.First());
				var intersectionPt = PolyLineUtils.GetNearestPointAndSegmentOnLine(closedVertices, utmPt, out var segmentIndex).Item1;
				var dist = (intersectionPt - utmPt).Length;
				_potentialPointIndex = -1;
				// Distance is in map units; within 100 the marker is placed and raised one level
				// above the editor's layers so it can be clicked.
				if (dist <= 100) {
					_potentialNode.CenterUtm = intersectionPt;
					MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode }, true,  false);
					_potentialPoint = intersectionPt;
					_potentialPointIndex = segmentIndex;
					MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 1);
					MapControl.SetLayerZIndex(POTENTIAL_NODE_LAYER_NAME, ZIndex + 1);
				}
			}
		}
		
		// Updates the center and rotation nodes and draws the profile widths
		public void drawRotatePointAndProfileWidth() {
			// Only edit mode shows the move and rotate handles and the profile markers.
			if (EditMode != OverlayEditMode.Edit) return;
			var layer = Layer as DamOverlay;
			if (layer == null) return;
			var numShapes = layer.PolygonIndices.Count;
			var shapesToDraw = new List<IShape>();
			for (var shapeIndex = 0; shapeIndex < numShapes; shapeIndex++) {
				// The same two handle nodes are set for each polygon, so with several polygons the
				// last one's positions remain.
				var centerNode = _draggableNodes[0];
				var rotationNode = _draggableNodes[1];
				var polygonCenter = layer.GetCenter(shapeIndex);
				centerNode.CenterUtm = polygonCenter;
				
				// Draw a huge line and see where it hits the ring
				var bearingPoint = new Point(polygonCenter.X, polygonCenter.Y + 100000);
				// A point 100000 units north of the centre is turned by _rotation to make a ray
				// long enough to cross the whole ring.
				var orientedPoint = GeoCalcs.RotatePointAroundPoint(bearingPoint, polygonCenter, _rotation);
				var farthestPoint = new Point();
				// The first vertex is appended to close the ring for the edge intersection tests.
				var closedRing = layer.Vertices.Concat(layer.Vertices.Take(1));
				var lastPt = closedRing.FirstOrDefault();
				
				foreach (var nextPt in closedRing.Skip(1)) {
					var intersection = PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(lastPt, nextPt, polygonCenter, orientedPoint, true);
					// Keeps the intersection farthest from the centre, so for a concave ring the
					// handle goes on the outermost crossing.
					if (intersection != null &&!double.IsNaN(intersection.Value.X) && !double.IsNaN(intersection.Value.Y) &&
					         (farthestPoint == default(Point) || (polygonCenter - intersection.Value).LengthSquared > (polygonCenter - farthestPoint).LengthSquared)) {
						farthestPoint = intersection.Value;
					}
					lastPt = nextPt;
				}
				// The farthest crossing is shifted 30 pixels against the rotation bearing in
				// screen space and converted back, so the handle stays the same on-screen distance
				// inside the outline at any zoom.
				farthestPoint = MapControl.CoordinateConverter.PixelToReal_Point(GeoCalcs.MovePoint(MapControl.CoordinateConverter.RealToPixel_Point(farthestPoint), _rotation, -30));
				rotationNode.CenterUtm = farthestPoint;
				
				var nextZ = 0;
				// A dotted line joins the rotate handle to the centre handle.
				shapesToDraw.Add(new ShapeLine(rotationNode.CenterUtm, centerNode.CenterUtm, System.Windows.Media.Colors.DarkGray, layer.LineThickness, DashStyles.Dot, PenLineCap.Flat, "rotationLine", nextZ++));
				
				// Draw profile widths
				var size = MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0));
				// The marker's along-ring width is 30 screen pixels converted to map units and
				// truncated, with a floor of 2 so it stays visible when zoomed in.
				var widthInMeters = (int) size.Width;
				widthInMeters = widthInMeters < 2 ? 2 : widthInMeters;
				
				// Profiles with no nodes, a negative distance or a distance beyond the perimeter
				// length get no marker.
				foreach (var profile in layer.SweepLine.Profiles) {
					var polyLen = PolyLineUtils.LengthOfPolyline(closedRing);
					if (profile.Nodes.Count == 0) continue;
					if (profile.Distance < 0) continue;
					if (polyLen < profile.Distance) continue;
					// With only one profile the marker is drawn at the start of the ring whatever
					// its distance.
					var profileDistance = _data.SweepLine.Profiles.Count == 1 ? 0 : profile.Distance;
					// Left width is the first node's offset when negative and right width the last
					// node's offset when positive; a side without such an offset gets zero width.
					var widthLeft = profile.Nodes.First().X < 0 ? profile.Nodes.First().X : 0;
					var widthRight = profile.Nodes.Last().X > 0 ? profile.Nodes.Last().X : 0;
					// For a dam that is not a borrow pit with at least three nodes, the right side
					// uses the second-to-last node's offset instead of the last node's.
					if (!layer.IsBorrowPitDam && profile.Nodes.Count >= 3) widthRight = profile.Nodes[profile.Nodes.Count - 2].X > 0 ? profile.Nodes[profile.Nodes.Count - 2].X : 0;
					// Two ring points half a marker width either side of the profile distance give
					// the local edge direction.
					var profileWidthMiddle = PolyLineUtils.PointAtDistanceAlongInfiniteLine(closedRing, profileDistance + (widthInMeters/2));
					var profileWidthBegin = PolyLineUtils.PointAtDistanceAlongInfiniteLine(closedRing, profileDistance - (widthInMeters/2));
					var profileWidthEnd = ((profileWidthBegin.ToVector() + profileWidthMiddle.ToVector()) / 2).ToPoint();
					var profileCenter = PolyLineUtils.PointAtDistanceAlongInfiniteLine(closedRing, profileDistance);
					var profileWidthPointLeft = profileWidthMiddle;
					var profileWidthPointRight = profileWidthBegin;
					// Turning both points 90 degrees around the midpoint of those two points gives
					// a direction across the ring, whose bearing then carries the left and right
					// offsets.
					profileWidthPointLeft = GeoCalcs.RotatePointAroundPoint(profileWidthPointLeft, profileWidthEnd, 90);
					profileWidthPointRight = GeoCalcs.RotatePointAroundPoint(profileWidthPointRight, profileWidthEnd, 90);
					var profileWidthBearing = GeoCalcs.Points2Bearing(profileWidthPointLeft, profileWidthPointRight);
					// Left and right ends are measured from the profile's point on the ring; a
					// negative left offset moves that end the opposite way along the bearing.
					profileWidthPointLeft = GeoCalcs.MovePoint(profileCenter, profileWidthBearing, widthLeft);
					profileWidthPointRight = GeoCalcs.MovePoint(profileCenter, profileWidthBearing, widthRight);

					var lineColor = System.Windows.Media.Color.FromArgb(155, 155, 155, 155);
					shapesToDraw.Add(new ShapeCircle(profileCenter, 5,  new SolidColorBrush(lineColor)) { Id = nextZ++});
					
					shapesToDraw.Add(new ShapeLine(profileWidthPointLeft, profileWidthPointRight, Colors.Yellow, layer.LineThickness, 
						DashStyles.Solid, PenLineCap.Flat, "profile" + profile.Name, nextZ++));
					
					// Draw profile name
					shapesToDraw.Add(new ShapeText(profileWidthPointLeft, profile.Name, layer.LineColor, "profileLabel" + nextZ) { Id = nextZ++ });
				}	
			}

			// The marker layer is deleted and rebuilt each time so no markers from removed
			// profiles stay.
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapesToDraw);
		}
		
		/// <summary>
		/// Redraws every shape from the layer's current vertices and display settings, rebuilding
		/// the shape lists when the vertex count no longer matches the node count.
		/// </summary>
		public override void Update() {
			var layer = Layer as DamOverlay;
			if (layer == null) return; // Undone too much, or the user didn't start
			
			// Count of shape masks changed, so reinitialize everything
			if (_nodes.Count != layer.VertexCount)
				initializeShapes(layer);
			// If rebuilding produced no polygon shape (no vertices), there is nothing to draw.
			if (_damShapes.Count == 0) return;

			// Thumbnail editors draw offsets and text at 0.7 scale.
			var buttonScale = IsThumbviewEditor ? 0.7 : 1;
			// With vertices but no polygon start indices, all vertices are taken as one polygon
			// starting at 0.
			if (layer.Vertices.Count > 0 && layer.PolygonIndices.Count == 0) layer.PolygonIndices.Add(0);
			var shapeCount = layer.PolygonIndices.Count;

			// Do most drawing here where we have layer info
			for (var shapeIndex = 0; shapeIndex < shapeCount; shapeIndex++) {
				var polyVertices = layer.GetPolygonPoints(shapeIndex);
				var damPolygon = _damShapes[shapeIndex];
				damPolygon.Points = polyVertices.ToArray();
				damPolygon.LineColor = layer.LineColor;
				damPolygon.LineWidth = layer.LineThickness;
				damPolygon.FillColor = layer.FillColor;
				damPolygon.FillBrush = layer.FillBrush;
				var textArea = _areaTexts[shapeIndex];
				var center = layer.GetCenter(shapeIndex);
				// The area label sits one unit below the polygon centre and is blank with fewer
				// than three vertices or when area display is off.
				textArea.Location = center - new Vector(0, 1);
				textArea.Text = layer.Vertices.Count >= 3 && layer.ShowArea ? Utility.FormatArea(layer.GetArea(shapeIndex), 1) : "";
				textArea.Size = IsThumbviewEditor ? PointsToUnits(layer.TextSize) * buttonScale : PointsToUnits(layer.TextSize);
				
				var firstIndex = layer.PolygonIndices[shapeIndex];
				// A polygon ends just before the next polygon's first index, the last one at the
				// final vertex; e.g. indices [0,5] with 9 vertices give polygon 0 vertices 0 to 4
				// and polygon 1 vertices 5 to 8.
				var lastIndex = shapeIndex < shapeCount - 1 ? layer.PolygonIndices[shapeIndex + 1] - 1 : layer.Vertices.Count - 1;
				
				for (var nodeIndex = firstIndex; nodeIndex <= lastIndex; nodeIndex++) {
					var startPoint = layer.GetVertex(nodeIndex);
					_nodes[nodeIndex].CenterUtm = startPoint;
					// The last vertex of a polygon connects back to its first to close the
					// outline.
					var endPoint = nodeIndex < lastIndex ? layer.GetVertex(nodeIndex + 1) : layer.GetVertex(firstIndex);

					if (layer.ShowDistances) {
						var textRotation = 12.0;
						var textOffset = 20.0;
						double heading;
						var distance = Utility.GetDistanceAngle(startPoint, endPoint, out heading);
						// Heading is put into 0 to 360; with labels inside the polygon it is
						// turned by 180 and wrapped again.
						if (heading < 0) heading += 360;
						if (layer.DistancesInsidePolygon) {
							heading += 180;
							if (heading > 360) heading -= 360;
						}
						// Headings over 90 and up to 270 would put the text upside down, so it is
						// turned by 180 and offset the other way; e.g. 200 becomes 20.
						if (heading > 90 && heading <= 270) { // Rotate the text to stay upright
							heading -= 180;
							textRotation = 20;
							textOffset = -12;
						}
						var lineShape = _measurementShapes[nodeIndex];
						// Swapping the endpoints reverses the line's direction, so its
						// perpendicular offset falls on the inside of the polygon.
						if (layer.DistancesInsidePolygon) {
							lineShape.StartPoint = endPoint;
							lineShape.EndPoint = startPoint;
						} else {
							lineShape.StartPoint = startPoint;
							lineShape.EndPoint = endPoint;
						}
						lineShape.OffsetAngle = AngleCalcs.GetVectorDirectionsInDegree(lineShape.StartPoint, lineShape.EndPoint) + 90;
						lineShape.Offset = textRotation * buttonScale;
						var textShape = _measurementTexts[nodeIndex];
						textShape.Location = Utility.GetCenter(startPoint, endPoint);
						textShape.TextAngle = heading;
						textShape.Offset = textOffset * buttonScale;
						textShape.OffsetAngle = textShape.TextAngle + 90;
						lineShape.LineWidth = MeasurementThickness;
						textShape.Text = Utility.FormatDistance(distance);
					}

					if (layer.Vertices.Count > 2 && layer.ShowAngles) {
						// The first vertex's previous neighbour wraps to the polygon's last
						// vertex.
						var prevPoint = nodeIndex == firstIndex ? layer.GetVertex(lastIndex) : layer.GetVertex(nodeIndex - 1);
						var arcShape = (_angleShapes[nodeIndex] as ShapeCircleArc);
						double startAngle, stopAngle;
						var angleRotation = Utility.GetArcAngles(prevPoint, startPoint, endPoint, out startAngle, out stopAngle);
						arcShape.Center = startPoint;
						arcShape.Radius = 26 * buttonScale; // draw arc just inside dot
						arcShape.StartAngle = startAngle;
						arcShape.StopAngle = stopAngle;
						var textShape = _angleTexts[nodeIndex];
						textShape.Location = startPoint;
						var theta = Math.Abs(startAngle - stopAngle);
						// An arc span over 180 is the outside angle, so the label shows 360 minus
						// it on the other side; e.g. start 30 and stop 300 give 270, shown as 90.
						if (theta > 180) {
							theta = 360 - theta;
							angleRotation += 180;
						}
						textShape.Offset = 15 * buttonScale;
						textShape.OffsetAngle = angleRotation;
						textShape.TextAngle = 0;
						arcShape.BoundaryWidth = MeasurementThickness;
						textShape.Text = Utility.FormatAngleDeg(theta);
					}
				}
				// Runs inside the per-polygon loop, but the method itself draws every polygon's
				// markers in one layer.
				if (EditMode == OverlayEditMode.Edit && _draggableNodes.GetList().Any()) drawRotatePointAndProfileWidth();
			}

			// The polygon goes on the bottom layer; measurement lines, labels and area text go on
			// the layer above.
			var shapes = new List<IShape>();
			var shapesOnTop = new List<IShape>();
			if (layer.Vertices.Count > 0) {
				shapes.AddRange(_damShapes.GetList());
				if (layer.ShowDistances) {
					shapesOnTop.AddRange(_measurementShapes.GetList());
					shapesOnTop.AddRange(_measurementTexts.GetList());
				}
				if (layer.ShowAngles) {
					shapesOnTop.AddRange(_angleShapes.GetList());
					shapesOnTop.AddRange(_angleTexts.GetList());
				}
				shapesOnTop.AddRange(_areaTexts.GetList());
			}

			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapesOnTop);

			// Outside edit mode the vertex nodes, handles, profile markers and insert marker are
			// removed.
			if (EditMode == OverlayEditMode.Edit) {
				MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, _nodes.GetList().ToList(), true, true);
				MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes2, _draggableNodes.GetList().ToList(), true, true);
				MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Visible);
				MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes2, Visibility.Visible);
			} else {
				MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
				MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
				MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
				MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
			}

			SetZIndex(ZIndex);
			// Thumbnail refresh is skipped for print and thumbnail editors and while dragging, so
			// drags don't redraw the thumbnail each step.
			if (!_isPrintEditor && !IsThumbviewEditor && !IsDraggingNode) layer.UpdateThumbview();
		}
		
		/// <summary>
		/// Stacks the editor's layers from a base level: polygon, labels, then the profile markers
		/// and vertex nodes sharing one level, and the move and rotate handles on top.
		/// </summary>
		protected override void SetZIndex(int zIndex) {
			MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex); // bottom
			MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
			MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
			MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
			MapControl.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 3);
		}

		/// <summary>
		/// Removes every map layer this editor owns and empties the shape lists, so the next Update
		/// rebuilds them through initializeShapes.
		/// </summary>
		public override void Clear() {
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
			MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
			clearShapes();
		}

		void clearShapes() {
			_nodes.Clear();
			_damShapes.Clear();
			_measurementShapes.Clear();
			_measurementTexts.Clear();
			_angleShapes.Clear();
			_angleTexts.Clear();
			_areaTexts.Clear();
		}

		/// <summary>
		/// Display changes redraw; ShowDistances and ShowAngles first clear everything so Update
		/// rebuilds the shape lists and layers.
		/// </summary>
		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args) {
			base.OnLayerPropertyChanged(sender, args);
			switch (args.PropertyName) {
				case nameof(DamOverlay.Vertex):
				case nameof(DamOverlay.Geometry):
				case nameof(DamOverlay.FillMode):
				case nameof(DamOverlay.ShowArea):
				case nameof(DamOverlay.TextSize):
				case nameof(DamOverlay.LineColor):
				case nameof(DamOverlay.FillColor):
				case nameof(DamOverlay.LineThickness):
				case nameof(DamOverlay.DistancesInsidePolygon):
					Update();
					break;
				case nameof(DamOverlay.ShowDistances):
				case nameof(DamOverlay.ShowAngles):
					Clear();
					Update();
					break;
				case nameof(DamOverlay.ShowCutFillSurface):
					// Shows or hides the cut/fill colouring for the current preview surface.
					showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
					break;
			}
		}

		/// <summary>
		/// Builds one polygon shape and area label per polygon, and per vertex a node plus a
		/// distance line, distance text, angle arc and angle text, with rising z values so they
		/// stack in creation order.
		/// </summary>
		void initializeShapes(DamOverlay layer) {
			// Existing nodes mean an earlier build, which is cleared first so lists aren't
			// appended twice.
			if (_nodes.Count > 0) Clear();
			if (layer == null || layer.Vertices.Count == 0) return;
			var buttonScale = IsThumbviewEditor ? 0.7 : 1;
			var numberZ = 0; // shared values used to draw stuff in the right order
			// Adds the default single polygon start index, as Update does.
			if (layer.PolygonIndices.Count == 0) layer.PolygonIndices.Add(0);
			var shapeCount = layer.PolygonIndices.Count;
			for (var shapeIndex = 0; shapeIndex < shapeCount; shapeIndex++) {
				_damShapes.Add(layer.LineColor, layer.LineThickness, DashStyles.Solid, shapeIndex + 1);
				_areaTexts.Add("", MeasurementTextColor, MeasurementTextSize * buttonScale, numberZ++);

				var firstIndex = layer.PolygonIndices[shapeIndex];
				// Last vertex index of this polygon, taken as in Update; e.g. indices [0,5] and 9
				// vertices give node counts 5 and 4.
				var nextFirstIndex = shapeIndex < shapeCount - 1 ? layer.PolygonIndices[shapeIndex + 1] - 1 : layer.Vertices.Count - 1;
				var nodeCount = nextFirstIndex - firstIndex + 1;
				var nodeColor = Colors.Red;
				for (var nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++) {
					_nodes.Add(DraggablePointTypes.Circle, nodeColor, 12);
					// Only the first node of each polygon is red; the rest use the standard node
					// colour.
					nodeColor = NODE_COLOR;
					_measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, numberZ++);
					_measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize * buttonScale, numberZ++);
					_angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, numberZ++);
					_angleTexts.Add("", MeasurementTextColor, MeasurementTextSize * buttonScale, numberZ++);
				}
			}
		}
		
		#region Control Panel

		/// <summary>
		/// The control window binds directly to the dam layer.
		/// </summary>
		public override Window CreateControlWindow() {
			return new WindowDamTypeSelector { Owner = ParentWindow, DataContext = _data };
		}

		/// <summary>
		/// Examples: null or empty gives "Dam Design Surface", "North" gives "North Dam Design
		/// Surface", and a name already ending in that text in any case is kept.
		/// </summary>
		static string formatOutputName(string name) {
			if (string.IsNullOrEmpty(name)) return "Dam Design Surface";
			if (!name.EndsWith("Dam Design Surface", StringComparison.CurrentCultureIgnoreCase)) name += " Dam Design Surface";
			return name;
		}

		/// <summary>
		/// Cancels any run in progress, then runs the design on a background task, either inside a
		/// busy-indicator scope or after clearing the cancelled flag.
		/// </summary>
		public async Task ApplyDamDesignAsync(bool showBusyIndicator) {
			// Cancelling first lets a newer request take over from a running one through the
			// shared cancellation token.
			_data.BusyStatus.Cancel();
			if (showBusyIndicator) {
				using (_data.BusyStatus.Start("Processing", true, null, 0, _data.Balance.IsVolumetric)) {
					await Task.Run(() => applyDamDesignAndPopulateStats());
				}
			} else {
				// Without a busy scope the cancelled flag set just above has to be cleared by
				// hand, or the new run would see it.
				_data.BusyStatus.IsCancelled = false;
				await Task.Run(() => applyDamDesignAndPopulateStats());
			}
		}

		/// <summary>
		/// Removes only the guide layers this editor added from the overlay collection and forgets
		/// them.
		/// </summary>
		public void DeleteTemporarySweepDesignLayers() {
			// Remove guide layers
			_data.OverlayLayers.RemoveAll(_guidelines);
			_guidelines.Clear();
		}

		/// <summary>
		/// Each path's bool marks it as closed; a closed path whose ends differ gets its first
		/// point appended, and all paths become one brown temporary polyline layer put first in the
		/// overlay collection.
		/// </summary>
		void addTemporarySweepDesignLayers(List<ValueTuple<bool, List<Point>>> guidePaths) {
			var paths = new List<List<Point>>();
			for (var i = 0; i < guidePaths.Count; i++) {
				var path = guidePaths[i].Item2;
				if (guidePaths[i].Item1) {
					if (path[0].X != path[path.Count - 1].X || path[0].Y != path[path.Count - 1].Y) path.Add(path[0]);
				}
				paths.Add(path);
			}
			
			if (paths.Count > 0) {
				var guide = new PolylineOverlay(paths) {
					DisplayName = "Dam Guides",
					IsActive = true,
					IsTemporaryLayer = true,
					ShowAngles = false,
					ShowDistances = false,
					UtmZone = _data.UtmZone,
					UtmNs = _data.UtmNs,
					LineColor = Colors.Brown,
				};
				_guidelines.Add(guide);
				_data.OverlayLayers.Insert(0, guide);
			}
		}
		
		/// <summary>
		/// Runs the design on a background thread: computes the surface and cut/fill totals, builds
		/// guides on the UI thread, models water fill, caches the totals, and queues the preview
		/// and water chart on the UI thread.
		/// </summary>
		void applyDamDesignAndPopulateStats() {
			if (_data == null) return;
			// IsApplyingUpdates stops sweep-line changes made during the run from scheduling
			// another run; finally clears it.
			_data.IsApplyingUpdates = true;
			try {
				// The user might undo away the dam while design is running, and then replacing the model, causing a lot of trouble
				var availableData = new {
					SourceLayer = _data.SelectedSurface,
					DesignRaster = _data.SelectedSurfaceRasterStore,
					UserSelectedCutFillRatio = _data.Balance.CompactionRatioEffective,
					UserSelectedAcreFeet = _data.Balance.ImportExportCubicMetersEffective,
					UserSelectedElevation = _data.Balance.VerticalShiftMetersEffective,
				};
				// Without a chosen source surface or its raster there is nothing to design
				// against.
				if (availableData.SourceLayer == null || availableData.DesignRaster == null) return;
				
				// The design writes into the selected surface's raster store, which the preview
				// later shows.
				var (damCutM3, damCutPixelCount, damFillM3, damFillPixelCount, centerlineStats) = 
					ApplyDamDesign(availableData.DesignRaster, _data.SweepLine, _data.GetPolygonPoints(0), _data.IsBorrowPitDam, _data.DamBottomHeading, _data.DamBottomSlope, _data.DamBottomCrossSlope, availableData.UserSelectedElevation, availableData.UserSelectedCutFillRatio, availableData.UserSelectedAcreFeet, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken);

				// Cancellation is checked between stages so a superseded run stops before writing
				// newer results over older ones.
				_data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
				_data.CenterlineStats = centerlineStats;
				// Guide layers are swapped with Send priority on the UI thread, since layer
				// collections are changed there.
				DispatcherHelper.RunOnUI(() => {
					DeleteTemporarySweepDesignLayers();
					_data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
					addTemporarySweepDesignLayers(_data.GetGuideLinePaths());
				}, DispatcherPriority.Send);
				
				// Water depths come from the raster after the design has written into it.
				_cutsAndFills = calculateWaterFill(availableData.DesignRaster, _data.SweepLine);
				_data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
				// These totals are cached so later compaction changes can rebuild the earthworks
				// text without a run.
				_dirtStatsInputs.CutM3 = damCutM3;
				_dirtStatsInputs.CutPixelCount = damCutPixelCount;
				_dirtStatsInputs.FillM3 = damFillM3;
				_dirtStatsInputs.FillPixelCount = damFillPixelCount;
				_dirtStatsInputs.CellArea = availableData.DesignRaster.CellArea;
				_dirtStatsInputs.ImportExportUsed = _data.Balance.ImportExportCubicMetersEffective;
				_dirtStatsInputs.Primed = true;
				// The earthworks text uses the compaction ratio read now, not the snapshot taken
				// at the start.
				_data.EarthWorks = _dirtStatsInputs.ProduceDirtStats(_data.Balance.CompactionRatio);
				_data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
				// Preview and water chart run at Background priority on the UI thread; the water
				// refresh is awaited inside that callback, not by this method.
				DispatcherHelper.RunOnUI(
					async () => {
						showPreviewLayer(_data.ElevationLayers, availableData.SourceLayer, availableData.DesignRaster);
						await refreshWaterModelAsync(_cutsAndFills);
					}, DispatcherPriority.Background);
				// Marked up to date once results are queued for display.
				_data.RequiresUpdate = false;
			} catch (NullReferenceException) {
				// The dam was removed while the design was running
			} catch (OperationCanceledException) {
			} catch (InvalidOperationException ex) {
				MessageBoxHelper.ShowNonblocking(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
			} finally {
				// The null check matters because the layer may be gone by the time the run ends.
				if (_data != null) _data.IsApplyingUpdates = false;
			}
		}

		/// <summary>
		/// Builds the water statistics text from the cached sorted depths: earth moved per unit
		/// stored, the volume at 100, 75, 50 and 25 percent depth, then volumes stepping down by
		/// 0.10 m.
		/// </summary>
		string calculateWaterDepthStats(double? cutPixelVolume = null, double? fillPixelVolume = null) {
			var usedFB = _data.FreeBoard;
			var sb = new StringBuilder();
			sb.AppendLine("===================");
			// Percent mode with 1 gives the volume with water up to the spill level less
			// freeboard.
			var fullAmount = getVolumeOfWaterAt(_cutsAndFills, 1, false, usedFB);
			// Unless given, the volume total is the sum of positive depths plus the size of
			// negative ones, in cell-height units.
			var earthWorkCoeff = (cutPixelVolume ??  _cutsAndFills.Item1.Sum(c => Math.Max(c, 0))) +  // Cut volume
			                   (fillPixelVolume ?? _cutsAndFills.Item1.Sum(c => Math.Max(-c, 0))); // Fill volume
			// Example: a total of 500 cell-heights with cell area 4 is 2000 cubic metres,
			// converted to the solid volume unit and divided by the stored volume in irrigation
			// units.
			earthWorkCoeff = Units.CubicMeters2ChosenVolumeUnits(earthWorkCoeff * _cutsAndFills.Item2) / Units.CubicMeters2ChosenIrrigationVolumeUnits(fullAmount);
			sb.AppendLine($"Earth moved per {Units.CurrentIrrigationVolumeUnitName()} stored: {earthWorkCoeff:N2}"
			              + $"{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentIrrigationVolumeUnitAbbreviation()}");
			sb.AppendLine("===================");
			sb.AppendLine("Amount of water stored (% depth)");
			sb.AppendLine("Note: this takes freeboard ("+Units.FormatAsChosenLengthUnits(_data.FreeBoard, "F2")+") into consideration");
			// Because depths are sorted, the minimum is the first and the maximum, less freeboard
			// and never below zero, the last.
			var fullDepth = getMinDepth(_cutsAndFills);
			var fullDepth2 = getMaxDepth(_cutsAndFills, _data.FreeBoard);
			sb.AppendLine("100% (" + Units.FormatAsChosenWaterDepthUnits(fullDepth2) + "): " + Units.FormatAsChosenIrrigationUnits(fullAmount));
			// These are depths measured up from the deepest cell, e.g. a 0 to 2 m range gives 1.5,
			// 1 and 0.5 m.
			var three = (fullDepth2 - fullDepth) * 0.75;
			var two = (fullDepth2 - fullDepth) * 0.50;
			var one = (fullDepth2 - fullDepth) * 0.25;
			// ReSharper disable LocalizableElement
			sb.AppendLine("75%  (" + Units.FormatAsChosenWaterDepthUnits(three) + "): " + Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, three, true, usedFB)));
			sb.AppendLine("50%  (" + Units.FormatAsChosenWaterDepthUnits(two) + "): " + Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, two, true, usedFB)));
			sb.AppendLine("25%  (" + Units.FormatAsChosenWaterDepthUnits(one) + "): " + Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, one, true, usedFB)));
			sb.AppendLine("===================");
			sb.AppendLine("Detailed breakdown");
			// Starts at the full depth and lowers it by 0.10 m per line until the volume reaches
			// zero, so the loop ends once the depth falls to zero or below.
			var query = getMaxDepth(_cutsAndFills, _data.FreeBoard);
			var amount = fullAmount;
			while (amount > 0) {
				sb.AppendLine(Units.FormatAsChosenLengthUnits(query, "F2") + ": " + Units.FormatAsChosenIrrigationUnits(amount, "N2"));
				query -= 0.10;
				amount = getVolumeOfWaterAt(_cutsAndFills, query, true, usedFB);
			}
			// ReSharper restore LocalizableElement
			return sb.ToString();
		}

		/// <summary>
		/// Builds the dam in the design raster: sweeps the walls around the outline and, for a dam
		/// that is not a borrow pit, builds the floor inside them and recomputes cut and fill
		/// against the original terrain.
		/// </summary>
		public static (double CutM3, double CutPixelCount, double FillM3, double FillPixelCount, string CenterlineStats) ApplyDamDesign(
			RasterStoreFast designRaster, SweepLine sweepLine, IEnumerable<Point> points, bool isBorrowPit, double damBottomHeading, double damBottomSlope, double damBottomCrossSlope, double? manualDamBottomHeight, double? cutFillRatio, double? importExport,
			ProgressChangedEventHandler progressUpdater = null, CancellationToken cancellationToken = default(CancellationToken)) {
			// A dam should not be closed. Remove the last point if it's the same as the first. (Different shapes have different closing implementations.)
			if (points.Last() == points.First()) points = points.Take(points.Count() - 1).ToList();
			// The clone keeps the terrain before the walls are applied; it is the source for the
			// floor and the baseline for the volumes.
			var designRasterClone = designRaster.Clone();

			// Put out dams in middle
			var (damCutM3, damCutPixelCount, damFillM3, damFillPixelCount, centerlineStats) = ApplyDamWall(designRaster, sweepLine, points, isBorrowPit, cutFillRatio, importExport, progressUpdater, cancellationToken);

			// Put out dam bottom
			if (!isBorrowPit) {
				// The floor is built from the original terrain and the raster that now holds the
				// walls.
				var bottomRaster = ApplyDamBottom(designRasterClone, designRaster, sweepLine, damBottomHeading, damBottomSlope, damBottomCrossSlope, manualDamBottomHeight, cutFillRatio, importExport, progressUpdater, cancellationToken);

				// The floor result replaces the grid in the raster passed in, which is how the
				// caller sees the finished design.
				designRaster.Grid = bottomRaster.Grid;
				// Cells where the original terrain is above the design count as cut and those
				// below as fill; volumes in cell-heights times cell area give cubic metres.
				damCutM3 = designRasterClone.CellArea * GridHelpers.UnitVolumeOfGridGreaterThan(designRasterClone.Grid, designRaster.Grid, designRaster.NullValue);
				damFillM3 = designRasterClone.CellArea * GridHelpers.UnitVolumeOfGridLessThan(designRasterClone.Grid, designRaster.Grid, designRaster.NullValue);
				damCutPixelCount = GridHelpers.UnitAreaOfGridGreaterThan(designRasterClone.Grid, designRaster.Grid, designRaster.NullValue);
				damFillPixelCount = GridHelpers.UnitAreaOfGridLessThan(designRasterClone.Grid, designRaster.Grid, designRaster.NullValue);
			}

			return (damCutM3, damCutPixelCount, damFillM3, damFillPixelCount, centerlineStats);
		}
		
		/// <summary>
		/// Sets the sweep line's path to the closed outline at the average perimeter elevation and
		/// applies its profiles to the raster, returning cut/fill totals and the centreline
		/// statistics.
		/// </summary>
		public static (double CutM3, double CutPixelCount, double FillM3, double FillPixelCount, string CenterlineStats) ApplyDamWall(
			RasterStoreFast designRaster, SweepLine sweepLine, IEnumerable<Point> points, bool isBorrowPit, double? cutFillRatio, double? importExport,
			ProgressChangedEventHandler progressUpdater = null, CancellationToken cancellationToken = default(CancellationToken)) {
			// Samples the outline every cell width and keeps in-bounds, non-null elevations; the
			// query is lazy and re-reads the raster each time it is enumerated, so the average and
			// the statistics must both run before SweepDesign.Apply changes the raster.
			var preexistingPoints = points.LimitSegmentLength(designRaster.CellWidth).Select(p => designRaster.UTM2GridPoint_Obsolete(p)).Where(p => designRaster.IsInBounds(p)).Select(p => designRaster[p]).Where(elev => elev != designRaster.NullValue);
			// The caller's handler for OperationCanceledException catches this, so an outline with
			// no elevations ends the run without a message.
			if (!preexistingPoints.Any()) throw new OperationCanceledException("No points with elevation found", cancellationToken);
			// Example: samples 101, 103 and 102 give a dam elevation of 102.
			var damElevation = preexistingPoints.Average();
			// The first point is appended so the sweep runs all the way round the ring.
			points = points.Concat(points.Take(1));
			// Every sweep point gets the same elevation; ApplyDamBottom later averages these Z
			// values for its manual floor height.
			sweepLine.Points = points.Select(p => p.To3D(damElevation));
			var bottomSweepLine = sweepLine;
			// For a dam that is not a borrow pit, a clone of the sweep line is raised 1000 and
			// every profile node's LongSectionOffset is lowered by 1000, and its right batter gets
			// an unlimited minimum length.
			if (!isBorrowPit) {
				bottomSweepLine = sweepLine.Clone();
				bottomSweepLine.Points = points.Select(p => p.To3D(damElevation + 1000));
			}
			// Must stay before SweepDesign.Apply because the elevation query reads the raster
			// lazily.
			var centerlineStats = generateCenterlineStats(preexistingPoints);

			if (!isBorrowPit) {
				foreach (var profile in bottomSweepLine.Profiles) {
					profile.BatterRight.MinLength = double.MaxValue;
					foreach (var node in profile.Nodes) node.LongSectionOffset -= 1000;
				}
			}

			// Cut/fill ratio and import/export balancing are passed only for borrow pits;
			// otherwise the floor step handles balancing.
			var (damCutM3, damCutPixelCount, damFillM3, damFillPixelCount) = 
				SweepDesign.Apply(designRaster, bottomSweepLine, isBorrowPit ? cutFillRatio : null, isBorrowPit ? importExport : null, progressUpdater, cancellationToken);
			
			return (damCutM3, damCutPixelCount, damFillM3, damFillPixelCount, centerlineStats);
		}
		
		/// <summary>
		/// Shrinks the outline inward by the widest profile offset, copies the wall raster inside
		/// it, sweeps a sloped, cross-sloped floor across it, then merges it with the walls by a
		/// manual floor height or by a cut/fill balance.
		/// </summary>
		public static RasterStoreFast ApplyDamBottom(RasterStoreFast sourceRaster, RasterStoreFast damWallsRaster, SweepLine sweepLine, double damBottomHeading, double damBottomSlope, double damBottomCrossSlope, double? manualDamBottomHeight, double? cutFillRatio, double? importVolume, ProgressChangedEventHandler progressUpdater = null, CancellationToken cancellationToken = default) {
			if (damWallsRaster == null) throw new ArgumentNullException(nameof(damWallsRaster));
			if (sweepLine == null) throw new ArgumentNullException(nameof(sweepLine));
			// With no ratio, no import volume and no manual height, the floor defaults to the
			// average perimeter elevation.
			if (cutFillRatio == null && importVolume == null && manualDamBottomHeight == null) manualDamBottomHeight = 0; // Cut/fill isn't supported yet, default to 0 to prevent broken dams

			// Inside max dimension leaves open space when too tight (a grade "triangle"), outside max leaves overlap
			var scaleUp = -1000.0;
			// Points are scaled by -1000 and truncated to integers for the polygon offset, giving
			// millimetre resolution; dividing by the same factor later restores map units.
			var intPolygons = new List<List<IntBoundaryPoint>> { sweepLine.Points2D.Select(p => new IntBoundaryPoint((long) (p.X * scaleUp), (long) (p.Y * scaleUp))).ToList() };
			double outerLineSlope = 1;
			// The offset distance is the largest absolute last-node offset over all profiles, at
			// least 1; e.g. last nodes at -12 and 8 give 12.
			foreach (var profile in sweepLine.Profiles) outerLineSlope = Math.Max(Math.Abs(profile.Nodes.Last().X), outerLineSlope);
			// Multiplying by the negative scale makes the offset inward, e.g. 12 becomes -12000 in
			// scaled units.
			var offsetPolygons = EditBoundaryMath.OffsetPolygons(intPolygons, scaleUp * outerLineSlope, JoinBoundaryType.Square);
			// When shrinking removes the whole polygon the walls raster is returned as a copy with
			// no floor.
			if (offsetPolygons.Count == 0) return damWallsRaster.Clone();  // if inward offset wiped out polygon (user selected only a few cross sections for example)
			var offsetPgn = offsetPolygons[0].Select(p => new Point(p.X / scaleUp, p.Y / scaleUp)).ToList();  // scale back down

			// 2018-10-29 Now masking cuts/fills to patten polygon
			var innerWallPolygon
				= damWallsRaster.GridPointsInPolygonByScanLineOblique(offsetPgn.ToList(), cancellationToken);
			// A grid of nulls with the wall raster's values copied only inside the shrunk polygon,
			// so the floor is limited to the area between the walls.
			var damPattern = GridHelpers.InitializeGridWithValue(damWallsRaster.ColumnCount, damWallsRaster.RowCount, damWallsRaster.NullValue);
			foreach (var p3 in innerWallPolygon)
				damPattern[p3.X, p3.Y] = damWallsRaster[p3.X, p3.Y];
			var damBottomRaster = damWallsRaster.Clone(damPattern);

			var dg = new PolygonOverlay();
			dg.Vertices.AddAll(offsetPgn);
			dg.PolygonIndices.Add(0);
			// The centre of the shrunk polygon is where the scans for the floor extent start.
			var damCenter = dg.GetCenter(0);

			#region Get UTM coords along median - blue line (WPF y is reversed)
			// Converts the floor heading to the raster's angle convention, e.g. a heading of 30
			// gives 60.
			var bottomHeading = 90 + damBottomHeading*-1;
			double firstElevation, lastElevation;
			// Walks back and downhill from the centre to the edges of the copied area; the back
			// elevation is the start height of the floor line.
			var backPoint = getLastNotNullPointInSurface(damCenter, damBottomRaster, bottomHeading + 180, out firstElevation);
			var downHillPoint = getLastNotNullPointInSurface(damCenter, damBottomRaster, bottomHeading, out lastElevation);
			var maxLength = (backPoint - downHillPoint).Length;

			// The drop over the floor length is the slope percentage times the length, negated;
			// e.g. 2 percent over 50 m drops 1 m.
			var bottomSlope = damBottomSlope * maxLength * -0.01;
			// The floor runs from the back point at its elevation to the downhill point lowered by
			// that drop.
			var sweepPoints = new List<Point3D> { new Point3D(backPoint.X, backPoint.Y, firstElevation), new Point3D(downHillPoint.X, downHillPoint.Y, firstElevation + bottomSlope) };
			#endregion
			
			#region Get UTM coords across median - yellow line
			// Side to side
			var leftPoint = getLastNotNullPointInSurface(damCenter, damBottomRaster, bottomHeading - 90, out var leftElevation);
			var rightPoint = getLastNotNullPointInSurface(damCenter, damBottomRaster, bottomHeading + 90, out var rightElevation);
			var x1 = (damCenter - leftPoint).Length;
			var x2 = (damCenter - rightPoint).Length;
			// The cross profile's half-width is the larger centre-to-side distance, so it spans
			// both sides.
			var maxLength2 = Math.Max(x1, x2);

			// Example: 1 percent over a 20 m half-width puts the centre 0.2 m below the edges,
			// forming a shallow V.
			bottomSlope = damBottomCrossSlope * maxLength2 * -0.01;
			var sweepLine2 = new SweepLine { Points = sweepPoints.ToList() };
			sweepLine2.Profiles.Add(new SweepProfile(new[] { new Point(maxLength2 * -1, 0), new Point(0, bottomSlope), new Point(maxLength2, 0) }));
			#endregion

			// Draw the bottom
			SweepDesign.Apply(damBottomRaster, sweepLine2, null, null, null, cancellationToken);
			// Manual height: the floor is the average sweep elevation plus the height, e.g. 120
			// plus -3 gives 117, and each cell takes the lower of wall and floor but no lower than
			// that.
			if (manualDamBottomHeight != null) {
				var damFloor = double.MinValue;
				damFloor = sweepLine.Points.Average(p => p.Z) + manualDamBottomHeight.Value;
				mergeTakingLowest(damWallsRaster, damBottomRaster, damFloor);
			} else if (cutFillRatio != null) {
				var volumeToIgnore = 0.0;
				// Dividing by cell area puts the import volume in cell-heights, the same unit as
				// the volumes the callback returns.
				if (importVolume != null) volumeToIgnore = importVolume.Value / sourceRaster.CellArea; // Ignore the effect of the dam if it's only for holding used dirt
				var tempClone = damBottomRaster.Clone();  // GridHelpers.CutFillClipper changes grids directly, so a temp value must be used
				// The estimator calls this with trial vertical shifts; each call reloads the floor
				// grid, raises the walls or the shifted floor, whichever is higher, and reports
				// volume above, area above, volume below and area below the source terrain.
				var actualCutFillRatio = CutFillBias.EstimateVerticalShiftForVolumes(volumeToIgnore, cutFillRatio.Value, (bias) => {
					// Fast and faithful
					tempClone.Grid = damBottomRaster.GetGrid();
					mergeTakingHighest(damWallsRaster, tempClone, bias);
					var z = GridHelpers.UnitVolumeOfGridGreaterThan(sourceRaster.Grid, tempClone.Grid, damWallsRaster.NullValue);
					var c = GridHelpers.UnitVolumeOfGridLessThan(sourceRaster.Grid, tempClone.Grid, damWallsRaster.NullValue);
					var x = GridHelpers.UnitAreaOfGridGreaterThan(sourceRaster.Grid, tempClone.Grid, damWallsRaster.NullValue);
					var v = GridHelpers.UnitAreaOfGridLessThan(sourceRaster.Grid, tempClone.Grid, damWallsRaster.NullValue);
					return (z, x, c, v);
				}, 1,  out var exceededIterations).Item2;
				if (exceededIterations) Telemetry.Info("Full cut dam cut/fill balancer reached maximum iterations. Consider increasing limit because these dams are stranger than we imagined.", new (string, object)[] { ("cutFillRatio", cutFillRatio), ("finalRatio", actualCutFillRatio) });
				// tempClone holds the grid from the last shift the estimator tried, which becomes
				// the floor result.
				damBottomRaster.Grid = tempClone.Grid;  // convoluted solution because there are so many grids
			} else {
				Telemetry.Error("Shouldn't get here", new (string, object)[] { ("manualDamBottomHeight", manualDamBottomHeight), ("cutFillRatio", cutFillRatio), ("importVolume", importVolume) });
			}

			return damBottomRaster;
		}
		
		/// <summary>
		/// Estimates a uniform vertical shift for a target cut/fill ratio from volumes and areas
		/// above and below the raw grid.
		/// </summary>
		static double estimateCutBiasRequired(double targetCutFillRatio, double[,] rawGrid, double[,] targetGrid, double targetNullValue) {
			var z1 = GridHelpers.UnitVolumeOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
			var c1 = GridHelpers.UnitVolumeOfGridLessThan(rawGrid, targetGrid, targetNullValue);
			var x1 = GridHelpers.UnitAreaOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
			var v1 = GridHelpers.UnitAreaOfGridLessThan(rawGrid, targetGrid, targetNullValue);
			// Example: ratio 1, volume above 100 and below 60 give a net cut of (60 - 100) / 2 =
			// -20.
			var netCut = (targetCutFillRatio * c1 - z1) / (1 + targetCutFillRatio);
			// Spread over the 40 cells above and below, that -20 gives a shift of +0.5.
			var requiredBias = -1 * netCut / (x1 + v1);
			return requiredBias;
		}
		
		#region subroutines
		/// <summary>
		/// Formats the zero height, minimum, maximum and average of the sampled perimeter
		/// elevations; the zero height is the same average the walls are built at.
		/// </summary>
		static string generateCenterlineStats(IEnumerable<double> nonNullElevations) {
			var sb = new StringBuilder();
			sb.AppendLine("===================");
			sb.AppendLine("Dam Centerline Stats");
			sb.AppendLine("===================");
			var average = nonNullElevations.Average();
			sb.AppendLine("Zero Height: " + Units.FormatAsChosenLengthUnits(average));
			sb.AppendLine("(Zero height = height the sections are based off) ");
			sb.AppendLine("Min Height: " + Units.FormatAsChosenLengthUnits(nonNullElevations.Min()));
			sb.AppendLine("Max Height: " + Units.FormatAsChosenLengthUnits(nonNullElevations.Max()));
			sb.AppendLine("Average: " + Units.FormatAsChosenLengthUnits(average));
			return sb.ToString();
		}

		/// <summary>
		/// Where both rasters have values the floor cell becomes the higher of the wall and the
		/// shifted floor, e.g. wall 100 and floor 96 shifted by 2 give 100; where only the wall has
		/// a value the floor copies it, and cells with only a floor value are left alone.
		/// </summary>
		static void mergeTakingHighest(RasterStoreFast damDesign, RasterStoreFast damBottom, double damBottomOffset) {
			for (var x = 0; x < damDesign.ColumnCount; x++) {
				for (var y = 0; y < damDesign.RowCount; y++) {
					var designPixel = damDesign[x, y];
					var damPixel = damBottom[x, y];
					var designMaxSet = designPixel != damDesign.NullValue;
					var damMaxSet = damPixel != damDesign.NullValue;
					// both - dam bottom offset, cut max is false
					if (designMaxSet && damMaxSet) damBottom[x, y] = Math.Max(designPixel, damPixel + damBottomOffset);
					// design pixel only - offset?
					else if (designMaxSet) damBottom[x, y] = designPixel;
				}
			}
		}
		
		/// <summary>
		/// Where both rasters have values the floor cell becomes the lower of the two but no lower
		/// than the floor elevation, e.g. 100 and 95 with floor 97 give 97; where only the wall has
		/// a value the floor copies it.
		/// </summary>
		static void mergeTakingLowest(RasterStoreFast damDesign, RasterStoreFast damBottom, double lowestElevation) {
			for (var x = 0; x < damDesign.ColumnCount; x++) {
				for (var y = 0; y < damDesign.RowCount; y++) {
					var designGridValueAtPoint = damDesign[x, y];
					var damBottomGridValueAtPoint = damBottom[x, y];
					var bothSet = designGridValueAtPoint != damDesign.NullValue && damBottomGridValueAtPoint != damDesign.NullValue;
					// both - dam bottom offset, cut min is false
					if (bothSet) {
						var lowestValueBetweenTwoRasters = Math.Min(designGridValueAtPoint, damBottomGridValueAtPoint);
						damBottom[x, y] = lowestValueBetweenTwoRasters < lowestElevation ? lowestElevation : lowestValueBetweenTwoRasters;
					} else if (designGridValueAtPoint != damDesign.NullValue)
						damBottom[x, y] = designGridValueAtPoint;
				}
			}
		}

		/// <summary>
		/// Walks from the start point in 1-unit steps along the angle until a step finds no value
		/// on the line or anywhere in a band 500 units each side, returning that point and the last
		/// elevation seen.
		/// </summary>
		static Point getLastNotNullPointInSurface(Point startPoint, RasterStoreFast raster, double angleDegrees, out double firstElevation) {
			// find regions from the center point to the end of the field, round up a lot
			var curPoint = startPoint;
			// Band half-width across the walking direction, so gaps in an irregular shape don't
			// end the walk early.
			const int polyPerp = 500;
			firstElevation = raster.NullValue;
			while (true) {
				// Moves one unit along the heading per step.
				curPoint = Utility.MovePoint(curPoint, 1, angleDegrees);
				var val = raster.Grid.GetRasterValue(raster.Envelope, raster.NullValue, curPoint.X, curPoint.Y);
				// A value on the line itself keeps the walk going without scanning sideways.
				if (val != raster.NullValue) {
					firstElevation = val;
					continue;
				}
				var foundPt = false;
				// Scans 1001 points across the line, from -500 to +500 units, stopping at the
				// first one with a value.
				for (var i = polyPerp * -1; i <= polyPerp; i++) {
					Point curPt2 = Utility.MovePoint(curPoint, i, angleDegrees + 90);
					val = raster.Grid.GetRasterValue(raster.Envelope, raster.NullValue, curPt2.X, curPt2.Y);
					if (val != raster.NullValue) {
						firstElevation = val;
						foundPt = true;
						break;
					}
				}
				if (foundPt) continue;
				// Stops only when the whole crosswise band has no value, so the returned point
				// lies just beyond the shape.
				break;
			}
			return curPoint;
		}

		(List<double> Differences, double CellArea) calculateWaterFill(RasterStoreFast designRaster, SweepLine sweepLine) {
			// Only cells inside the sweep line's mask contribute water depths.
			var maskBits = sweepLine.GetBitmask(designRaster);
			// Filling depressions raises each pit to its spill level, so the difference from the
			// design is how deep water could stand there.
			var filledRaster = DepressionFiller.FillDepressions(designRaster);
			
			// Overflowing water is designated by difference
			var sortedDeltas = new List<double>();
			for (var x = 0; x < designRaster.ColumnCount; x++) {
				for (var y = 0; y < designRaster.RowCount; y++) {
					if (maskBits[x, y]) {
						// Each delta is how far the filled surface sits above the design at that
						// cell.
						sortedDeltas.Add(filledRaster[x, y] - designRaster[x, y]);
					}
				}
			}

			if (!sortedDeltas.Any()) throw new NotImplementedException("Need to handle this edge case");
			// Sorted ascending so the minimum and maximum depths are the first and last entries
			// and the volume sum can skip leading dry cells.
			sortedDeltas.Sort();
			return (sortedDeltas, designRaster.CellArea);
		}

		/// <summary>
		/// Volume of water in cubic metres for a given depth at the deepest cell, or with
		/// isQueryDepthOrPercent false a fraction of the full range where 1 means full.
		/// </summary>
		static double getVolumeOfWaterAt((List<double> Differences, double CellArea) resultFrom_calculateWaterFill, double query, bool isQueryDepthOrPercent = false, double freeboard = 0) {
			var sortedDeltas = resultFrom_calculateWaterFill.Differences;
			var cellArea = resultFrom_calculateWaterFill.CellArea;
			var maxDepth = getMaxDepth(resultFrom_calculateWaterFill, freeboard);
			// Depth mode: the water surface sits query above the deepest cell, e.g. sorted depths
			// [0,0,1,2,3], no freeboard, cell area 4 and query 1 give depthLimit 2 and volume 1 ×
			// 4 = 4.
			var depthLimit = maxDepth - query;
			// Fraction mode: the same depths with query 1 give depthLimit 0 and volume (1 + 2 + 3)
			// × 4 = 24.
			if (!isQueryDepthOrPercent) {
				var minDepth = getMinDepth(resultFrom_calculateWaterFill);
				depthLimit = (maxDepth - minDepth) * (1 - query) + minDepth;
			}
			// Subtracts freeboard and the limit from each depth; as the list is sorted, skipping
			// the leading non-positive values leaves only wet cells to sum.
			return sortedDeltas.Select(x => x - freeboard - depthLimit).SkipWhile(c => c <= 0).Sum() * cellArea;
		}
		
		/// <summary>
		/// Relies on the depths being sorted ascending.
		/// </summary>
		static double getMinDepth((List<double> Differences, double CellArea) resultFrom_calculateWaterFill) {
			return resultFrom_calculateWaterFill.Differences.First();
		}
		
		/// <summary>
		/// Freeboard lowers the highest usable water level; the result is clamped at zero so a
		/// large freeboard gives no negative depth.
		/// </summary>
		static double getMaxDepth((List<double> Differences, double CellArea) resultFrom_calculateWaterFill, double freeboard) {
			return Math.Max(0, resultFrom_calculateWaterFill.Differences.Last() - freeboard);
		}

		/// <summary>
		/// Cancels any earlier refresh, clears the chart, then builds the depth-against-volume
		/// chart on a background task and refreshes the analysis text.
		/// </summary>
		async Task refreshWaterModelAsync((List<double> Differences, double CellArea) cutsAndFills) {
			// Only the latest refresh keeps its token; an earlier one is cancelled through the
			// token source it was given.
			_refreshWaterModelCancellationToken?.Cancel();
			_refreshWaterModelCancellationToken = new CancellationTokenSource();
			var cancelToken = _refreshWaterModelCancellationToken.Token;
			
			_data.IsUpdatingWater = true;
			_data.WaterFillModel = null;
			// Without depths there is nothing to model, so the flag is cleared and the chart stays
			// null.
			if (cutsAndFills.Differences == null || !cutsAndFills.Differences.Any()) {
				_data.IsUpdatingWater = false;
				return; // Nothing to model
			}

			try {
				// The freeboard read here is what the chart uses.
				var plotModel = await Task.Run(() => DamOverlayEditor.refreshWaterModel(cutsAndFills, _data.FreeBoard, cancelToken), cancelToken);
				if (plotModel != null) {
					// The analysis text is rebuilt only when the chart could be built.
					_data.AnalysisInfo = $"{_data.EarthWorks}\n\n{_data.CenterlineStats}\n\n" + calculateWaterDepthStats();
					_data.WaterFillModel = plotModel;
					_data.WaterFillModel?.InvalidatePlot(true);
				}
			} catch (OperationCanceledException) { } finally {
				_data.IsUpdatingWater = false;
			}
		}

		/// <summary>
		/// Builds an area chart of stored volume against water depth from the minimum to the
		/// maximum depth in 100 steps.
		/// </summary>
		static PlotModel refreshWaterModel((List<double> Differences, double CellArea) cutsAndFills, double freeboard, CancellationToken cancelToken = default) {
			var pltModel = new PlotModel();
			var maxFillVolume = Units.CubicMeters2ChosenIrrigationVolumeUnits(getVolumeOfWaterAt(cutsAndFills, 1, false, freeboard));
			cancelToken.ThrowIfCancellationRequested();
			// The axis is drawn from right to left, and labels show each volume as a whole-number
			// percentage of the full volume, e.g. 250 of 1000 shows 25 percent.
			var valAxis = new LinearAxis {
				Position = AxisPosition.Bottom,
				LabelFormatter = x => (x / maxFillVolume).ToString("P0"),
				Title = "% Full",
				MajorStep = maxFillVolume / 10,
				StartPosition = 1,
				EndPosition = 0,
			};
			var minimumHeightForWater = Units.Meters2ChosenLengthUnits(getMinDepth(cutsAndFills));
			var maxHeightForWater = Units.Meters2ChosenLengthUnits(getMaxDepth(cutsAndFills, freeboard));
			// A zero depth range has nothing to plot; the caller then leaves the chart empty.
			if (minimumHeightForWater == maxHeightForWater) return null;
			var heightAxis = new LinearAxis { LabelFormatter = x => x + Units.CurrentLengthUnitAbbreviation(), Title = "Depth" };
			var areaSeries = new AreaSeries { Color = OxyColors.Blue, Fill = OxyColors.LightBlue};
			areaSeries.TrackerFormatString = "Volume={2:N2}" + Units.CurrentIrrigationVolumeUnitAbbreviation() + "\nDepth={4:N2}" + Units.CurrentLengthUnitAbbreviation();
			areaSeries.CanTrackerInterpolatePoints = true;
			cancelToken.ThrowIfCancellationRequested();
			// Example: a range of 0 to 2 in the chosen length unit steps by 0.02; each height is
			// converted back to metres for the volume query.
			for (var height = minimumHeightForWater; height < maxHeightForWater; height += (maxHeightForWater - minimumHeightForWater)/100) {
				var volume = getVolumeOfWaterAt(cutsAndFills, Units.ChosenLengthUnits2Meters(height), true, freeboard);
				areaSeries.Points.Add(new DataPoint(Units.CubicMeters2ChosenIrrigationVolumeUnits(volume), height));
			}
			cancelToken.ThrowIfCancellationRequested();
			pltModel.Axes.Add(heightAxis);
			pltModel.Axes.Add(valAxis);
			pltModel.Series.Add(areaSeries);
			return pltModel;
		}

		/// <summary>
		/// Replaces the previous preview surface with a clone of the source surface carrying the
		/// designed grid, adds it as a temporary design layer, and refreshes the cut/fill overlay.
		/// </summary>
		void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, RasterStoreFast designRaster) {
			if (ActiveDesignSurface != null) {
				// The previous preview is found by name; if it is no longer in the collection,
				// nothing is deleted.
				var indexForRemoval = elevationLayers.IndexOf(elevationLayers.Where(l => l.NameOrId == ActiveDesignSurface.NameOrId).FirstOrDefault());
				if (indexForRemoval != -1) LayerDelete.Execute(new Tuple<LayerVariablesCollection, int>(elevationLayers, indexForRemoval), MapControl);
			}
			ActiveDesignSurface = sourceLayer.Clone();
			ActiveDesignSurface.SurfaceType = SurfaceType.DesignLayer;
			ActiveDesignSurface.IsTemporaryLayer = true;
			ActiveDesignSurface.DisplayName = formatOutputName(ActiveDesignSurface.Name);
			// The preview takes the designed grid from the raster the design run wrote into.
			ActiveDesignSurface.GridLayer.Grid = designRaster.Grid;
			ActiveDesignSurface.IsActive = true;
			// Each preview is kept so PersistChangesAsync can make it permanent or a delete can
			// remove it.
			_createdDesignSurfaces.Add(ActiveDesignSurface);
			LayerAddDesignElevation.Execute(new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(ActiveDesignSurface, ActiveDesignSurface, 0, true, null), MapControl);
			// Cut/fill is computed against the selected source surface, not the clone.
			showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
		}

		/// <summary>
		/// Always removes the previous cut/fill raster first, so turning the option off or having
		/// no design simply hides it.
		/// </summary>
		void showCutFillSurfaceIfRequired(ElevationLayerVariables source, ElevationLayerVariables design) {		
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
			if (!_data.ShowCutFillSurface) return;
			if (design == null) return;
			var sourceOverlay = ElevationLayerVariables.CreateDifferenceLayer(new[] { design }, new[] { source },  out var _);
			// Zero differences are replaced with the null value, so unchanged cells drop out of
			// the difference bitmap.
			sourceOverlay.GridLayer.Grid = GridHelpers.ReplaceValueInPlace(sourceOverlay.GridLayer.Grid, 0, sourceOverlay.GridLayer.NullValue);
			var writeableBitmap = ElevationLayerVariables.CreateDifferenceBitmap(sourceOverlay);
			MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, sourceOverlay.GridLayer.Envelope, writeableBitmap);
		}
		
		public void DeleteCutFillSurface() {
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
		}
		
		// Delete the guide layer and sweep layer
		public void DeleteDesignedSurfacesAndGuides() {
			// Nothing to do when no surfaces were created or the current preview is no longer
			// among the elevation layers.
			if (!_createdDesignSurfaces.Any()) return;
			if (!_data.ElevationLayers.Any(l => l.NameOrId == ActiveDesignSurface?.NameOrId)) return;  // User may delete design surface before the temporary surface has been deleted there
			// After an apply, the temporary layers are removed, the latest permanent surface is
			// added back as the design layer, and the outline returns to the last applied sweep
			// line; before any apply, all temporary layers go and tracking is reset.
			if (_data.HasBeenApplied) {
				LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.ElevationLayers, _createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
				LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _guidelines.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
				// Picks the most recently created surface that was made permanent.
				var lastCreatedSurface = _createdDesignSurfaces.Where(l => !l.IsTemporaryLayer).LastOrDefault() as ElevationLayerVariables;  // There might be a few (FillDams can cause this after redo)
				if (lastCreatedSurface != null) LayerAddDesignElevation.Execute(new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(lastCreatedSurface, lastCreatedSurface, 0, true, null), MapControl);
				// If undoing, the last applied version becomes the active version, but the user shouldn't need to reapply if they had switched to a different tool without applying their most recent changes.
				// Without this "fix," the editor may start saying, "This dam has pending changes that have not been applied. Click the 'Apply Dam' button (which says something different)."
				_data.AutoUpdateChanges = false;
				// The sweep line is restored from the applied copy, and the vertices are rebuilt
				// from its points.
				_data.SweepLine = cloneSweepLineWithProfileTag(_data.OldSweepLine);
				_data.Vertices = _data.SweepLine.Points.ToPointsList();
			} else {
				LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.ElevationLayers, _createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
				LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _guidelines.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
				_createdDesignSurfaces.Clear();
				ActiveDesignSurface = null;
			}
		}

		public async Task PersistChangesAsync() {
			// A missing preview surface forces a new run before saving.
			if (!_data.ElevationLayers.Any(l => l.NameOrId == ActiveDesignSurface?.NameOrId))  // User may delete design surface before the temporary surface has been deleted there 
				_data.RequiresUpdate = true;
			// Stale changes are designed now with the busy indicator, since auto-update may be
			// off.
			if (_data.RequiresUpdate) { // The class is built for stepwise updates, not updating once after the last change
				await ApplyDamDesignAsync(true);
			}

			// So user entered values don't have to be reentered every time the user starts a sweep
			CacheUtil.SaveCachableValues(_data.Balance);

			// Convert surfaces to real surfaces
			foreach (var surface in _createdDesignSurfaces) surface.IsTemporaryLayer = false;
			// Every overlay layer in the collection is made permanent, not only the guides this
			// editor added.
			foreach (var layer in _data.OverlayLayers) layer.IsTemporaryLayer = false;

			// A copy of the applied sweep line, with its cross-section tags copied too, is kept so
			// a later delete can restore it.
			_data.OldSweepLine = cloneSweepLineWithProfileTag(_data.SweepLine);
			_data.HasBeenApplied = true;
			DeleteCutFillSurface();  // was a preview layer
		}

		/// <summary>
		/// Clones the sweep line and replaces each DamCrossSectionByNumbers tag with its own clone,
		/// matching profiles by index; other tags are left as the sweep line clone produced them.
		/// </summary>
		public SweepLine cloneSweepLineWithProfileTag(SweepLine from) {
			var clone = from.Clone();
			for (var i = 0; i < from.Profiles.Count; i++) {
				var tag = from.Profiles[i].Tag as DamCrossSectionByNumbers;
				// Assumes the clone has the same profiles in the same order as the source.
				if (tag != null) clone.Profiles[i].Tag = tag.Clone();
			}

			return clone;
		}
		#endregion
		#endregion

		static readonly int INFINITE_LINE_LENGTH = 1000;
	}
}
