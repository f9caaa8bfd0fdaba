/*
 * Draws one geometry layer's polygons, vertex nodes, cut line and in-progress new polygon as named
 * layers on a MapControl, and turns mouse input on them into editing commands. Setting EditMode
 * picks node editing, new-geometry drawing or cutting, and subscribes or unsubscribes the map's
 * mouse and draggable-point events through Activate and Deactivate. Each drawn node or polygon is
 * mapped back to a ShapeInfo (layer, polygon, vertex indices) in dictionaries keyed by generated
 * names or ids; handlers look these up to build the tuples passed to Commands. Property changes on
 * the layer drive Update, UpdateNode and opacity refreshes, and Update rebuilds both dictionaries,
 * so lookups only see shapes from the latest rebuild.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using CommonLib;
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;

namespace ControlGradeDesign
{
    /// <summary>
    /// One instance edits one layer; every map layer name it uses ends with that layer's Id, so
    /// several editors can share a MapControl.
    /// </summary>
    public class GeometryEditor2
    {
        #region Declaration

        /// <summary>
        /// Chosen through the EditMode property, whose setter also swaps cursors and event
        /// subscriptions.
        /// </summary>
        public enum EditState
        {
            None,  
            Edit,  // edit nodes and edit edges
            NewGeometry,
            Cut
        }

        /// <summary>
        /// Tracks the gesture in progress; it is reset to None by the EditMode setter, by a
        /// draggable point mouse-up and when a cut or new polygon is finished or cancelled.
        /// </summary>
        public enum InteractionMode
        {
            None,
            DraggingNode,        
            DraggingCutLine,
            DraggingNewGeometry,
            MultiSplitActive,
        }

        /// <summary>
        /// Boundary colors are applied in the constructor when the layer is a
        /// BoundaryLayerVariables.
        /// </summary>
        public static System.Windows.Media.Color BOUNDARY_LINE_COLOR = Colors.Black;
        public static System.Windows.Media.Color BOUNDARY_NODE_COLOR = Colors.LightGray;
        /// <summary>
        /// Static and therefore shared by all editors; the two-argument ShapeInfo constructor
        /// reassigns both region colors from ColorSchemeSettings each time it runs, so later
        /// editors pick up the scheme color.
        /// </summary>
        public static System.Windows.Media.Color REGION_LINE_COLOR = Colors.Red;
        public static System.Windows.Media.Color REGION_NODE_COLOR = Colors.Red;
        /// <summary>
        /// Name of the single hover node shown on the nearest edge; handlers compare against it to
        /// tell it apart from vertex nodes.
        /// </summary>
        const string POTENTIAL_NODE_NAME = "PNode";                                     
        /// <summary>
        /// Vertex node names are this prefix plus a counter value; draggable-point events whose key
        /// neither starts with it nor equals the hover name are ignored.
        /// </summary>
        public static string GEOMETRY_NODE_PREXIF = "GNode";
        /// <summary>
        /// Counter shared by all instances; each vertex node and each polygon shape takes the next
        /// value, so the first value handed out is 100001.
        /// </summary>
        private static volatile int _shapeId = 100000 ;

        /// <summary>
        /// Holds various identifying info for shapes that can be hit
        /// </summary>
        private class ShapeInfo
        {
            /// <summary>
            /// Maps one drawn item (vertex node, polygon or the hover node) back to its layer,
            /// polygon and vertex indices.
            /// </summary>
            public GeometryLayerVariables Layer { get; set; }
            /// <summary>
            /// This is the polygon that owns the shape, required for node splitting and 
            /// for reverse edge transition state lookup. 
            /// </summary>
            public RegionPolygon RegionPolygon { get; set; }
            /// <summary>
            /// Index into Layer.Vertices; -1 means unset, which UpdateOpacity uses to tell that the
            /// hover node is hidden.
            /// </summary>
            public int VertexIndex { get; set; }
            public int VertexIndex2 { get; set; }  // for edge shape only.            
            /// <summary>
            /// Set only for polygon entries; node entries carry DraggablePoint instead.
            /// </summary>
            public ShapePolyLineWithHoles Polyline { get; set; }
            public DraggablePoint DraggablePoint { get; set; }
            /// <summary>
            /// Besides leaving both vertex indices at -1, this overload refreshes the static region
            /// colors.
            /// </summary>
            public ShapeInfo(GeometryLayerVariables layer, RegionPolygon polygon)
                : this(layer, polygon, -1, -1)
            {
                REGION_LINE_COLOR = ColorSchemeSettings.Instance.RegionLineColor;
                REGION_NODE_COLOR = ColorSchemeSettings.Instance.RegionLineColor;
            }
            public ShapeInfo(GeometryLayerVariables layer, RegionPolygon polygon, int vertex)
                : this(layer, polygon, vertex, -1)
            {
            }
            public ShapeInfo(GeometryLayerVariables layer, RegionPolygon polygon,  int vertex, int vertex2)
            {
                Layer = layer;
                RegionPolygon = polygon;
                VertexIndex = vertex;
                VertexIndex2 = vertex2;                
            }
        }
           
        public Color LineColor { get; set; } = Colors.Red;
        public double LineThickness { get; set; } = 2;
        public double ActiveLineThickness { get; set; } = 4;
        public Color CutLineColor { get; set; } = Colors.Red;
        public double CutLineThickness { get; set; } = 2;
        public Color NodeColor { get; set; } = Colors.Red;
        public Color PotentialNodeColor { get; set; } = Colors.Cyan;
        public double NodeSize { get; set; } = 12;
        /// <summary>
        /// Translucent yellow (alpha 64) fill given to every polygon that contains the hovered
        /// vertex.
        /// </summary>
        public Brush RelatedPolygonBrush { get; set; } = new SolidColorBrush(Color.FromArgb(64, 255, 255, 0));

        /// <summary>
        /// Same shapes as the Polyline of each _polygonInfos entry; passed as a whole to
        /// UpdateInteractiveShapes.
        /// </summary>
        private readonly List<ShapePolyLineWithHoles> _polygons = new List<ShapePolyLineWithHoles>();
        /// <summary>
        /// Keyed by the shape id passed to ShapePolyLineWithHoles, rebuilt by addLayerShapes.
        /// </summary>
        private readonly Dictionary<int, ShapeInfo> _polygonInfos = new Dictionary<int, ShapeInfo>();
        /// <summary>
        /// Keyed by the node's PointName, which is also the key reported by draggable-point events
        /// and the Tag found by hit testing.
        /// </summary>
        private readonly Dictionary<string, ShapeInfo> _nodeInfos = new Dictionary<string, ShapeInfo>();
        /// <summary>
        /// Scratch list filled by ShapeHitTestResult during one hit test and cleared before the
        /// next.
        /// </summary>
        private readonly List<DependencyObject> _shapesHitResult = new List<DependencyObject>();

        #region member variables

        /// <summary>
        /// Vertex position at the start of a drag; sent with every RegionMoveVertex so the command
        /// can refer back to the original place.
        /// </summary>
        private Point _dragUndoPoint;
        /// <summary>
        /// Snapshot of the layer geometry taken at mouse-down, used as the "before" state when a
        /// drag ends in a vertex merge.
        /// </summary>
        private GeometryState _dragUndoState;
        private bool _dragStartNoGeometryErrors; // only true if geometry has no errors at start of drag
        private ShapeInfo _draggingShapeInfo = null;
        /// <summary>
        /// Only DraggingNode, DraggingCutLine and DraggingNewGeometry are set by the shown code.
        /// </summary>
        private InteractionMode _interactionMode;
        private ShapeInfo _highlightedEdgeInfo = null; 
        private ShapeInfo _highlightedNodeInfo = null;
        /// <summary>
        /// Polygons currently filled with RelatedPolygonBrush, kept so they can be set back to
        /// transparent when the hover moves on.
        /// </summary>
        private List<IShape> _highlightedPolygons = null;
        /// <summary>
        /// First point of the cut line, fixed at the first click of a cut.
        /// </summary>
        private Point _cutLineStart;
        /// <summary>
        /// Location of the last finished cut or added polygon; a press at exactly this point does
        /// not start a new gesture.
        /// </summary>
        private Point _lastDrawPoint;
        /// <summary>
        /// Guards Activate and Deactivate so map events are never subscribed twice or removed when
        /// not subscribed.
        /// </summary>
        protected bool _active = false;
        /// <summary>
        /// True when the layer already had an Editor at construction; such an editor does not
        /// register itself, does not listen to property changes and does not refresh the thumbview.
        /// </summary>
        protected bool _isPrintEditor = false;
        
        protected LayerVariables _layerVariables = null;
        private EditState _editMode;
        private int _zIndex;

        #endregion        
        #region Lazy-loaded Shapes and DragPoints

        /// <summary>
        /// Backing fields for the lazily created properties below; each is built on first access.
        /// </summary>
        private Brush _transparentBrush_ = null;        
        private ShapeLine _cutLine_ = null;
        private ShapePolyLine _newGeometryLine_ = null;
        private DraggablePoint _potentialNode_ = null;
        private ShapeInfo _potentialNodeInfo_ = null;        

        #endregion

        #region property - internal

        /// <summary>
        /// Fully transparent fill for polygons; unlike a null fill, a transparent brush still takes
        /// part in WPF hit testing.
        /// </summary>
        private Brush _transparentBrush
        {
            get 
            {
                if (_transparentBrush_ == null)
                {
                    _transparentBrush_ = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                }
                return _transparentBrush_;
            }
        }
        /// <summary>
        /// Created once with the CutLineColor and CutLineThickness current at first access;
        /// changing those properties later does not restyle it.
        /// </summary>
        private ShapeLine _cutLine
        {
            get
            {
                if (_cutLine_ == null)
                {
                    _cutLine_ = new ShapeLine()
                    {
                        DisplayLabel = false,
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0, 0),
                        LineColor = CutLineColor,
                        LineWidth = CutLineThickness,
                        Dash = DashStyles.Dash,
                        EndCap = PenLineCap.Round
                    };
                }
                return _cutLine_;
            }
        }
        /// <summary>
        /// deleteNewGeometry clears the backing field, so each new drawing starts with a fresh line
        /// whose Points are unset.
        /// </summary>
        private ShapePolyLine _newGeometryLine 
        {
            get
            {
                if (_newGeometryLine_ == null)
                {
                    _newGeometryLine_ = new ShapePolyLine()
                    {
                        DisplayLabel = false,
                        LineColor = LineColor,
                        LineWidth = LineThickness
                    };
                }
                return _newGeometryLine_; 
            }
        }

        #region map-layer names
        /// <summary>
        /// With no layer the suffix is 0, so layer-less editors would share names.
        /// </summary>
        public string MapperLayerPotentialNode
        {
            get { return "PotentialNode" + _layerId; }            
        }

        public string MapperLayerCutLine
        {
            get { return "CutLine" + _layerId; }
        }    

        public string MapperLayerNewGeometry
        {
            get { return "NewGeometry" + _layerId; }
        }
        #endregion

        /// <summary>
        /// Creating the point also attaches it to _potentialNodeInfo, so both must exist together.
        /// </summary>
        private DraggablePoint _potentialNode
        {
            get
            {
                if (_potentialNode_ == null)
                {
                    _potentialNode_ = new DraggablePoint()
                    {
                        CenterUtm = new Point(0, 0),
                        DisplayName = false,
                        PointName = POTENTIAL_NODE_NAME,
                        PointToolTip = "Click to insert vertex at this location",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = PotentialNodeColor,
                        PixelWidth = NodeSize,
                        PixelHeight = NodeSize

                    };
                    _potentialNodeInfo.DraggablePoint = _potentialNode_;
                }
                return _potentialNode_;
            }
        }

        /// <summary>
        /// The layer is taken from Layer at first access only if it is a GeometryLayerVariables;
        /// otherwise Layer stays null until showPotentialNode fills it from a nearest-edge match.
        /// </summary>
        private ShapeInfo _potentialNodeInfo
        {
            get
            {
                if (_potentialNodeInfo_ == null)
                {
                    _potentialNodeInfo_ = (Layer != null && Layer is GeometryLayerVariables)
                        ? new ShapeInfo((GeometryLayerVariables)Layer, null)
                        : new ShapeInfo(null, null);
                }
                return _potentialNodeInfo_;
            }
        }
        #endregion
        /// <summary>
        /// Every assignment, even of the same value, discards the cut line and partial polygon,
        /// resets the gesture, hides the hover node and rebuilds or removes the vertex nodes before
        /// switching the cursor and event subscriptions.
        /// </summary>
        public EditState EditMode
        {
            get { return _editMode; }
            set
            {
                // Must be stored first because tryShowNodes reads _editMode to decide whether
                // nodes are shown.
                _editMode = value;
                deleteCutLine();
                deleteNewGeometry();
                _interactionMode = InteractionMode.None;
                ShowPotentialNode(false);
                tryShowNodes();
                switch (_editMode)
                {
                    case EditState.None:                        
                        //turn off drag feature
                        MapControl.TypeOfCursor = MappingCursorType.Default;
                        // In None mode all map event handlers are removed, so no editing input
                        // reaches this editor.
                        Deactivate();
                        break;
                    case EditState.Edit:
                        //enable drag feature
                        MapControl.TypeOfCursor = EditCursor;
                        Activate();                        
                        break;
                    case EditState.NewGeometry:
                        //turn off drag feature                        
                        MapControl.TypeOfCursor = MappingCursorType.Cross;
                        Activate();
                        break;
                    case EditState.Cut:
                        //turn off drag feature                        
                        MapControl.Cursor = Cursors.Pen;
                        Activate();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Always returns the default cursor.
        /// </summary>
        public MappingCursorType EditCursor
        {
            get
            {
                return MappingCursorType.Default;
            }
        }

        /// <summary>
        /// The setter only touches the map when the value changes; the nodes layer and cut line
        /// read ZIndex when they are next drawn.
        /// </summary>
        public int ZIndex
        {
            get => _zIndex;
            set
            {
                if (value == _zIndex)
                {
                    return;
                }
                _zIndex = value;
                setZIndex(_zIndex);
            }
        }
        #endregion
        #region constructor/destructor
        /// <summary>
        /// Draws with a base z-index of 0.
        /// </summary>
        public GeometryEditor2(MapControl mapper, LayerVariables layer) :
            this(mapper, layer, 0)
        { }
        public GeometryEditor2(MapControl mapper, LayerVariables layer, int zIndex)
        {
            // Only the map is required; a null layer gives an editor that registers nothing and
            // draws nothing.
            if(mapper == null)
            {
                throw new ArgumentNullException(nameof(mapper));
            }
            MapControl = mapper;
            _layerVariables = layer;
            _zIndex = zIndex;

            if (layer != null)
            {
                // Whether the layer already has an Editor decides if this instance is the layer's
                // main editor or a secondary print editor.
                _isPrintEditor = (layer.Editor != null);
                if(!_isPrintEditor)
                { 
                    layer.Editor = this;
                    layer.PropertyChanged += new PropertyChangedEventHandler(OnLayerPropertyChanged);
                }

                // Only boundary layers get the boundary colors; every other layer type uses the
                // region colors.
                if (layer is BoundaryLayerVariables)
                {
                    LineColor = BOUNDARY_LINE_COLOR;
                    NodeColor = BOUNDARY_NODE_COLOR;
                }
                else
                {
                    LineColor = REGION_LINE_COLOR;
                    NodeColor = REGION_NODE_COLOR;
                }

                // Inactive layers are not drawn here; UpdateActiveState draws them once IsActive
                // becomes true.
                if(layer.IsActive)
                {
                    Update();
                    UpdateOpacity();
                }
            }
        }

        #endregion

        #region public variables 

        public LayerVariables Layer { get { return _layerVariables; } }

        public LayerVariablesCollection TargetLayersCollection { get; set; }
        public MapControl MapControl { get; set; }

        #endregion
              

        #region event handlers and helpers
        /// <summary>
        /// Entry for presses on draggable points: keys are filtered to this editor's node names,
        /// the right button is checked first so pressing both buttons deletes, and the left button
        /// inserts or starts a drag.
        /// </summary>
        private void onDraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            if(EditMode == EditState.None)
            {
                return;
            }

            string key = dragData.Key;
            if(!key.StartsWith(GEOMETRY_NODE_PREXIF) && key != POTENTIAL_NODE_NAME)
            {
                return;
            }

            bool rightMouse = Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed;
            bool leftMouse = Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;

            // Delete a node on right mouse
            if (rightMouse)
            {
                onDraggablePointRightMouseDown(sender, key, dragData.Value);
            }
            else if (leftMouse)
            {
                // add node on mouse    
                onDraggablePointLeftMouseDown(sender, key, dragData.Value);
            }
        }
        /// <summary>
        /// A left press on the hover node inserts a vertex between VertexIndex and VertexIndex2 at
        /// the clicked point; on a vertex node it records the undo data and starts a drag.
        /// </summary>
        private void onDraggablePointLeftMouseDown(object sender, string name, Point point)
        {
            ShapeInfo info;
            if(name == POTENTIAL_NODE_NAME)
            {
                info = _potentialNodeInfo;
                // The hover node's layer can still be null when _potentialNodeInfo was created
                // before any edge match, so the insert is abandoned with a message and telemetry.
                if (info.Layer == null)
                {
                    MessageBox.Show("It couldn't find the layer to add a new node.", "Failed to add a new node");
                    Telemetry.TrackException(new ArgumentNullException("layer"));
                    Telemetry.Info($"Layer.TypeAndName={Layer?.TypeAndName}, LayerMapperId={Layer?.MapperId}, VertexIndex={info.VertexIndex}, VertexIndex2={info.VertexIndex2}"); ;
                    return;
                }
                var parameters = Tuple.Create((LayerVariables)info.Layer, info.VertexIndex, info.VertexIndex2, point);
                Commands.RegionInsertVertex.Execute(parameters, MapControl);
                return;
            }

            if (!_nodeInfos.TryGetValue(name, out info))
            {
                return;
            }
            // These values must be captured before the first drag event, because moveVertex sends
            // _dragUndoPoint and may use _dragUndoState and _dragStartNoGeometryErrors.
            _draggingShapeInfo = info;
            _dragUndoState = _draggingShapeInfo.Layer.GetGeometryState();
            _dragStartNoGeometryErrors = (_draggingShapeInfo.Layer.IsGeometryValidAndTryFix() == GeometryValidityErrors.None);
            _dragUndoPoint = _draggingShapeInfo.Layer.Vertices[_draggingShapeInfo.VertexIndex];
            _interactionMode = InteractionMode.DraggingNode;
        }

        /// <summary>
        /// Right press on the hover node deletes the edge it sits on; on a vertex node it deletes
        /// that vertex.
        /// </summary>
        private void onDraggablePointRightMouseDown(object sender, string name, Point point)
        {
            ShapeInfo info;
            if (name == POTENTIAL_NODE_NAME && _potentialNodeInfo != null)
            {
                // commands update potential node info
                var parameters = Tuple.Create<GeometryLayerVariables, int, int>(_potentialNodeInfo.Layer, _potentialNodeInfo.VertexIndex, _potentialNodeInfo.VertexIndex2);
                Commands.RegionDeleteEdge.Execute(parameters, MapControl);
                return;
            }

            if (!_nodeInfos.TryGetValue(name, out info))
            {
                return;
            }
            var parameters2 = Tuple.Create<LayerVariables, int>(info.Layer, info.VertexIndex); ;
            Commands.RegionDeleteVertex.Execute(parameters2, MapControl);
        }
                
        
        /// <summary>
        /// Each drag step moves the vertex with the dragging flag set; the hover node passes the
        /// key filter but is not in _nodeInfos, so it cannot be dragged.
        /// </summary>
        private void onDraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (EditMode == EditState.None)
            {
                return;
            }

            string key = dragData.Key;
            if (!key.StartsWith(GEOMETRY_NODE_PREXIF) && key != POTENTIAL_NODE_NAME)
            {
                return;
            }
            ShapeInfo info;

            if (!_nodeInfos.TryGetValue(key, out info))
            {
                return;
            }
            // The value is in map coordinates, the same space as layer.Vertices.
            Point p = dragData.Value; // point is in model-space (Mapper space).       
            moveVertex(info.Layer, info.VertexIndex, p.X, p.Y, true /* while dragging */);
        }
        /// <summary>
        /// The final move is sent only when a node drag is in progress and neither coordinate of
        /// the drop point is zero; in every case the gesture ends.
        /// </summary>
        private void onDraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (EditMode == EditState.None)
            {
                return;
            }

            string key = dragData.Key;
            if (!key.StartsWith(GEOMETRY_NODE_PREXIF) && key != POTENTIAL_NODE_NAME )
            {
                return;
            }

            if (_interactionMode == InteractionMode.DraggingNode && dragData.Value.X != 0.0 && dragData.Value.Y != 0.0)
            {
                ShapeInfo info;
                if (!_nodeInfos.TryGetValue(key, out info))
                {
                    return;
                }
                Point p = dragData.Value;                
                moveVertex(info.Layer, info.VertexIndex, p.X, p.Y, false /* final move */);
            }
            _interactionMode = InteractionMode.None;            
            
        }
        /// <summary>
        /// Intermediate moves and most final moves become a RegionMoveVertex command; a final move
        /// in Edit mode on a region layer may instead merge the moved vertex with a close neighbour
        /// after the user agrees.
        /// </summary>
        private void moveVertex(GeometryLayerVariables layer, int vertexIndex, double x, double y, bool dragging)
        {
            RegionLayerVariables regionLayer = Layer as RegionLayerVariables;
            if(EditMode == EditState.Edit
                && !dragging
                && regionLayer != null
                && regionLayer.CouldOptimizeLastMovedVertex()
                && MessageBoxHelper.Show("This node is now very close to another node - Do you want to simplify your region to merge them?",
                    "Region Editing",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The map layers are cleared before the vertices change, and Update redraws
                // afterwards, so no shapes refer to removed vertex indices.
                Clear();
                regionLayer.OptimizeVertices(_dragStartNoGeometryErrors);
                // Records the merge as one geometry change from the state captured at mouse-down
                // to the state after optimising, so it can be undone in one step.
                ControlOverlays.Commands.UpdateGeometryParameters.Execute(Tuple.Create((LayerVariables)Layer, _dragUndoState, regionLayer.GetGeometryState()), MapControl);
                Update();
                return;
            }                      
            Point p = new Point(x, y);
            // move is updated directly.
            var parameters = Tuple.Create((LayerVariables)layer, vertexIndex, 0, p, dragging, _dragUndoPoint);
            Commands.RegionMoveVertex.Execute(parameters, MapControl);
        }
        /// <summary>
        /// Resets the hover node's edge so later clicks and UpdateOpacity treat it as hidden.
        /// </summary>
        private void invalidatePotentialNode()
        {
            this._potentialNodeInfo.VertexIndex = -1;
            this._potentialNodeInfo.VertexIndex2 = -1;
            this._potentialNodeInfo.RegionPolygon = null;
        }

        /// <summary>
        /// Finds the point on any drawn polygon edge nearest to the cursor and shows the hover node
        /// there if it is close enough. Distances are squared map-space lengths, so the limit is 50
        /// map units: an edge 30 units away gives 900 &lt;= 2500 and shows the node, one 60 units
        /// away gives 3600 and hides it. With no polygons minDist stays at MaxValue, so info is
        /// never dereferenced while null.
        /// </summary>
        private void showPotentialNode(Point geoPosition, bool show)
        {
            if(!show)
            {
                ShowPotentialNode(false);                
                return;
            }
            double minDist = double.MaxValue;
            Point target = new Point();
            ShapeInfo info = null;
            GeometryLayerVariables layer = Layer as GeometryLayerVariables;
            if (layer != null)
            {
                // Only polygons drawn by addLayerShapes are searched; empty polygons were skipped
                // there.
                foreach(RegionPolygon polygon in _polygonInfos.Select(p => p.Value.RegionPolygon))
                {
                    for(int n = 0; n < polygon.Count; ++n)
                    {                        
                        // Polygon entries are indices into layer.Vertices; at n == 0 the previous
                        // index is the last one, so the closing edge is included. For [4, 7, 9]
                        // the edges are 9-4, 4-7 and 7-9.
                        int index1 = n == 0 ? polygon[polygon.Count - 1] : polygon[n - 1];
                        int index2 = polygon[n];
                        Point p1 = layer.Vertices[index1];
                        Point p2 = layer.Vertices[index2];
                        Point nearest = CommonLib.HelperCode.PolyLineUtils.GetNearestPointOnLineSegment(p1, p2, geoPosition);
                        double dist = (geoPosition - nearest).LengthSquared;
                        if (dist < minDist)
                        {
                            minDist = dist;
                            info = new ShapeInfo(layer, polygon, index1, index2);
                            target = nearest;
                        }
                    }
                }
            }
            if(minDist <= 50 * 50)
            {
                // The shared hover info is updated in place, so click handlers see the edge of the
                // most recent match.
                ShapeInfo pinfo = _potentialNodeInfo;
                pinfo.Layer = info.Layer;
                pinfo.VertexIndex = info.VertexIndex;
                pinfo.VertexIndex2 = info.VertexIndex2;
                DraggablePoint point = _potentialNode;
                point.CenterUtm = target;
                MapControl.UpdateDraggablePointsLayer(MapperLayerPotentialNode, new List<DraggablePoint>() { point }, true, false, 1);
                // Puts the hover node layer at z-index -1.
                MapControl.SetLayerZIndex(MapperLayerPotentialNode, -1);
                ShowPotentialNode(true);
                return;
            }
            ShowPotentialNode(false);
        }
        #endregion 
        #region opacity
        
        /// <summary>
        /// Hiding sets the layer's opacity to 0 instead of deleting it and invalidates the edge
        /// indices; showing uses the layer's Opacity percentage, so 80 becomes 0.8.
        /// </summary>
        public void ShowPotentialNode(bool show)
        {
            if(Layer == null)
            {
                return;
            }
            if(!show)
            {
                MapControl.SetLayerOpacity(MapperLayerPotentialNode, 0);
                invalidatePotentialNode();
                return;
            }
            GeometryLayerVariables layer = _potentialNodeInfo.Layer;
            double opacity = (layer != null) ? layer.Opacity / 100.0 : 0;
            MapControl.SetLayerOpacity(MapperLayerPotentialNode, opacity);
        }
        #endregion
        #region mouse and draw events

        #region mouse
        /// <summary>
        /// Map layer names for this editor's polygons, edges and nodes, all suffixed with the layer
        /// Id.
        /// </summary>
        private string _mapperLayerNamePolygons => "Polygons" + _layerId;
        private string _mapperLayerNameEdges => "Edges" + _layerId;
        private string _mapperLayerNameNodes => "Nodes" + _layerId;

        private int _layerId
        {
            get { return (Layer != null) ? Layer.Id : 0; }
        }

        /// <summary>
        /// Edit mode is not handled here because node presses arrive through the draggable-point
        /// events; a press with ClickCount above 1 finishes a new polygon.
        /// </summary>
        private void onMapperMouseDown(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            switch(EditMode)
            {
                case EditState.Cut:
                    processMouseDown_Cut(e.location_Real);
                    break;
                case EditState.NewGeometry:
                    if(e.MouseEventArgs.ClickCount > 1)
                    {
                        processMouseDoubleClick_NewGeometry(e.location_Real);
                    }
                    else
                    {
                        processMouseDown_NewGeometry(e.location_Real);
                    }
                    break;

            }
        }

        private void onMapperMouseMove(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            switch (EditMode)
            {
                case EditState.Cut:
                    processMouseMove_Cut(e.location_Real);
                    break;
                case EditState.NewGeometry:
                    processMouseMove_NewGeometry(e.location_Real);
                    break;
                case EditState.Edit:
                    processMouseMove_EditAll(sender, e);
                    break;                    
            }
        }

        /// <summary>
        /// Leaving the map hides the hover node so it is not left on screen.
        /// </summary>
        private void onMapperMouseLeave(object sender, MouseEventArgs e)
        {
            ShowPotentialNode(false);
        }
        private void onMapperShapeMouseDown(object sender, OnShapeMouseButtonEventArgs e)
        {
            // not used now
        }
        /// <summary>
        /// Updates the hover node only while no gesture is in progress, then hit tests at the
        /// cursor's pixel position and highlights the polygons around the first tagged ellipse,
        /// rectangle or polygon that maps to a known node.
        /// </summary>
        private void processMouseMove_EditAll(object sender, MapControl.OnMouseMoveEventArgs e)
        {                        
            var interactionNone = _interactionMode == InteractionMode.None;
            showPotentialNode(e.location_Real, interactionNone);
            
            ShapeInfo info = null;
            // The list is a shared field, so it must be emptied before each hit test.
            _shapesHitResult.Clear();
            VisualTreeHelper.HitTest(
                MapControl, null,
                new HitTestResultCallback(ShapeHitTestResult),
                new PointHitTestParameters(e.location_Pixel)
            );
            foreach (var visual in _shapesHitResult)
            {
                if (visual is System.Windows.Shapes.Ellipse || visual is System.Windows.Shapes.Rectangle || visual is System.Windows.Shapes.Polygon)
                {
                    // The Tag is used as a key into _nodeInfos, so it must hold the node's
                    // PointName.
                    string tag = ((System.Windows.Shapes.Shape)visual).Tag as string;
                    if (!string.IsNullOrEmpty(tag))
                    {
                        if (tag == POTENTIAL_NODE_NAME)
                        {
                            info = _potentialNodeInfo;
                        }
                        else
                        {
                            _nodeInfos.TryGetValue(tag, out info);
                        }
                        if (info != null)
                        {
                            break;
                        }
                    }
                }
            }
            // A null info clears any current highlight.
            highlightNodePolygons(info);
        }

        /// <summary>
        /// Collects every visual under the point and keeps going so the loop above can pick from
        /// all of them.
        /// </summary>
        public HitTestResultBehavior ShapeHitTestResult(HitTestResult result)
        {
            _shapesHitResult.Add(result.VisualHit);            
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// A null polygon fills every drawn polygon; otherwise only the first entry for that
        /// polygon is filled and the loop stops.
        /// </summary>
        public void SetPolygonFill(RegionPolygon polygon, Brush fill)
        {
            // polygon can be null when setting all
            var shapes = new List<IShape>();
            foreach(ShapeInfo info in _polygonInfos.Values)
            {
                if(polygon == null || info.RegionPolygon == polygon)
                {
                    info.Polyline.Fill = fill;
                    shapes.Add(info.Polyline);
                    if(polygon != null)
                    {
                        break;
                    }
                }
            }
            MapControl.UpdateInteractiveShapes(_mapperLayerNamePolygons, shapes);
        }

        /// <summary>
        /// Non-polygon shapes in the list are passed through unchanged; a null or empty list leaves
        /// the map untouched.
        /// </summary>
        private void setPolygonsFill(string layerName, List<IShape> shapes, Brush fill)
        {
            if(shapes == null || shapes.Count == 0)
            {
                return;
            }
            foreach(IShape shape in shapes)
            {
                if(shape is ShapePolyLineWithHoles)
                {
                    ((ShapePolyLineWithHoles)shape).Fill = fill;
                }
            }
            MapControl.UpdateInteractiveShapes(layerName, shapes);
        }
        /// <summary>
        /// When the hovered node changes, the previously highlighted polygons go back to the
        /// transparent fill, then every polygon containing the new node's vertex is filled;
        /// hovering the same node again refills the same polygons.
        /// </summary>
        private void highlightNodePolygons(ShapeInfo nodeInfo)
        {
            if(_highlightedNodeInfo != null && _highlightedNodeInfo != nodeInfo)
            { // restore the previous fill
                string layer = _mapperLayerNamePolygons;
                setPolygonsFill(layer, _highlightedPolygons, _transparentBrush);
                _highlightedNodeInfo = null;
                _highlightedPolygons = null;
            }            
            if(nodeInfo != null)
            {
                string layer = _mapperLayerNamePolygons;
                // For the hover node this is the first end of its edge; after hiding the index is
                // -1, which no polygon contains.
                var shapes = getNodePolygonShapes(nodeInfo.VertexIndex);
                setPolygonsFill(layer, shapes, RelatedPolygonBrush);
                _highlightedNodeInfo = nodeInfo;
                _highlightedPolygons = shapes;
            }
        }
        /// <summary>
        /// Nodes are only drawn in Edit mode; otherwise their map layer is deleted. Each rebuild
        /// gives every vertex a fresh name, so keys from an earlier rebuild no longer resolve.
        /// </summary>
        private void tryShowNodes()
        {
            bool show = (_editMode == EditState.Edit);
            GeometryLayerVariables layer = Layer as GeometryLayerVariables;
            if (layer == null)
            {
                return;
            }
            if (!show)
            {                                
                MapControl.DeleteDraggablePointsLayers(_mapperLayerNameNodes);
                return;
            }
            _nodeInfos.Clear();

            var points = new List<DraggablePoint>(layer.Vertices.Count);
            for (int n = 0; n < layer.Vertices.Count; ++n)
            {
                var vertex = layer.Vertices[n];
                // The counter only grows, for example GNode100001, GNode100002, so names never
                // repeat within a run.
                string pointName = GEOMETRY_NODE_PREXIF + (++_shapeId);
                var point = new DraggablePoint()
                {
                    CenterUtm = vertex,
                    PointName = pointName,
                    DisplayName = false,
                    PointToolTip = "Click and drag to move vertex",
                    DraggablePointType = DraggablePointTypes.Circle,
                    FillColor = this.NodeColor,
                    PixelWidth = NodeSize,
                    PixelHeight = NodeSize
                };
                // Node entries have no polygon; the polygons around a node are found later by
                // vertex index.
                ShapeInfo info = new ShapeInfo(layer, null, n)
                {
                    DraggablePoint = point
                };
                _nodeInfos.Add(pointName, info);
                points.Add(point);
            }
            string name = _mapperLayerNameNodes;
            // Nodes use the base z-index, the same as the polygon layer.
            MapControl.UpdateDraggablePointsLayer(name, points, true, true, 1);
            MapControl.SetLayerZIndex(name, ZIndex);
        }

        #endregion
       
        /// <summary>
        /// Edges sit two above the base and polygons at the base; the nodes layer takes ZIndex when
        /// next rebuilt.
        /// </summary>
        private void setZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(_mapperLayerNameEdges, zIndex + 2);
            MapControl.SetLayerZIndex(_mapperLayerNamePolygons, zIndex);
        }

        #endregion

        #region public functions

        /// <summary>
        /// Subscribes all map mouse and draggable-point handlers once; the _active guard makes
        /// repeated calls harmless.
        /// </summary>
        public void Activate()
        {
            if (_active) { return; }
            MapControl.DraggablePointMouseDownEvent += new MapControl.PointDraggedEventHandler(onDraggablePointMouseDown);
            MapControl.DraggablePointDraggedEvent += new MapControl.PointDraggedEventHandler(onDraggablePointDraggedEvent);
            MapControl.DraggablePointMouseUpEvent += new MapControl.PointDraggedEventHandler(onDraggablePointMouseUpEvent);
            MapControl.ShapeMouseDown += new MapControl.ShapeMouseDownEventHandler(onMapperShapeMouseDown);
            MapControl.OnMouseDownEvent += new MapControl.OnMouseDownHandler(onMapperMouseDown);
            MapControl.OnMouseMoveEvent += new MapControl.OnMouseMoveHandler(onMapperMouseMove);
            MapControl.OnMouseLeaveEvent += new MapControl.OnMouseLeaveHandler(onMapperMouseLeave);
            _active = true;
        }
        /// <summary>
        /// Removes exactly the handlers Activate added.
        /// </summary>
        public void Deactivate()
        {
            if (!_active) { return; }
            MapControl.DraggablePointMouseDownEvent -= onDraggablePointMouseDown;
            MapControl.DraggablePointDraggedEvent -= onDraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent -= onDraggablePointMouseUpEvent;
            MapControl.ShapeMouseDown -= onMapperShapeMouseDown;
            MapControl.OnMouseDownEvent -= onMapperMouseDown;
            MapControl.OnMouseMoveEvent -= onMapperMouseMove;
            MapControl.OnMouseLeaveEvent -= onMapperMouseLeave;
            _active = false;
        }
        /// <summary>
        /// "Geometry" rebuilds everything, while "Vertex" moves only the last moved node and its
        /// polygons before refreshing the thumbview.
        /// </summary>
        protected virtual void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var geometryLayer = Layer as GeometryLayerVariables;
            switch (args.PropertyName)
            {
                case "Opacity":
                    UpdateOpacity();
                    break;
                case "IsActive":
                    UpdateActiveState();
                    break;
                case "Geometry":
                    Update();
                    break;
                case "Vertex":
                    UpdateNode(geometryLayer.LastMovedVertex);
                    Layer.UpdateThumbview();
                    break;
            }
        }
        /// <summary>
        /// Converts the layer's percentage opacity to 0..1 for nodes, polygons and edges; the hover
        /// node only follows while it is shown, otherwise it stays at 0.
        /// </summary>
        protected virtual void UpdateOpacity()
        {
            double opacity = Layer.Opacity / 100.0;
            MapControl.SetLayerOpacity(_mapperLayerNameNodes, opacity);
            MapControl.SetLayerOpacity(_mapperLayerNamePolygons, opacity);
            MapControl.SetLayerOpacity(_mapperLayerNameEdges, opacity);
            if(_potentialNodeInfo.VertexIndex >= 0)
            {
                MapControl.SetLayerOpacity(MapperLayerPotentialNode, opacity);
            }
        }        
        /// <summary>
        /// An active layer is redrawn at its current opacity; an inactive one has all its map
        /// layers removed.
        /// </summary>
        protected virtual void UpdateActiveState()
        {            
            if (Layer.IsActive)
            {
                Update();
                UpdateOpacity();
                return;
            }
            Clear();
        }

        /// <summary>
        /// Full redraw in a fixed order: remove old map layers, hide the hover node, rebuild nodes
        /// (which refills _nodeInfos), then rebuild polygons (which refills _polygonInfos). Print
        /// editors skip the thumbview refresh.
        /// </summary>
        public void Update()
        {
            Clear();
            _highlightedEdgeInfo = null;
            ShowPotentialNode(false);
            tryShowNodes();
            addLayerShapes();
            if(!_isPrintEditor)
            {
                Layer.UpdateThumbview();
            }
        }
        /// <summary>
        /// Clears both polygon collections and highlight state, then creates one shape per
        /// non-empty polygon, each with a new id as its dictionary key.
        /// </summary>
        private void addLayerShapes()
        {
            GeometryLayerVariables layer = Layer as GeometryLayerVariables;
            if(layer == null)
            {
                return;
            }
            _polygons.Clear();
            _polygonInfos.Clear();
            _highlightedEdgeInfo = null;
            _highlightedNodeInfo = null;            
            foreach (RegionPolygon handler in layer.Polygons)
            {
                if (handler.Count == 0)
                {
                    continue;
                }  
                Point[] points = handler.GetPoints(layer.Vertices);
                var poly = points.ToList();
                // The outline is a Douglas-Peucker reduction with tolerance 0.05 in map units;
                // UpdateNode later replaces it with the unreduced points of polygons touching the
                // moved vertex.
                var basePoints = new List<Point[]>() { Shapes2DHelper.LineSimplifier.DouglasPeuckerReductionMaybeRing(poly, 0.05).ToArray() };
                // One fill opacity per part, all left at 0.
                double[] fillOpacities = new double[basePoints.Count];
                int shapeId = ++_shapeId;
                string tooltip = formatTooltip(layer, handler, true, 2);
                var shape = new ShapePolyLineWithHoles(basePoints, fillOpacities, LineColor, _transparentBrush, LineThickness, DashStyles.Solid, PenLineCap.Flat, tooltip, shapeId);
                _polygons.Add(shape);
                ShapeInfo info = new ShapeInfo(layer, handler)
                {
                    Polyline = shape
                };
                _polygonInfos.Add(shapeId, info);
            }
            string name = _mapperLayerNamePolygons;
            MapControl.UpdateInteractiveShapes(name, _polygons);
            MapControl.SetLayerZIndex(name, ZIndex);
        }

        /// <summary>
        /// Builds the polygon tooltip: the layer name on its own line if present, then "Area: "
        /// with the polygon's area, and "Total area: " on a new line only when the layer has more
        /// than one polygon.
        /// </summary>
        private string formatTooltip(GeometryLayerVariables layer, RegionPolygon regionPoly, bool showArea, int decimalPlaces)
        {
            if (!showArea)
            {
                return layer.DisplayName ?? string.Empty;
            }
            var builder = new StringBuilder();
            if (!string.IsNullOrEmpty(layer.DisplayName))
            {
                builder.AppendLine(layer.DisplayName);
            }
            builder.Append("Area: ");
            builder.Append(Utility.FormatArea(regionPoly.GetArea(layer.Vertices), decimalPlaces));
            if (layer.Polygons.Count > 1)
            {
                builder.AppendLine();
                builder.Append("Total area: ");
                builder.Append(Utility.FormatArea(layer.Area, decimalPlaces));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Does not update the the edges (lines) connected to ithe node.
        /// </summary>
        /// <param name="vertexIndex"></param>
        public void UpdateNode(int vertexIndex)
        {
            var layer = Layer as GeometryLayerVariables;
            if (vertexIndex < 0 || vertexIndex >= layer.Vertices.Count)
            {
                return;
            }

            var dp = getNodeShapes(vertexIndex, out List<ShapeInfo> polygons);
            if (dp == null)
            {
                return;
            }
            // node has changed.
            var vertex = layer.Vertices[vertexIndex];
            dp.CenterUtm = vertex;
            MapControl.UpdateDraggablePointsLayer(_mapperLayerNameNodes, new List<DraggablePoint> { dp }, true, true);

            var shapes = new List<IShape>();

            //update polygons
            string layerName = _mapperLayerNamePolygons;
            shapes.Clear();
            foreach (ShapeInfo info in polygons)
            {
                ShapePolyLineWithHoles shape = info.Polyline;
                if (shape == null)
                {
                    continue;
                }
                Point[] points = info.RegionPolygon.GetPoints(info.Layer.Vertices);
                // Replaces the first part with the unreduced outline of the polygon.
                shape.PolyParts[0] = points;
                shapes.Add(shape);
            }
            if (shapes.Count > 0)
            {
                MapControl.UpdateInteractiveShapes(layerName, shapes);
            }
            foreach (var info in _polygonInfos.Values)
            {
                RegionPolygon regionPoly = info.RegionPolygon;
                IShape shape = info.Polyline;
                shape.ShapeName = formatTooltip(Layer as GeometryLayerVariables, regionPoly, true, 2);
                MapControl.UpdateInteractiveShapeTooltip(layerName, shape);
            }            
        }

        /// <summary>
        /// Returns the first node with the given vertex index and, through polygons, every drawn
        /// polygon containing that vertex; returns null without searching polygons when no node
        /// matches.
        /// </summary>
        private DraggablePoint getNodeShapes(int vertexIndex, out List<ShapeInfo> polygons)
        {
            polygons = new List<ShapeInfo>();
            DraggablePoint dp = null;
            foreach (var info in _nodeInfos.Values)
            {
                if (info.VertexIndex == vertexIndex)
                {
                    dp = info.DraggablePoint;
                    break;
                }
            }
            if (dp == null)
            {
                return null;
            }
            foreach (var info in _polygonInfos.Values)
            {
                if (info.RegionPolygon.Contains(vertexIndex))
                {
                    polygons.Add(info);
                }
            }
            return dp;
        }

        /// <summary>
        /// Used for hover highlighting; returns an empty list when no drawn polygon contains the
        /// vertex.
        /// </summary>
        private List<IShape> getNodePolygonShapes(int vertexIndex)
        {
            var shapes = new List<IShape>();
            foreach(var info in _polygonInfos.Values)
            {
                if (info.RegionPolygon.Contains(vertexIndex))
                {
                    shapes.Add(info.Polyline);
                }
            }
            return shapes;
        }

        /// <summary>
        /// Matches the edge in either direction, including the closing edge: for polygon [4, 7, 9],
        /// both (9, 4) and (4, 9) match through the pair at n = 2, index 0.
        /// </summary>
        private List<IShape> getEdgePolygonShapes(int vertexIndex1, int vertexIndex2)
        {
            GeometryLayerVariables layer = Layer as GeometryLayerVariables;
            var shapes = new List<IShape>();
            foreach (var info in _polygonInfos.Values)
            {
                if (info.Layer != layer)
                {
                    continue;
                }
                RegionPolygon poly = info.RegionPolygon;
                bool found = false;
                for (int n= 0; n < poly.Count; ++n)
                {
                    int index1 = n;
                    int index2 = n < poly.Count - 1 ? n + 1 : 0;
                    int vertex1 = poly[index1];
                    int vertex2 = poly[index2];
                    if ((vertex1 == vertexIndex1 && vertex2 == vertexIndex2) || (vertex1 == vertexIndex2 && vertex2 == vertexIndex1))
                    {
                        found = true;
                        break;
                    }
                }
                if(found)
                {
                    shapes.Add(info.Polyline);
                }
            }
            return shapes;
        }
       
        /// <summary>
        /// Removes the nodes, polygons, edges and hover layers from the map; the cut line and
        /// new-geometry layers and the dictionaries are left as they are.
        /// </summary>
        public void Clear()
        {            
            MapControl.DeleteDraggablePointsLayers(_mapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(_mapperLayerNamePolygons);
            MapControl.DeleteInteractiveVectorLayer(_mapperLayerNameEdges);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerPotentialNode);
        }
        public virtual void OnDeleted()
        {
            Clear();            
        }
        #endregion
        #region draw cut lines

        /// <summary>
        /// A cut is two presses: a left press starts the line at the cursor, and the next press
        /// ends it, splitting with a left button and only discarding the line otherwise. Before
        /// splitting, the user is asked once whether to simplify if any active region in
        /// TargetLayersCollection could optimise its vertices.
        /// </summary>
        private void processMouseDown_Cut(Point geoLocation)
        {
            bool leftMouse = Mouse.LeftButton == MouseButtonState.Pressed;
            if (_interactionMode != InteractionMode.DraggingCutLine)
            {   // start drawing
                if (leftMouse && geoLocation != _lastDrawPoint)
                {
                    _cutLineStart = geoLocation;
                    _interactionMode = InteractionMode.DraggingCutLine;                    
                    updateCutLine(geoLocation, geoLocation);
                }
            }
            else
            {   // end drawing
                deleteCutLine();
                _interactionMode = InteractionMode.None;
                if (leftMouse)
                {
                    bool optimizeVertices = false;
                    if (EditMode == EditState.Cut && TargetLayersCollection?.Any(L => L is RegionLayerVariables R && R.IsActive && R.CouldOptimizeVertices()) == true)
                    {
                        optimizeVertices = MessageBoxHelper.Show("Some nodes are very close together - Do you want to simplify your active region(s) now?",
                            "Region Splitting",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes;
                    }
                    var parameters = Tuple.Create((LayerVariables)Layer, _cutLineStart, geoLocation, optimizeVertices);
                    Commands.RegionSplit.Execute(parameters, MapControl);                    
                }
                // Recorded even when the cut is cancelled, so a press at the same spot will not
                // immediately start another cut.
                _lastDrawPoint = geoLocation;
            }            
        }
        private void processMouseMove_Cut(Point geoLocation)
        {
            if(_interactionMode == InteractionMode.DraggingCutLine)
            {
                updateCutLine(geoLocation);
            }
        }
        /// <summary>
        /// Moves only the end point and re-applies the z-index two above the base on each move.
        /// </summary>
        private void updateCutLine(Point endPoint)
        {
            _cutLine.EndPoint = endPoint;
            MapControl.UpdateInteractiveShapes(MapperLayerCutLine, new List<IShape> { _cutLine });
            MapControl.SetLayerZIndex(MapperLayerCutLine, ZIndex + 2);
        }
        /// <summary>
        /// Sets both ends; called at the start of a cut, when the line has zero length.
        /// </summary>
        private void updateCutLine(Point startPoint, Point endPoint)
        {
            _cutLine.StartPoint = startPoint;
            _cutLine.EndPoint = endPoint;
            MapControl.UpdateInteractiveShapes(MapperLayerCutLine, new List<IShape> { _cutLine });
        }
        private void deleteCutLine()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerCutLine);
        }

        #endregion

        #region draw new geometry
        /// <summary>
        /// The first left press starts a polygon, each further left press adds a point, and a right
        /// press cancels and discards it.
        /// </summary>
        private void processMouseDown_NewGeometry(Point geoLocation)
        {
            bool leftMouse = Mouse.LeftButton == MouseButtonState.Pressed;
            bool rightMouse = Mouse.RightButton == MouseButtonState.Pressed;
            if (_interactionMode != InteractionMode.DraggingNewGeometry)
            {   // start drawing
                if (leftMouse && geoLocation != _lastDrawPoint)
                {                    
                    _interactionMode = InteractionMode.DraggingNewGeometry;
                    addNewGeometryPoint(geoLocation);
                }
            }
            else
            {   // end drawing
                if (leftMouse)
                { 
                    addNewGeometryPoint(geoLocation);
                }
                else if (rightMouse)
                {
                    _interactionMode = InteractionMode.None;
                    deleteNewGeometry();                    
                }                
            }
        }
        /// <summary>
        /// Finishes the polygon: the points are normalised to clockwise order and, if at least
        /// three remain, added as new geometry; with fewer the drawing is simply discarded.
        /// </summary>
        private void processMouseDoubleClick_NewGeometry(Point geoLocation)
        {
            // do double click stuff.
            var normalized = PolygonUtils.NormalizePolygonClockwise(_newGeometryLine.Points);
            if(normalized.Count >= 3)
            {
                var parameters = Tuple.Create((LayerVariables)Layer, normalized.ToArray());
                Commands.RegionAddGeometry.Execute(parameters, MapControl);
                _lastDrawPoint = geoLocation;
            }
            _interactionMode = InteractionMode.None;
            deleteNewGeometry();
        }
        /// <summary>
        /// Rubber-band update: with two points the second follows the cursor; with more, the point
        /// just before the closing copy of the first point follows, for example C in [A, B, C, A].
        /// </summary>
        private void processMouseMove_NewGeometry(Point geoLocation)
        {
            var incomplete = _newGeometryLine.Points;
            if(incomplete == null)
            {
                return;
            }
            if (incomplete.Length == 2)
            {
                incomplete[1] = geoLocation;
            }
            else if(incomplete.Length > 2)
            {
                incomplete[incomplete.Length - 2] = geoLocation;
            }
            MapControl.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<IShape>() { _newGeometryLine });
        }
        /// <summary>
        /// Keeps the line closed as it grows: the first click gives [P, P], the second gives [P0,
        /// P1, Q, P0], and later clicks insert the clicked point before the closing copy. From [A,
        /// B, m, A] a click at C gives [A, B, m, C, A], so the rubber-band point m stays where the
        /// cursor last was and C becomes the moving point.
        /// </summary>
        private void addNewGeometryPoint(Point point)
        {
            var points = _newGeometryLine.Points;
            Point[] copy;
            if (points == null || points.Length == 0)
            {
                copy = new Point[] { point, point };
            }
            else if(points.Length == 2) 
            {
                copy = new Point[] { points[0], points[1], point, points[0]};
            }
            else
            {
                copy = new Point[points.Length + 1];
                for (int n =0;n < points.Length; ++n)
                {
                    copy[n] = points[n];
                }
                copy[copy.Length - 2] = point;
                copy[copy.Length - 1] = copy[0];
            }
            _newGeometryLine.Points = copy;
            MapControl.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<IShape>() { _newGeometryLine });
        }
        /// <summary>
        /// Clearing the backing field makes the next access create an empty line, so no points
        /// carry over into the next drawing.
        /// </summary>
        private void deleteNewGeometry()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNewGeometry);
            _newGeometryLine_ = null;
        }

        #endregion
    }
}
