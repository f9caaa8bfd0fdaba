/*
 * Toggle button that runs an interactive tool for laying a strip-and-segment grid over the map and
 * handing its cut lines to listeners. Checking it builds a new StripsAndSegments centred on the
 * single active region or on the current view, opens a WindowMultSliceControls window bound to it,
 * and draws three map layers: the outer extent edges, four draggable nodes and the dashed cut
 * lines. Dragging a node rewrites the grid values, and each PropertyChanged on SliceVariables
 * redraws all layers through updateShapes. Closing the tool window removes the layers and, unless
 * the window reports cancellation, raises ApplyMultiSliceEvent with SliceLines.
 */
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using CommonWindows;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlGradeDesign.Windows.MultiSplitRegion
{
    /// <summary>
    ///     Interaction logic for ctrlMultiSplitButton.xaml
    /// </summary>
    public partial class ctrlMultiSplitButton
    {
        /// <summary>
        /// Names of the three map layers the tool owns. updateShapes refreshes them by these names
        /// and deactivateTool deletes them by the same names.
        /// </summary>
        private const string MULTISPLIT_DRAGPOINTS_LAYER = "MultiSplit_DragPoints";
        private const string MULTISPLIT_LINES_LAYER = "MultiSplit_SliceLines";
        private const string MULTISPLIT_EXTENT_LAYER = "MultiSplit_Extent";
        public delegate void ApplyMultiSliceHandler(object sender, List<List<Point>> e);

        private const double EXTENT_THICKNESS = 2.0;
        private const double NODE_SIZE = 15.0;
        private const double CUT_LINE_THICKNESS = 2.0;

        /// <summary>
        /// Shared z-index set on all three tool layers after every redraw.
        /// </summary>
        public static int ZIndex = 1000000;
        private static readonly Color EXTENT_COLOR = Colors.LightBlue;
        private static readonly Color EXTENT_BASE_COLOR = Colors.Blue;
        private static readonly Color NODE_COLOR = Colors.Yellow;
        private static readonly Color CUT_LINE_COLOR = Colors.Red;

        /// <summary>
        /// Reused cut-line shapes, matched by index to the list from SliceLines; updateShapes grows
        /// or rebuilds this list to fit the line count.
        /// </summary>
        private readonly List<IShape> _cutShapeLines = new List<IShape>();

        private WindowMultSliceControls _toolWindow;

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked",
            typeof(bool?),
            typeof(ctrlMultiSplitButton),
            new UIPropertyMetadata(false));

        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow",
            typeof(Window),
            typeof(ctrlMultiSplitButton));

        public static readonly DependencyProperty ProjVarsProperty = DependencyProperty.Register("ProjVars",
            typeof(ProjectVariables),
            typeof(ctrlMultiSplitButton),
            new PropertyMetadata());

        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl",
            typeof(MapControl),
            typeof(ctrlMultiSplitButton));

        public static readonly DependencyProperty SliceVariablesProperty = DependencyProperty.Register(nameof(SliceVariables),
            typeof(StripsAndSegments),
            typeof(ctrlMultiSplitButton),
            new PropertyMetadata());

        /// <summary>
        /// Backing fields for the lazily created edges and nodes below. Each object is built once
        /// and then moved by updateShapes, so the map keeps receiving the same instances.
        /// </summary>
        private Shapes.ShapeLine _bottomEdge_;
        private Shapes.ShapeLine _leftEdge_;
        private Shapes.ShapeLine _topEdge_;
        private Shapes.ShapeLine _rightEdge_;

        private Mapper.HelperCode.DraggablePoint _centerNode_;
        private Mapper.HelperCode.DraggablePoint _rightNode_;
        private Mapper.HelperCode.DraggablePoint _topNode_;
        private Mapper.HelperCode.DraggablePoint _bottomNode_;

        private List<IShape> _edgeShapes_;
        private List<DraggablePoint> _nodePoints_;

        public ctrlMultiSplitButton()
        {
            InitializeComponent();
        }

        public event ApplyMultiSliceHandler ApplyMultiSliceEvent;
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        private void onChecked(object sender, RoutedEventArgs e)
        {
            activateTool();
            Checked?.Invoke(sender, e);
        }

        private void onUnchecked(object sender, RoutedEventArgs e)
        {
            deactivateTool();
            Unchecked?.Invoke(sender, e);
        }

        /// <summary>
        /// Turns a dropped node position into grid values: the distance from the centre is doubled
        /// to give the full size, and the angle is measured from the +x axis. For example, a right
        /// node dropped 50 east of the centre with SegmentCount 2 gives size 100, SegmentLength 50
        /// and Bearing 90. A top node 30 away with StripCount 3 gives StripWidth 20.
        /// </summary>
        private void mapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> point)
        {
            var ctrX = SliceVariables.UtmCenter.X;
            var ctrY = SliceVariables.UtmCenter.Y;
            var dropPoint = point.Value;
            var iX = dropPoint.X - ctrX;
            var iY = dropPoint.Y - ctrY;
            var wVec = Math.Sqrt(iX * iX + iY * iY);
            var ang = UnitConversions.Rad2Deg(Math.Atan2(iY, iX));

            var size = wVec * 2;

            switch (point.Key)
            {
                case "CenterNode":
                    SliceVariables.UtmCenter = dropPoint;
                    break;

                case "RightNode":
                    SliceVariables.SegmentLength = size / SliceVariables.SegmentCount;
                    // This undoes the 90 - Bearing rotation used in updateShapes, so the redrawn
                    // right node lies on the ray from the centre through the drop point.
                    SliceVariables.Bearing = 90 - ang;
                    break;

                case "TopNode":
                    // For top and bottom nodes only the distance counts and their direction is
                    // ignored, so these nodes never change the bearing.
                    SliceVariables.StripWidth = size / SliceVariables.StripCount;
                    break;

                case "BottomNode":
                    SliceVariables.StripWidth = size / SliceVariables.StripCount;
                    break;
            }
        }

        /// <summary>
        /// Redraws from SliceVariables on release, which puts each node back on the computed
        /// rectangle; a top node dropped off its axis returns to it.
        /// </summary>
        private void mapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> point)
        {
            updateShapes();
        }

        /// <summary>
        /// Removes the tool first and then applies. SliceVariables is still set afterwards, so the
        /// lines come from the values it held at close time.
        /// </summary>
        private void toolWindow_Closed(object sender, EventArgs e)
        {
            deactivateTool();
            if (!_toolWindow.IsCancelled)
            {
                ApplyMultiSliceEvent?.Invoke(this, SliceVariables.SliceLines());
            }
        }

        /// <summary>
        /// Any property change, including each one made while dragging, redraws the whole tool.
        /// </summary>
        private void sliceVariables_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            updateShapes();
        }

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public Window ParentWindow
        {
            get => (Window)GetValue(ParentWindowProperty);
            set => SetValue(ParentWindowProperty, value);
        }

        public ProjectVariables ProjVars
        {
            get => (ProjectVariables)GetValue(ProjVarsProperty);
            set => SetValue(ProjVarsProperty, value);
        }

        public MapControl MapControl
        {
            get => (MapControl)GetValue(MapControlProperty);
            set => SetValue(MapControlProperty, value);
        }

        public StripsAndSegments SliceVariables
        {
            get => (StripsAndSegments)GetValue(SliceVariablesProperty);
            set => SetValue(SliceVariablesProperty, value);
        }

        #region Drag Points

        /// <summary>
        /// Created on first use with zero-length placeholder ends that updateShapes replaces. Only
        /// the bottom edge uses the base colour (Blue); the other edges use LightBlue.
        /// </summary>
        private ShapeLine _bottomEdge => _bottomEdge_ ??= new ShapeLine(new Point(0, 0),
            new Point(0, 0),
            EXTENT_BASE_COLOR,
            EXTENT_THICKNESS,
            DashStyles.Solid,
            PenLineCap.Flat,
            "BottomEdge",
            0);

        private ShapeLine _leftEdge => _leftEdge_ ??= new ShapeLine(new Point(0,0),
            new Point(0, 0),
            EXTENT_COLOR,
            EXTENT_THICKNESS,
            DashStyles.Solid,
            PenLineCap.Flat,
            "LeftEdge",
            1);

        private ShapeLine _topEdge => _topEdge_ ??= new ShapeLine(new Point(0, 0),
            new Point(0, 0),
            EXTENT_COLOR,
            EXTENT_THICKNESS,
            DashStyles.Solid,
            PenLineCap.Flat,
            "TopEdge",
            2);

        private ShapeLine _rightEdge => _rightEdge_ ??= new ShapeLine(new Point(0,0),
            new Point(0, 0),
            EXTENT_COLOR,
            EXTENT_THICKNESS,
            DashStyles.Solid,
            PenLineCap.Flat,
            "RightEdge",
            3);

        private DraggablePoint _centerNode => _centerNode_ ??= new DraggablePoint
        {
            DisplayName = false,
            PointName = "CenterNode",
            PointToolTip = "Click and drag",
            DraggablePointType = DraggablePointTypes.Square,
            FillColor = NODE_COLOR,
            PixelWidth = NODE_SIZE,
            PixelHeight = NODE_SIZE
        };

        private DraggablePoint _rightNode => _rightNode_ ??= new DraggablePoint
        {
            DisplayName = false,
            PointName = "RightNode",
            PointToolTip = "Click and drag",
            DraggablePointType = DraggablePointTypes.Circle,
            FillColor = NODE_COLOR,
            PixelWidth = NODE_SIZE,
            PixelHeight = NODE_SIZE
        };

        private DraggablePoint _topNode => _topNode_ ??= new DraggablePoint
        {
            DisplayName = false,
            PointName = "TopNode",
            PointToolTip = "Click and drag",
            DraggablePointType = DraggablePointTypes.Triangle,
            FillColor = NODE_COLOR,
            PixelWidth = NODE_SIZE,
            PixelHeight = NODE_SIZE
        };

        private DraggablePoint _bottomNode => _bottomNode_ ??= new DraggablePoint
        {
            DisplayName = false,
            PointName = "BottomNode",
            PointToolTip = "Click and drag",
            DraggablePointType = DraggablePointTypes.Triangle,
            FillColor = NODE_COLOR,
            PixelWidth = NODE_SIZE,
            PixelHeight = NODE_SIZE
        };

        /// <summary>
        /// Builds a new list on every read, so the backing field only holds the latest copy; the
        /// shapes inside are the same lazy instances each time.
        /// </summary>
        private List<IShape> _edgeShapes
        {
            get
            {
                _edgeShapes_ = new List<IShape>
                {
                    _bottomEdge,
                    _leftEdge,
                    _topEdge,
                    _rightEdge
                };
                return _edgeShapes_;
            }
        }

        private List<DraggablePoint> _nodePoints
        {
            get
            {
                _nodePoints_ = new List<DraggablePoint>
                {
                    _centerNode,
                    _topNode,
                    _rightNode,
                    _bottomNode
                };
                return _nodePoints_;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Tracks whether the drag handlers are attached, so repeated activation or deactivation
        /// neither subscribes twice nor removes handlers that were never added.
        /// </summary>
        private bool _mapperEventsHandled;

        /// <summary>
        /// The order matters: owned windows are closed before the new tool window opens. That
        /// window is also owned by ParentWindow, so closing owned windows after opening it would
        /// close it too.
        /// </summary>
        private void activateTool()
        {
            if (!_mapperEventsHandled)
            {
                MapControl.DraggablePointDraggedEvent += mapControl_DraggablePointDraggedEvent;
                MapControl.DraggablePointMouseUpEvent += mapControl_DraggablePointMouseUpEvent;
                _mapperEventsHandled = true;
            }

            MapControl.TypeOfCursor = MappingCursorType.Default;
            closeParentWindows();

            double xCtr, yCtr, width;

            var activeRegions = ProjVars.RegionLayers.GetActive();
            // With exactly one active region the grid centres on that region's extent; otherwise
            // it centres on the visible map area and uses half the view width.
            if (activeRegions.Count == 1)
            {
                ((activeRegions[0] as RegionLayerVariables)!
                    ).GetExtent(out var minX,
                    out var minY,
                    out var maxX,
                    out var maxY);

                xCtr = (minX + maxX) / 2;
                yCtr = (minY + maxY) / 2;
                width = maxX - minX;
            }
            else
            {
                var rect = MapControl.ViewCoordinatesReal;
                xCtr = rect.X + rect.Width / 2;
                yCtr = rect.Y + rect.Height / 2;
                width= rect.Width / 2;
            }

            // SegmentLength starts at 1.3 times the chosen width, so a region 100 wide gives 130.
            // Strip width, strip count and bearing are left to the constructor's cache restore.
            SliceVariables = new StripsAndSegments(width * 1.3, new Point(xCtr, yCtr), MapControl.UTMZone,
                MapControl.UTMNS);
            SliceVariables.PropertyChanged += sliceVariables_PropertyChanged;

            _toolWindow = new WindowMultSliceControls(SliceVariables) { Owner = ParentWindow };
            // Removing the handler before adding it keeps a single KeyUp subscription.
            _toolWindow.KeyUp -= keyUp;
            _toolWindow.KeyUp += keyUp;
            _toolWindow.Closed += toolWindow_Closed;
            _toolWindow.Show();

            updateShapes();
        }

        /// <summary>
        /// Escape ends the tool through deactivateTool, which closes the window and so also runs
        /// toolWindow_Closed.
        /// </summary>
        private void keyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                deactivateTool();
            }
        }

        /// <summary>
        /// Each step is guarded by a flag, the window's visibility or the checked state. A second
        /// call, such as the one made from toolWindow_Closed when Close runs here, does little more
        /// than repeat the layer deletes.
        /// </summary>
        private void deactivateTool()
        {
            if (_mapperEventsHandled)
            {
                MapControl.DraggablePointDraggedEvent -= mapControl_DraggablePointDraggedEvent;
                MapControl.DraggablePointMouseUpEvent -= mapControl_DraggablePointMouseUpEvent;
                _mapperEventsHandled = false;
            }

            if (_toolWindow != null && _toolWindow.IsVisible)
            {
                _toolWindow.Close();
            }

            if (buttonMultiSlice.IsChecked == true)
            {
                buttonMultiSlice.IsChecked = false;
            }

            MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_LINES_LAYER);
            MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_EXTENT_LAYER);
            MapControl.DeleteDraggablePointsLayers(MULTISPLIT_DRAGPOINTS_LAYER);
        }

        private void updateShapes()
        {
            // The rotation is 90 - Bearing degrees counter-clockwise: Bearing 90 leaves the length
            // axis along +x, and Bearing 0 turns it to +y. Before rotation, length runs along x
            // and width along y.
            var rotAngle = UnitConversions.Deg2Rad(90 - SliceVariables.Bearing);
            var length = SliceVariables.SegmentCount * SliceVariables.SegmentLength;
            var width = SliceVariables.StripWidth * SliceVariables.StripCount;

            var ctr = SliceVariables.UtmCenter;
            var ctrX = ctr.X;
            var ctrY = ctr.Y;

            var halfLength = length / 2;
            var halfWidth = width / 2;

            // Corners relative to the centre before rotation: pt1 (-L/2,-W/2), pt2 (+L/2,-W/2),
            // pt3 (-L/2,+W/2), pt4 (+L/2,+W/2).
            var pt1 = rotatePoint(ctr, new Point(ctrX - halfLength, ctrY - halfWidth), rotAngle);
            var pt2 = rotatePoint(ctr, new Point(ctrX + halfLength, ctrY - halfWidth), rotAngle);
            var pt3 = rotatePoint(ctr, new Point(ctrX - halfLength, ctrY + halfWidth), rotAngle);
            var pt4 = rotatePoint(ctr, new Point(ctrX + halfLength, ctrY + halfWidth), rotAngle);

            _bottomEdge.StartPoint = pt1;
            _bottomEdge.EndPoint = pt2;

            _leftEdge.StartPoint = pt1;
            _leftEdge.EndPoint = pt3;

            _topEdge.StartPoint = pt3;
            _topEdge.EndPoint = pt4;

            _rightEdge.StartPoint = pt4;
            _rightEdge.EndPoint = pt2;

            _centerNode.CenterUtm = ctr;
            // The nodes sit at the end of the length axis and at both ends of the width axis, the
            // same points the drag handler reads back as half sizes.
            _rightNode.CenterUtm = rotatePoint(ctr, new Point(ctrX + halfLength, ctrY), rotAngle);
            _bottomNode.CenterUtm = rotatePoint(ctr, new Point(ctrX, ctrY - halfWidth), rotAngle);
            _topNode.CenterUtm = rotatePoint(ctr, new Point(ctrX, ctrY + halfWidth), rotAngle);

            MapControl.UpdateInteractiveShapes(MULTISPLIT_EXTENT_LAYER, _edgeShapes);
            MapControl.SetLayerZIndex(MULTISPLIT_EXTENT_LAYER, ZIndex);

            MapControl.UpdateDraggablePointsLayer(MULTISPLIT_DRAGPOINTS_LAYER, _nodePoints, true, true, 1.0);
            MapControl.SetLayerZIndex(MULTISPLIT_DRAGPOINTS_LAYER, ZIndex);

            var lines = SliceVariables.SliceLines();

            // When fewer lines are needed, the layer and all cached shapes are dropped and rebuilt
            // rather than trimmed. Going from 5 lines to 3 deletes the layer and creates shapes
            // with Ids 1 to 3, while going from 2 to 3 only adds Id 3.
            if ((_cutShapeLines.Count > lines.Count))
            {
                MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_LINES_LAYER);
                _cutShapeLines.Clear();
            }

            while (_cutShapeLines.Count < lines.Count)
            {
                _cutShapeLines.Add(createCutLine(_cutShapeLines.Count + 1));
            }

            // Shapes map to lines by index, strip lines first and segment lines after, in the
            // order SliceLines returns them.
            for (var i = 0; i < lines.Count; i++)
            {
                var pair = lines[i];
                var line = _cutShapeLines[i] as ShapeLine;
                line.StartPoint = pair[0];
                line.EndPoint = pair[1];
            }

            MapControl.UpdateInteractiveShapes(MULTISPLIT_LINES_LAYER, _cutShapeLines);
            MapControl.SetLayerZIndex(MULTISPLIT_LINES_LAYER, ZIndex);
        }

        /// <summary>
        /// Rotates point around origin counter-clockwise by angle radians through polar form;
        /// origin (0,0), point (10,0) and angle pi/2 give about (0,10).
        /// </summary>
        private Point rotatePoint(Point origin, Point point, double angle)
        {
            var ptX = point.X - origin.X;
            var ptY = point.Y - origin.Y;

            var ptAngle = Math.Atan2(ptY, ptX);
            angle += ptAngle;

            var radius = Math.Sqrt(ptX * ptX + ptY * ptY);

            var rotX = origin.X + radius * Math.Cos(angle);
            var rotY = origin.Y + radius * Math.Sin(angle);

            return new Point(rotX, rotY);
        }

        /// <summary>
        /// Closes every window currently owned by ParentWindow, and does nothing without a parent
        /// or owned windows.
        /// </summary>
        private void closeParentWindows()
        {
            if (ParentWindow != null && ParentWindow.OwnedWindows.Count > 0)
            {
                foreach (var ownedWindow in ParentWindow.OwnedWindows)
                {
                    ((Window)ownedWindow).Close();
                }
            }
        }

        /// <summary>
        /// Dashed, zero-length placeholder line; updateShapes gives it real ends right after
        /// creating it.
        /// </summary>
        private ShapeLine createCutLine(int id)
        {
            return new ShapeLine
            {
                Id = id,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 0),
                Dash = DashStyles.Dash,
                DisplayLabel = false,
                LineColor = CUT_LINE_COLOR,
                LineWidth = CUT_LINE_THICKNESS
            };
        }
        #endregion
    }
}
