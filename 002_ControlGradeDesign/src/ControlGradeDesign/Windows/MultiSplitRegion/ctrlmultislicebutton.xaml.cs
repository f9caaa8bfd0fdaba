/*
 * A button that lays out a rotatable grid of slice lines over the map and reports the lines to
 * listeners. Clicking it closes any windows owned by ParentWindow, builds a new StripsAndSegments
 * centred on the current map view, shows a non-modal WindowMultSliceControls owned by
 * ParentWindow, and draws the grid extent, the slice lines and four draggable handles. Handle
 * drags on the map and property changes on SliceVariables both redraw the lines and handles, but
 * only while that window is open. Closing the window removes the map layers, raises
 * ApplyMultiSliceEvent with the slice lines unless the window reports cancellation, and then
 * raises ControlsWindowClosed.
 */
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlGradeDesign.Windows.MultiSplitRegion
{
    public partial class ctrlMultiSliceButton : UserControl
    {
        #region Events

        /// <summary>
        /// Receives the slice lines, one list of points per line, as produced by
        /// SliceVariables.SliceLines().
        /// </summary>
        public delegate void ApplyMultiSliceHandler(object sender, List<List<Point>> e);

        public event ApplyMultiSliceHandler ApplyMultiSliceEvent;
        public event EventHandler ControlsWindowLoaded;
        public event EventHandler ControlsWindowClosed;

        #endregion Events

        /// <summary>
        /// MapControl must be set before the control's first Loaded, because InitializeControl
        /// subscribes to its events. ParentWindow must be set for anything to draw, because the
        /// open check looks through its owned windows.
        /// </summary>
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlMultiSliceButton));
        public static readonly DependencyProperty ProjVarsProperty = DependencyProperty.Register("ProjVars", typeof(GradeDesignProjectVariables.ProjectVariables), typeof(ctrlMultiSliceButton), new PropertyMetadata(null));
        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(Mapper.MapControl), typeof(ctrlMultiSliceButton));
        /// <summary>
        /// Replaced with a new instance each time the controls window is opened.
        /// </summary>
        public static readonly DependencyProperty SliceVariablesProperty = DependencyProperty.Register("SliceVariables", typeof(StripsAndSegments), typeof(ctrlMultiSliceButton), new PropertyMetadata(null));

        /// <summary>
        /// The draw and delete methods share these layer names, so they must stay identical for the
        /// deletes to clear what was drawn.
        /// </summary>
        private readonly string _draggablePointsLayerName = "DraggableMultiSlicePoints";
        private readonly string _sliceLinesLayerName = "RegionsSliceLines";
        private readonly string _sliceLinesExtentLayerName = "RegionsSliceLinesExtent";

        private WindowMultSliceControls _windowControls;

        public ctrlMultiSliceButton()
        {
            InitializeComponent();
            Loaded += ctrlMultiSliceButton_Loaded;
        }

        private void ctrlMultiSliceButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps InitializeControl to a single run. WPF raises Loaded again
            // whenever the control re-enters the visual tree, which would otherwise subscribe the
            // map handlers a second time.
            Loaded -= ctrlMultiSliceButton_Loaded;
            InitializeControl();
        }

        #region Control variables GET / SET

        public Window ParentWindow { get { return (Window)GetValue(ParentWindowProperty); } set { SetValue(ParentWindowProperty, value); } }
        public GradeDesignProjectVariables.ProjectVariables ProjVars { get { return (GradeDesignProjectVariables.ProjectVariables)GetValue(ProjVarsProperty); } set { SetValue(ProjVarsProperty, value); } }
        public Mapper.MapControl MapControl { get { return (Mapper.MapControl)GetValue(MapControlProperty); } set { SetValue(MapControlProperty, value); } }
        public StripsAndSegments SliceVariables { get { return (StripsAndSegments)GetValue(SliceVariablesProperty); } set { SetValue(SliceVariablesProperty, value); } }

        #endregion Control variables GET / SET

        #region Initialization

        public void InitializeControl()
        {
            MapControl.DraggablePointDraggedEvent += mapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent += mapControl_DraggablePointMouseUpEvent;
            // Makes the control itself the binding source for its own content.
            DataContext = this;
        }

        #endregion Initialization

        #region Mapping event handles

        /// <summary>
        /// The key carries the PointName given to the handle in displayLayoutHandles. Each case
        /// rewrites one SliceVariables value, and the lines and handles are then rebuilt from the
        /// new values.
        /// </summary>
        private void mapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> point)
        {
            if (controlsWindowIsOpen())
            {
                var width = SliceVariables.StripCount * SliceVariables.StripWidth;
                var length = SliceVariables.SegmentCount * SliceVariables.SegmentLength;
                if (point.Key == "Rotate")
                {
                    // The Rotate handle lies on the bearing line ahead of the centre, so the
                    // bearing from the centre to the dragged point becomes the new grid bearing.
                    SliceVariables.Bearing = CommonLib.HelperCode.GeoCalcs.Points2Bearing(SliceVariables.UtmCenter, point.Value);
                }
                else if (point.Key == "Drag") // must be the center draggable point
                {
                    SliceVariables.UtmCenter = point.Value;
                }
                else if (point.Key == "Width")
                {
                    // Total width divided by strip width gives back the strip count as a whole
                    // number, so only the strip width changes.
                    var stripCount = Convert.ToInt32(width / SliceVariables.StripWidth);
                    // The handle sits half a width from the centre, so doubling its distance gives
                    // the full width. For example, a drag to 50 units from the centre with 4
                    // strips gives a width of 100 and a StripWidth of 25.
                    var newWidth = 2.0 * CommonLib.HelperCode.GeoCalcs.Distance(SliceVariables.UtmCenter, point.Value);
                    SliceVariables.StripWidth = newWidth / stripCount;
                }
                else if (point.Key == "Length")
                {
                    // Same doubling as for width. A drag to 60 units with 3 segments gives a
                    // length of 120 and a SegmentLength of 40.
                    var newLength = 2.0 * CommonLib.HelperCode.GeoCalcs.Distance(SliceVariables.UtmCenter, point.Value);
                    SliceVariables.SegmentLength = newLength / SliceVariables.SegmentCount;
                }
                displayMultiSliceLines();
                displayLayoutHandles("", SliceVariables);
            }
        }

        private void mapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> point)
        {
            // Rebuilds every handle on release so all of them match the final values.
            if (controlsWindowIsOpen()) displayLayoutHandles("", SliceVariables);
        }

        #endregion Mapping event handles

        #region Buttons

        private void buttonMultiSlice_Click(object sender, RoutedEventArgs e)
        {
            openMultiSliceControlsWindow();
        }

        #endregion Buttons

        #region Controls windows

        private void windowControls_Closed(object sender, EventArgs e)
        {
            // The map layers are removed before listeners are notified. SliceLines() still
            // computes from SliceVariables, which stays set.
            RemoveMultiSliceLines();
            if (!_windowControls.IsCancelled)
            {
                if (ApplyMultiSliceEvent != null) ApplyMultiSliceEvent(this, SliceVariables.SliceLines());
            }
            if (ControlsWindowClosed != null) ControlsWindowClosed(this, new EventArgs());
        }

        private void windowControls_Loaded(object sender, RoutedEventArgs e)
        {
            // A new window is created on every open, so this fires ControlsWindowLoaded once per
            // window.
            _windowControls.Loaded -= windowControls_Loaded;
            if (ControlsWindowLoaded != null) ControlsWindowLoaded(this, new EventArgs());
        }

        /// <summary>
        /// Reacts to any property change SliceVariables raises, whatever its source, including the
        /// drag handler's own assignments.
        /// </summary>
        private void sliceVariables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (controlsWindowIsOpen())
            {
                displayMultiSliceLines();
                displayLayoutHandles("", SliceVariables);
            }
        }

        #endregion Controls window

        private void openMultiSliceControlsWindow()
        {
            MapControl.TypeOfCursor = HelperCode.MappingCursorType.Default;
            // A second click while the window is open acts as a close. RemoveMultiSliceLines
            // closes the window, which runs windowControls_Closed and so may apply the slices.
            if (controlsWindowIsOpen())
            {
                RemoveMultiSliceLines();
            }
            else
            {
                closeParentWindows();
                var mapView = MapControl.ViewCoordinatesReal;
                // Centre of the visible map area. For a view at X=1000, Y=2000, 400 wide and 300
                // high, this gives (1200, 2150), and the width below is 400 / 2 × 1.3 = 260.
                var center = new Point(mapView.X + (mapView.Width / 2.0), mapView.Y + (mapView.Height / 2.0));
                var width = mapView.Width / 2.0 * 1.3;
                SliceVariables = new StripsAndSegments(width, center, MapControl.UTMZone, MapControl.UTMNS);
                SliceVariables.PropertyChanged += sliceVariables_PropertyChanged;
                _windowControls = new WindowMultSliceControls(SliceVariables);
                // Ownership is what controlsWindowIsOpen tests. Without an owner the window would
                // never count as open, and no drag, redraw or handle would take effect.
                _windowControls.Owner = ParentWindow;
                _windowControls.Loaded += windowControls_Loaded;
                _windowControls.Closed += windowControls_Closed;
                // Show is non-modal, so map interaction and handle drags keep reaching this
                // control while the window is up.
                _windowControls.Show();
                // Drawing comes after Owner and Show so the open check inside displayLayoutHandles
                // finds the window.
                displayMultiSliceLines();
                displayLayoutHandles("", SliceVariables);
            }
        }

        /// <summary>
        /// Closes every window ParentWindow owns, not only earlier controls windows. Nothing
        /// happens when ParentWindow is null.
        /// </summary>
        private void closeParentWindows()
        {
            if (ParentWindow != null)
            {
                if (ParentWindow.OwnedWindows.Count > 0)
                {
                    foreach (var window in ParentWindow.OwnedWindows)
                    {
                        ((Window)window).Close();
                    }
                }
            }
        }

        /// <summary>
        /// True only when the current _windowControls is among ParentWindow's owned windows. It is
        /// false when ParentWindow is null or nothing is owned.
        /// </summary>
        private bool controlsWindowIsOpen()
        {
            if (ParentWindow != null)
            {
                if (ParentWindow.OwnedWindows.Count > 0)
                {
                    foreach (var window in ParentWindow.OwnedWindows)
                    {
                        if ((Window)window == _windowControls) return true;
                    }
                }
            }
            return false;
        }

        #region Display Multi Slice Lines

        /// <summary>
        /// Builds fresh shape lists on each call and hands each whole list to its layer. The extent
        /// is one solid green polyline from Boundary; each slice is a dashed red polyline.
        /// </summary>
        private void displayMultiSliceLines()
        {
            var shapesExtent = new List<IShape>();
            var extent = SliceVariables.Boundary(SliceVariables);
            var lineExtent = new ShapePolyLine(extent.ToArray(), Colors.Green, 2.0, DashStyles.Solid, PenLineCap.Flat, "Slice Extent", 0);
            shapesExtent.Add(lineExtent);
            MapControl.SetInteractiveShapes(_sliceLinesExtentLayerName, shapesExtent);

            var shapesSlices = new List<IShape>();
            var lines = SliceVariables.SliceLines();
            var num = 1;
            foreach (var segment in lines)
            {
                // Numbering starts at 1 and serves as both the shape's name suffix and its id.
                var name = "Slice + " + num.ToString();
                var line = new ShapePolyLine(segment.ToArray(), Colors.Red, 2.0, DashStyles.Dash, PenLineCap.Flat, name, num);
                shapesSlices.Add(line);
                num = num + 1;
            }
            MapControl.SetInteractiveShapes(_sliceLinesLayerName, shapesSlices);
        }

        /// <summary>
        /// Public, so callers can close the window and clear the map. Closing an open window runs
        /// windowControls_Closed before the layers are deleted.
        /// </summary>
        public void RemoveMultiSliceLines()
        {
            if (controlsWindowIsOpen()) _windowControls.Close();
            MapControl.DeleteInteractiveVectorLayer(_sliceLinesLayerName);
            MapControl.DeleteInteractiveVectorLayer(_sliceLinesExtentLayerName);
            MapControl.DeleteDraggablePointsLayers(_draggablePointsLayerName);
        }

        #endregion Display Multi Slice Lines

        #region Display Layout Handles

        /// <summary>
        /// Handles whose name equals handleNoUpdate are left out of the rebuilt layer. Every caller
        /// here passes an empty string, so all four are rebuilt.
        /// </summary>
        private void displayLayoutHandles(string handleNoUpdate, StripsAndSegments sliceVariables)
        {
            var width = sliceVariables.StripCount * sliceVariables.StripWidth;
            var length = sliceVariables.SegmentCount * sliceVariables.SegmentLength;

            // The Rotate handle sits 30 units beyond the front end of the grid along the bearing,
            // so it stays clear of the grid itself.
            var rotate = CommonLib.HelperCode.GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing, (length / 2.0) + 30.0);
            var drag = sliceVariables.UtmCenter;
            // The Width handle sits at the side edge, 90 degrees from the bearing and half the
            // total width out.
            var reWidth = CommonLib.HelperCode.GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing + 90.0, width / 2.0);
            // The Length handle sits at the rear end of the grid, half the length behind the
            // centre.
            var reLength = CommonLib.HelperCode.GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing, length / -2.0);

            if (controlsWindowIsOpen())
            {
                var draggablePoints = new List<Mapper.HelperCode.DraggablePoint>();
                if (handleNoUpdate != "Drag")
                {
                    draggablePoints.Add(new Mapper.HelperCode.DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Drag",
                        CenterUtm = drag,
                        PointToolTip = "Click and drag to move slice lines",
                        DraggablePointType = Mapper.HelperCode.DraggablePointTypes.Square,
                        FillColor = Colors.Gray
                    });
                }
                if (handleNoUpdate != "Width")
                {
                    draggablePoints.Add(new Mapper.HelperCode.DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Width",
                        CenterUtm = reWidth,
                        PointToolTip = "Click and drag to alter the strip width",
                        DraggablePointType = Mapper.HelperCode.DraggablePointTypes.Triangle,
                        FillColor = Colors.Yellow
                    });
                }
                if (handleNoUpdate != "Length")
                {
                    draggablePoints.Add(new Mapper.HelperCode.DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Length",
                        CenterUtm = reLength,
                        PointToolTip = "Click and drag to alter the length of the slices",
                        DraggablePointType = Mapper.HelperCode.DraggablePointTypes.Triangle,
                        FillColor = Colors.Yellow
                    });
                }
                if (handleNoUpdate != "Rotate")
                {
                    draggablePoints.Add(new Mapper.HelperCode.DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Rotate",
                        CenterUtm = rotate,
                        PointToolTip = "Click and drag to rotate the slices",
                        DraggablePointType = Mapper.HelperCode.DraggablePointTypes.Circle,
                        FillColor = Colors.White
                    });
                }
                // The whole handle set goes to one named layer. When the window is not open, that
                // layer is deleted instead.
                MapControl.UpdateDraggablePointsLayer(_draggablePointsLayerName, draggablePoints, true, false, 1.0);
            }
            else MapControl.DeleteDraggablePointsLayers(_draggablePointsLayerName);
        }

        #endregion Display Layout Handles
    }
}
