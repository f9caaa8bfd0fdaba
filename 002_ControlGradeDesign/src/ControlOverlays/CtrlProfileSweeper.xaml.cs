/*
 * Hosts an OxyPlot chart that draws one sweep profile, a cross section made of nodes joined by
 * straight or Bezier curves with a batter slope at each end, and lets the user edit it with the
 * mouse. RefreshChartModel builds the plot model once and wires every series and annotation to
 * closures. These closures write straight into the SweepProfile's nodes, curves, batters and
 * guidelines. drawSectionOnPlot then rebuilds every plotted point from that profile, and changes
 * raised by the profile come back through PropertyChangedRecursive, where a short DispatcherTimer
 * folds them into one redraw. Batter arrows are kept a fixed screen length, so setBatterArrows
 * runs again on every axis change and is retried from layout and size events until the screen
 * transforms work. Button, combo box, radio button and check box handlers act on SelectedNode to
 * move the selection, insert, delete or offset nodes and switch curve types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using ControlGradeDesign;
using ControlOverlays.SubControls;
using GradeDesignProjectVariables;
using HorizontalAlignment = OxyPlot.HorizontalAlignment;
using VerticalAlignment = OxyPlot.VerticalAlignment;
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using VistaOpenFileDialog = Ookii.Dialogs.Wpf.VistaOpenFileDialog;
using VistaSaveFileDialog = Ookii.Dialogs.Wpf.VistaSaveFileDialog;

namespace ControlOverlays
{
    public partial class CtrlProfileSweeper : UserControl
    {
        /// <summary>
        /// Factor passed to ZoomAllAxes after each axis reset. A factor below 1 widens the fitted
        /// range, so a section that fits 0..9 on an axis is shown over a width of 10 (9 / 0.9),
        /// leaving a margin around the data.
        /// </summary>
        private static readonly double ZOOMRATE = .9;
        /// <summary>
        /// Static, so it is shared by every instance of the control. The "Zoom to all" menu item
        /// sets it just before calling setBatterArrows, which then refreshes the plot element in XY
        /// mode and sets it back to false.
        /// </summary>
        private static bool _isZoomToAll = false;

        /// <summary>
        ///     Controls whether offeset move buttons are visible
        /// </summary>
        public static readonly DependencyProperty OffsetVisibilityProperty = DependencyProperty.Register("OffsetVisibility",
            typeof(bool), typeof(CtrlProfileSweeper),
            new UIPropertyMetadata(false));

        /// <summary>
        ///     Moves offset button distance
        /// </summary>
        public static readonly DependencyProperty OffsetDistanceProperty =
            DependencyProperty.Register("OffsetDistance", typeof(double), typeof(CtrlProfileSweeper),
                new UIPropertyMetadata(1.0));

        /// <summary>
        ///     Controls whether cutting guidelines are enabled
        /// </summary>
        public static readonly DependencyProperty EnableGuidesProperty =
            DependencyProperty.Register("EnableGuides", typeof(bool), typeof(CtrlProfileSweeper),
                new PropertyMetadata(true));

        /// <summary>
        ///     The section that is displayed in the plot
        /// </summary>
        public static readonly DependencyProperty SweepProfileProperty =
            DependencyProperty.Register("SelectedSweepProfile", typeof(SweepProfile), typeof(CtrlProfileSweeper),
                new PropertyMetadata(null, OnSweepProfilePropertyChanged));

        /// <summary>
        ///     The plot model
        /// </summary>
        public static readonly DependencyProperty ProfileModelProperty = DependencyProperty.Register("ProfileModel",
            typeof(PlotModel), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Points that determine the profile curve points
        /// </summary>
        public static readonly DependencyProperty PointSeriesProperty = DependencyProperty.Register("PointSeries",
            typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Line series of the non circular parts of profile nodes
        /// </summary>
        public static readonly DependencyProperty FloatSeriesProperty = DependencyProperty.Register("FloatSeries",
            typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     The profile axes of the section (Display purpose only)
        /// </summary>
        public static readonly DependencyProperty LineSeriesProperty = DependencyProperty.Register("MainLineSeries",
            typeof(LineSeries), typeof(CtrlProfileSweeper), new UIPropertyMetadata(new LineSeries()));

        /// <summary>
        ///     Shows the area the bounds of the water
        /// </summary>
        public static readonly DependencyProperty WaterSeriesProperty =
            DependencyProperty.Register("WaterSeries", typeof(List<AreaSeries>),
                typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Shows the area the bounds of the breach shape
        /// </summary>
        public static readonly DependencyProperty BreachedSeriesProperty =
            DependencyProperty.Register("BreachedSeries", typeof(List<AreaSeries>),
                typeof(CtrlProfileSweeper));

        /// <summary>
        /// Text label that shows SelectedSweepProfile.WaterAnnotation. drawSectionOnPlot hides it
        /// when the profile has no text, and otherwise moves it over the last water or breach
        /// shape.
        /// </summary>
        public static readonly DependencyProperty WaterAnnotationProperty =
            DependencyProperty.Register("WaterAnnotation", typeof(TextAnnotation),
                typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Bezier series left
        /// </summary>
        public static readonly DependencyProperty LeftBezierProfileLineProperty =
            DependencyProperty.Register("LeftBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Bezier series center
        /// </summary>
        public static readonly DependencyProperty CenterBezierProfileLineProperty =
            DependencyProperty.Register("CenterBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Marker of the position where a new node would be added
        /// </summary>
        public static readonly DependencyProperty AddingPositionMarkerProperty =
            DependencyProperty.Register("AddingPositionMarker", typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        /// Transparent series holding one point at (X, 0) for each guideline. updateGuideLines
        /// keeps it in step with Guidelines, so axis auto-ranging includes every guideline even
        /// though line annotations take no part in it.
        /// </summary>
        public static readonly DependencyProperty FakeGuideMarkerProperty = DependencyProperty.Register(
            "FakeGuideMarker", typeof(LineSeries), typeof(CtrlProfileSweeper)
        );

        /// <summary>
        ///     Guides to be drawn on plot
        /// </summary>
        public static readonly DependencyProperty GuidesProperty = DependencyProperty.Register("Guides",
            typeof(IEnumerable<Series>), typeof(CtrlProfileSweeper),
            new FrameworkPropertyMetadata(new List<Series>(), (s, e) => (s as CtrlProfileSweeper)?.onGuidesPropertyChanged(e)));

        /// <summary>
        ///     Display text on plot
        /// </summary>
        public static readonly DependencyProperty AnnotationsProperty = DependencyProperty.Register("Annotations",
            typeof(List<Annotation>), typeof(CtrlProfileSweeper),
            new FrameworkPropertyMetadata(new List<Annotation>(), OnAnnotationsPropertyChanged));

        /// <summary>
        ///     Guidelines x values
        /// </summary>
        public List<LineAnnotation> Guidelines { get; set; } = new List<LineAnnotation>();

        /// <summary>
        ///     The current node drawn on the plot
        /// </summary>
        public static readonly DependencyProperty SelectedNodeProperty = DependencyProperty.Register("SelectedNode",
            typeof(object), typeof(CtrlProfileSweeper), new PropertyMetadata(null));

        /// <summary>
        ///     Bezier series right
        /// </summary>
        public static readonly DependencyProperty RightBezierProfileLineProperty =
            DependencyProperty.Register("RightBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Indicator annotation
        /// </summary>
        public static readonly DependencyProperty SelectedNodeAnnotationProperty =
            DependencyProperty.Register("SelectedNodeAnnotation", typeof(PointAnnotation), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Annotation on drawn left batter
        /// </summary>
        public static readonly DependencyProperty LeftBatterFillAnnotationProperty = DependencyProperty.Register(
            "LeftBatterFillAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Annotation on drawn left batter
        /// </summary>
        public static readonly DependencyProperty LeftBatterCutAnnotationProperty = DependencyProperty.Register(
            "LeftBatterCutAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Annotation on drawn right batter
        /// </summary>
        public static readonly DependencyProperty RightBatterFillAnnotationProperty = DependencyProperty.Register(
            "RightBatterFillAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Annotation on drawn right batter
        /// </summary>
        public static readonly DependencyProperty RightBatterCutAnnotationProperty = DependencyProperty.Register(
            "RightBatterCutAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper));

        /// <summary>
        ///     Controls if the edit panel is visible
        /// </summary>
        public static readonly DependencyProperty CrossSectionControlPanelIsVisibleProperty = DependencyProperty.Register(
            "CrossSectionControlPanelIsVisible", typeof(bool),
            typeof(CtrlProfileSweeper), new PropertyMetadata(false, OnCrossSectionControlPanelIsVisiblePropertyChanged));
        public static readonly DependencyProperty CutFillVisibleProperty = DependencyProperty.Register(
            "CutFillVisible", typeof(bool),
            typeof(CtrlProfileSweeper), new PropertyMetadata(true)
        );

        public static readonly DependencyProperty PlotIsClickableProperty = DependencyProperty.Register(
            nameof(PlotIsClickable), typeof(bool), typeof(CtrlProfileSweeper),
            new PropertyMetadata(false)
        );

        /// <summary>
        /// True selects PlotType.Cartesian, where OxyPlot draws one data unit at the same screen
        /// length on both axes. False selects PlotType.XY, where each axis scales on its own.
        /// RefreshChartModel reads the value when it creates the model, and the change callback
        /// applies later changes.
        /// </summary>
        public static readonly DependencyProperty Lock1To1AspectProperty = DependencyProperty.Register(
            "Lock1To1Aspect",
            typeof(bool),
            typeof(CtrlProfileSweeper),
            new PropertyMetadata(true, OnLock1To1AspectPropertyChanged)
        );

        public bool Lock1To1Aspect
        {
            get => (bool)GetValue(Lock1To1AspectProperty);
            set => SetValue(Lock1To1AspectProperty, value);
        }

        /// <summary>
        /// Does nothing until a model exists. A value set before the chart is built still takes
        /// effect, because RefreshChartModel reads Lock1To1Aspect when it creates the model.
        /// </summary>
        public static void OnLock1To1AspectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newValue = (bool)e.NewValue;
            if (d is CtrlProfileSweeper csc && csc.ProfileModel != null)
            {
                csc.ProfileModel.PlotType = newValue ? PlotType.Cartesian : PlotType.XY;
                csc.RefreshChartModel();
            }
        }

        /// <summary>
        /// Running totals of the offsets applied with the shift buttons. shiftNodesBotton_Click
        /// adds to them or subtracts from them, and shiftButton_Click sets both back to zero
        /// whenever the offset buttons are shown or hidden.
        /// </summary>
        public static readonly DependencyProperty NodeMovedXProperty =
                    DependencyProperty.Register("NodeMovedX", typeof(double), typeof(CtrlProfileSweeper), new PropertyMetadata(0.0));
        public static readonly DependencyProperty NodeMovedYProperty =
                    DependencyProperty.Register("NodeMovedY", typeof(double), typeof(CtrlProfileSweeper), new PropertyMetadata(0.0));

        public double NodeMovedX
        {
            get => (double)GetValue(NodeMovedXProperty);
            set => SetValue(NodeMovedXProperty, value);
        }
        public double NodeMovedY
        {
            get => (double)GetValue(NodeMovedYProperty);
            set => SetValue(NodeMovedYProperty, value);
        }

        /// <summary>
        /// Number of steps each segment between two nodes is split into when the curve is sampled.
        /// j runs from 1 to 99, so each segment adds 99 interior points to the main line.
        /// </summary>
        private readonly double _divideNumber = 100.0;
        /// <summary>
        /// Screen offset between the centre of the grabbed marker or arrow head and the cursor at
        /// mouse down. Later cursor positions get this offset added, so the dragged item does not
        /// jump onto the cursor. Node drags and batter-arrow drags share it, and it is set back to
        /// zero on mouse up.
        /// </summary>
        private ScreenVector _deltaOfPointToMove = new ScreenVector(0, 0);
        /// <summary>
        /// Colour the batter arrows go back to after a drag has turned them red.
        /// </summary>
        private readonly OxyColor _originalArrowColor = OxyColors.Green;

        /// <summary>
        /// Created lazily on the first profile change and reused after that; see
        /// sweepProfile_PropertyChangedRecursive.
        /// </summary>
        private DispatcherTimer _debouncedRefreshChart;

        /// <summary>
        /// The control is its own DataContext, so its XAML binds directly to the dependency
        /// properties below. Loaded builds the chart, and LayoutUpdated keeps retrying the batter
        /// arrows until the plot has real screen coordinates.
        /// </summary>
        public CtrlProfileSweeper()
        {
            InitializeComponent();
            DataContext = this;
            Loaded += onLoaded;
            LayoutUpdated += ctrlProfileSweeper_LayoutUpdated;
        }

        /// <summary>
        /// Runs on every layout pass until setBatterArrows reports that the screen transforms
        /// worked. It then redraws once and detaches itself. Before the plot has been measured, the
        /// transforms give (0,0), setBatterArrows returns false, and the handler stays attached for
        /// the next pass.
        /// </summary>
        private void ctrlProfileSweeper_LayoutUpdated(object sender, EventArgs args)
        {
            if (setBatterArrows())
            {
                ProfileModel.InvalidatePlot(false);
                LayoutUpdated -= ctrlProfileSweeper_LayoutUpdated;
            }
        }

        /// <summary>
        /// Loaded can fire again when the control is moved in the visual tree. Detaching the
        /// handler makes the initial chart build run only once here; later rebuilds come from the
        /// property callbacks.
        /// </summary>
        private void onLoaded(object sender, RoutedEventArgs args)
        {
            RefreshChartModel();
            Loaded -= onLoaded;
        }

        public bool OffsetVisibility
        {
            get => (bool)GetValue(OffsetVisibilityProperty);
            set => SetValue(OffsetVisibilityProperty, value);
        }

        /// <summary>
        ///     Get/Set the designated offset distance
        /// </summary>
        public double OffsetDistance
        {
            get => (double)GetValue(OffsetDistanceProperty);
            set => SetValue(OffsetDistanceProperty, value);
        }

        /// <summary>
        ///     Get the enabled guides
        /// </summary>
        public bool EnableGuides
        {
            get => (bool)GetValue(EnableGuidesProperty);
            set => SetValue(EnableGuidesProperty, value);
        }

        /// <summary>
        ///     The section we're displaying and/or editing
        /// </summary>
        public SweepProfile SelectedSweepProfile
        {
            get => (SweepProfile)GetValue(SweepProfileProperty);
            set => SetValue(SweepProfileProperty, value);
        }

        /// <summary>
        /// The order matters. Guidelines are rebuilt from the new profile first, and only when the
        /// model exists, because redrawGuideLines edits ProfileModel.Annotations. RefreshChartModel
        /// then creates the model or redraws it. Finally the recursive change subscription moves
        /// from the old profile to the new one, so edits to a profile no longer shown stop
        /// redrawing this chart.
        /// </summary>
        public static void OnSweepProfilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (((CtrlProfileSweeper)d).ProfileModel != null)
            {
                redrawGuideLines((CtrlProfileSweeper)d);
            }

            ((CtrlProfileSweeper)d).RefreshChartModel();


            // subscribe/unsubscribe to changes on the section itself (e.g. its profile nodes etc)
            if (e.NewValue is SweepProfile section)
            {
                // Any nested change in the profile, such as a node moved, a curve replaced or
                // water recalculated, now schedules a redraw through the timer.
                section.PropertyChangedRecursive += ((CtrlProfileSweeper)d).sweepProfile_PropertyChangedRecursive;
            }

            if (e.OldValue is SweepProfile oldsection)
            {

                oldsection.PropertyChangedRecursive -= ((CtrlProfileSweeper)d).sweepProfile_PropertyChangedRecursive;
            }
        }

        /// <summary>
        /// Removes every LineAnnotation from the plot, including any supplied through the
        /// Annotations property, and rebuilds the guidelines from the distances stored on the
        /// current profile.
        /// </summary>
        private static void redrawGuideLines(CtrlProfileSweeper ctrlProfileSweeper)
        {
            var guidelinesToRemove = ctrlProfileSweeper.ProfileModel.Annotations.Where(a => a is LineAnnotation).ToList();
            foreach (var lineAnnotation in guidelinesToRemove)
            {
                ctrlProfileSweeper.ProfileModel.Annotations.Remove(lineAnnotation);
            }

            ctrlProfileSweeper.Guidelines.Clear();
           
            var sweepProfile = ctrlProfileSweeper.SelectedSweepProfile;
            if (sweepProfile != null)
            {
                // The snapshot must be taken before updateGuideLines runs. That call replaces the
                // profile's Guidelines with the control's list, which is empty after the Clear
                // above. Each addGuideLine call then adds one line back and syncs the profile
                // again. For example, saved distances [-3, 2] end as two draggable lines, and the
                // profile list holds [-3, 2] once more.
                var guidePoints = sweepProfile.Guidelines.ToList();
                ctrlProfileSweeper.updateGuideLines();
                sweepProfile.Guidelines.Clear();

                foreach (var distance in guidePoints)
                {
                    ctrlProfileSweeper.addGuideLine(distance);
                }
            }
        }

        /// Occurs when section details changes e.g. user drags node on plot, user changes bank cut amount, user presses "design" button etc.
        private void sweepProfile_PropertyChangedRecursive(object s, string propertyNames)
        {
            // Throttles redraws. The first change creates and starts a 0.1 s one-shot timer. Any
            // change arriving before it ticks adds nothing further, so a burst of property
            // notifications costs one drawSectionOnPlot call.
            if (_debouncedRefreshChart == null)
            {
                _debouncedRefreshChart = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(0.1),
                    IsEnabled = false
                };
                _debouncedRefreshChart.Tick += (s2, e) =>
                {
                    // link to PropertyChanged event of section and all its child classes
                    // some of the displays (like water) are performed by other threads, so me must force a dispatcher

                    // Refreshes the data on the charts, but doesn't let opx decide how its zoomed.....
                    drawSectionOnPlot();
                    if (SelectedSweepProfile != null)
                    {
                        // Shows handles around the selected node, passing the index of the node
                        // before it. If a batter or nothing is selected, IndexOf gets null and
                        // returns -1, so showBeziers(-2) runs and only clears the handles. A node
                        // at index 3 gives showBeziers(2).
                        showBeziers(SelectedSweepProfile.Nodes.IndexOf(SelectedNode as SweepNode) - 1);
                    }

                    // Stopping makes the timer one-shot; the next change starts it again.
                    _debouncedRefreshChart.Stop();
                };
            }

            // Restarted on every change. Changes that arrive while it is already running wait for
            // the same single tick.
            _debouncedRefreshChart.Start();
            _debouncedRefreshChart.Tag = propertyNames;
        }

        /// <summary>
        ///     The Oxyplot graph
        /// </summary>
        public PlotModel ProfileModel
        {
            get => (PlotModel)GetValue(ProfileModelProperty);
            set => SetValue(ProfileModelProperty, value);
        }

        /// <summary>
        ///     Shows the nodes
        /// </summary>
        public LineSeries PointSeries
        {
            get => (LineSeries)GetValue(PointSeriesProperty);
            set => SetValue(PointSeriesProperty, value);
        }

        /// <summary>
        ///     Shows linear lines between consecutive nodes
        /// </summary>
        public LineSeries FloatSeries
        {
            get => (LineSeries)GetValue(FloatSeriesProperty);
            set => SetValue(FloatSeriesProperty, value);
        }

        public LineSeries MainLineSeries
        {
            get => (LineSeries)GetValue(LineSeriesProperty);
            set => SetValue(LineSeriesProperty, value);
        }

        public List<AreaSeries> WaterSeries
        {
            get => (List<AreaSeries>)GetValue(WaterSeriesProperty);
            set => SetValue(WaterSeriesProperty, value);
        }

        public List<AreaSeries> BreachedSeries
        {
            get => (List<AreaSeries>)GetValue(BreachedSeriesProperty);
            set => SetValue(BreachedSeriesProperty, value);
        }

        public TextAnnotation WaterAnnotation
        {
            get => (TextAnnotation)GetValue(WaterAnnotationProperty);
            set => SetValue(WaterAnnotationProperty, value);
        }

        public LineSeries LeftBezierProfileLine
        {
            get => (LineSeries)GetValue(LeftBezierProfileLineProperty);
            set => SetValue(LeftBezierProfileLineProperty, value);
        }

        public LineSeries CenterBezierProfileLine
        {
            get => (LineSeries)GetValue(CenterBezierProfileLineProperty);
            set => SetValue(CenterBezierProfileLineProperty, value);
        }

        public LineSeries AddingPositionMarker
        {
            get => (LineSeries)GetValue(AddingPositionMarkerProperty);
            set => SetValue(AddingPositionMarkerProperty, value);
        }

        public LineSeries FakeGuideMarker
        {
            get => (LineSeries)GetValue(FakeGuideMarkerProperty);
            set => SetValue(FakeGuideMarkerProperty, value);
        }

        public IEnumerable<Series> Guides
        {
            get => (IEnumerable<Series>)GetValue(GuidesProperty);
            set => SetValue(GuidesProperty, value);
        }

        /// <summary>
        /// Compares the old and new sequences and only touches the series that differ. Series kept
        /// in both stay in place. Before the model exists this does nothing, because
        /// RefreshChartModel adds the current Guides itself when it builds the model.
        /// </summary>
        private void onGuidesPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (ProfileModel != null)
            {
                // A null old or new value counts as an empty sequence. Clearing Guides therefore
                // removes every series it had added.
                var oldvalue = e.OldValue as IEnumerable<Series> ?? new List<Series>();
                var newvalue = e.NewValue as IEnumerable<Series> ?? new List<Series>();

                var toremove = oldvalue.Except(newvalue);
                var toadd = newvalue.Except(oldvalue);

                foreach (var series in toremove)
                {
                    series.Unselect();
                    ProfileModel.Series.Remove(series);
                    series.Unselect();
                }

                foreach (var series in toadd)
                {
                    // OxyPlot renders series in collection order. Inserting at index 0 draws the
                    // guides first, beneath the section line, handles and node markers.
                    ProfileModel.Series.Insert(0, series);
                }

                // Passing true makes OxyPlot re-read the series data, so the axis ranges take the
                // added or removed guides into account.
                ProfileModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        ///     Other display elements on the chart
        /// </summary>
        public List<Annotation> Annotations
        {
            get => (List<Annotation>)GetValue(AnnotationsProperty);
            set => SetValue(AnnotationsProperty, value);
        }

        /// <summary>
        /// Uses the same set difference as the guides. After the annotations change, the axes are
        /// reset, redrawn and zoomed out by ZOOMRATE, so the view fits again.
        /// </summary>
        public static void OnAnnotationsPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var csc = (CtrlProfileSweeper)d;
            if (csc.ProfileModel != null)
            {
                var oldvalue = e.OldValue as List<Annotation> ?? new List<Annotation>();
                var newvalue = e.NewValue as List<Annotation> ?? new List<Annotation>();

                var toremove = oldvalue.Except(newvalue);
                var toadd = newvalue.Except(oldvalue);

                // Only the annotations that left the list are removed, so the control's own
                // annotations, such as batter arrows, guidelines and the selection marker, stay.
                csc.ProfileModel.Annotations.RemoveAll(toremove);
                csc.ProfileModel.Annotations.AddAll(toadd);

                csc.ProfileModel.ResetAllAxes(); // idk why but if I don't do this it doesnt initialize... nor do invalidate axis or update axis
                csc.ProfileModel.InvalidatePlot(false);
                csc.ProfileModel.ZoomAllAxes(ZOOMRATE);
            }
        }

        public LineSeries RightBezierProfileLine
        {
            get => (LineSeries)GetValue(RightBezierProfileLineProperty);
            set => SetValue(RightBezierProfileLineProperty, value);
        }

        public object SelectedNode
        {
            get => GetValue(SelectedNodeProperty);
            set => SetValue(SelectedNodeProperty, value);
        }

        public PointAnnotation SelectedNodeAnnotation
        {
            get => (PointAnnotation)GetValue(SelectedNodeAnnotationProperty);
            set => SetValue(SelectedNodeAnnotationProperty, value);
        }

        public ArrowAnnotation LeftBatterFillAnnotation
        {
            get => (ArrowAnnotation)GetValue(LeftBatterFillAnnotationProperty);
            set => SetValue(LeftBatterFillAnnotationProperty, value);
        }

        public ArrowAnnotation LeftBatterCutAnnotation
        {
            get => (ArrowAnnotation)GetValue(LeftBatterCutAnnotationProperty);
            set => SetValue(LeftBatterCutAnnotationProperty, value);
        }

        public ArrowAnnotation RightBatterFillAnnotation
        {
            get => (ArrowAnnotation)GetValue(RightBatterFillAnnotationProperty);
            set => SetValue(RightBatterFillAnnotationProperty, value);
        }

        public ArrowAnnotation RightBatterCutAnnotation
        {
            get => (ArrowAnnotation)GetValue(RightBatterCutAnnotationProperty);
            set => SetValue(RightBatterCutAnnotationProperty, value);
        }

        /// <summary>
        ///     Get/Set the visibility of the cross section control panel
        /// </summary>
        public bool CrossSectionControlPanelIsVisible
        {
            get => (bool)GetValue(CrossSectionControlPanelIsVisibleProperty);
            set => SetValue(CrossSectionControlPanelIsVisibleProperty, value);
        }

        /// <summary>
        /// Opening the panel widens the right grid column to 200 and rebuilds the view with nothing
        /// selected. Closing it collapses the column to zero and drops both the selection and the
        /// handle series, so no editing state remains while the editor is hidden.
        /// </summary>
        public static void OnCrossSectionControlPanelIsVisiblePropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var csc = (CtrlProfileSweeper)d;
            if ((bool)e.NewValue)
            {
                csc.columnDefinitionRight.Width = new GridLength(200);
                csc.RefreshChartModel();
                csc.DeselectAllNodes();
            }
            else
            {
                csc.columnDefinitionRight.Width = new GridLength(0);
                csc.SelectedNode = null;
                csc.clearBeziers();
            }
        }

        /// <summary>
        ///     Get/Set the visibility of the cut/fill indicators
        /// </summary>
        public bool CutFillVisible
        {
            get { return (bool)GetValue(CutFillVisibleProperty); }
            set { SetValue(CutFillVisibleProperty, value); }
        }

        /// <summary>
        ///     Get/Set the plot clickable flag
        /// </summary>
        public bool PlotIsClickable
        {
            get { return (bool)GetValue(PlotIsClickableProperty); }
            set { SetValue(PlotIsClickableProperty, value); }
        }

        /// <summary>
        /// Builds the plot model only when ProfileModel is null: axes, series, annotations and all
        /// mouse handlers. Later calls skip the build. Every call then clears the selection and
        /// redraws through DeselectAllNodes, resets and refits the axes, zooms out by ZOOMRATE and
        /// places the batter arrows. The arrows come last because they need the final axis ranges.
        /// </summary>
        public void RefreshChartModel()
        {
            if (ProfileModel == null)
            {
                // The plot type is chosen from Lock1To1Aspect at build time. Later changes go
                // through OnLock1To1AspectPropertyChanged.
                var model = new PlotModel
                {
                    PlotMargins = new OxyThickness(0, 0, 0, 0),
                    PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0),
                    PlotType = Lock1To1Aspect ? PlotType.Cartesian : PlotType.XY,
                };
                // Vertical axis drawn through the origin, with 25% padding above and below. The
                // horizontal axis uses 4%, which leaves room above and below the section for water
                // labels and batter arrows. Each tick value goes through
                // Units.Meters2ChosenLengthUnits, is rounded to two decimals and gets the current
                // unit abbreviation.
                var vertical = new OxyPlot.Axes.LinearAxis
                {
                    PositionAtZeroCrossing = true,
                    AxislineStyle = LineStyle.Solid,
                    TickStyle = TickStyle.Crossing,
                    MaximumPadding = 0.25,
                    MinimumPadding = 0.25,
                    LabelFormatter = (y) => Math.Round(Units.Meters2ChosenLengthUnits(y), 2) + Units.CurrentLengthUnitAbbreviation()
                };
                var horizontal = new OxyPlot.Axes.LinearAxis()
                {
                    Position = AxisPosition.Bottom,
                    PositionAtZeroCrossing = true,
                    AxislineStyle = LineStyle.Solid,
                    TickStyle = TickStyle.Crossing,
                    MaximumPadding = .04,
                    MinimumPadding = .04,
                    LabelFormatter = (x) => Math.Round(Units.Meters2ChosenLengthUnits(x), 2) + Units.CurrentLengthUnitAbbreviation()
                };

                // Any pan or zoom changes the mapping from data to screen. Recomputing the arrows
                // keeps them 50 pixels long on screen instead of a fixed length in data units.
                vertical.AxisChanged += (s, e) => setBatterArrows();
                horizontal.AxisChanged += (s, e) => setBatterArrows();

                model.Axes.Add(vertical);
                model.Axes.Add(horizontal);

                // One water series and three breach series are created. drawSectionOnPlot fills at
                // most that many shapes, so any extra shapes in the profile are not drawn.
                var waterSeries = new List<AreaSeries>();
                for (int i = 0; i < 1; i++)
                {
                    waterSeries.Add(
                        new AreaSeries
                        {
                            Fill = OxyColor.FromAColor(64, OxyColors.Aqua),
                            LineStyle = LineStyle.Solid,
                            StrokeThickness = 2,
                            Color = OxyColor.FromAColor(128, OxyColors.Aqua),
                            Color2 = OxyColor.FromAColor(128, OxyColors.Brown)
                        }
                    );
                }
                var breachedSeries = new List<AreaSeries>();
                for (int i = 0; i < 3; i++)
                {
                    breachedSeries.Add(
                        new AreaSeries
                        {
                            Fill = OxyColor.FromAColor(64, OxyColors.Orange),
                            LineStyle = LineStyle.Solid,
                            StrokeThickness = 2,
                            Color = OxyColor.FromAColor(128, OxyColors.Orange),
                            Color2 = OxyColor.FromAColor(128, OxyColors.Brown)
                        }
                    );
                }

                // Starts at (-4, -0.1) with the profile's current text. drawSectionOnPlot later
                // moves it over the water or breach shape.
                var waterAnnotation = new TextAnnotation
                {
                    Text = SelectedSweepProfile?.WaterAnnotation,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                    TextPosition = new DataPoint(-4, -.1),
                    TextColor = OxyColors.Navy,
                    StrokeThickness = 0,
                    Background = OxyColor.FromAColor(128, OxyColors.AliceBlue),
                };

                WaterAnnotation = waterAnnotation;

                // Node markers only; the line itself is transparent. The marker at position i is
                // node i of SelectedSweepProfile.Nodes, and the mouse handlers rely on that to map
                // a hit index back to a node.
                var pointSeries = new LineSeries
                {
                    Title = "Section Line",
                    Color = OxyColors.Transparent,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 6,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.Blue,
                    MarkerStrokeThickness = 1.5,
                    LabelFormatString = "{yWithUnit}",
                    RenderInLegend = false,
                    TrackerFormatString = "Section\nX={xWithUnit}\nY={yWithUnit}",
                };

                // Brown squares over the nodes whose Positioning is Float. The series is added
                // after the point series, so these squares are drawn on top of the blue circles
                // for those nodes. Its tracker text is empty.
                var floatSeries = new LineSeries
                {
                    Color = OxyColors.Transparent,
                    MarkerType = MarkerType.Square,
                    MarkerSize = 6,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.Brown,
                    MarkerStrokeThickness = 1.5,
                    LabelFormatString = "{yWithUnit}",
                    RenderInLegend = false,
                    TrackerFormatString = "",
                    TrackerKey = "InvisibleTracker"
                };

                // Left, center and right handle series share one style. showBeziers fills each
                // with three points and repeats the node point, so Points[1] is always a node
                // position. The handlers find the node through
                // getIndexFromProfilePoints(Points[1]).
                var leftBezier = new LineSeries
                {
                    Color = OxyColors.Red,
                    MarkerType = MarkerType.Square,
                    MarkerSize = 4,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.Red,
                    MarkerStrokeThickness = 1,
                    TrackerFormatString = "Move Handle"
                };

                var centerBezier = new LineSeries
                {
                    Color = OxyColors.Red,
                    MarkerType = MarkerType.Square,
                    MarkerSize = 4,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.Red,
                    MarkerStrokeThickness = 1,
                    TrackerFormatString = "Move Handle"
                };

                var rightBezier = new LineSeries
                {
                    Color = OxyColors.Red,
                    MarkerType = MarkerType.Square,
                    MarkerSize = 4,
                    MarkerStroke = OxyColors.White,
                    MarkerFill = OxyColors.Red,
                    MarkerStrokeThickness = 1,
                    TrackerFormatString = "Move Handle"
                };

                // The section line, drawn from every node plus 99 samples along each curve between
                // nodes. The model's MouseMove handler also uses its points to offer insert
                // positions.
                var mainLineSeries = new LineSeries
                {
                    Color = OxyColors.Blue,
                    TrackerFormatString = "Section\nX={xWithUnit}\nY={yWithUnit}"
                };

                // Holds at most one point: the main-line sample under the cursor when a node could
                // be inserted there. The model's MouseMove handler sets or clears it, and a click
                // on it inserts a node.
                var addingPositionMarker = new LineSeries
                {
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 4,
                    MarkerFill = OxyColors.DarkRed,
                    MarkerStrokeThickness = 1,
                };

                // A transparent single point at the origin, so axis auto-ranging always includes
                // (0,0), the centerline position that drawSectionOnPlot checks.
                var invisbilePointSeries = new LineSeries
                {
                    Color = OxyColors.Transparent,
                };
                invisbilePointSeries.Points.Add(new DataPoint(0, 0));
                var fakeGuideSeries = new LineSeries
                {
                    Color = OxyColors.Transparent,
                };

                // Stored in dependency properties so that drawSectionOnPlot, showBeziers and the
                // other methods use the same instances the closures below capture.
                FloatSeries = floatSeries;
                PointSeries = pointSeries;
                MainLineSeries = mainLineSeries;
                WaterSeries = waterSeries;
                BreachedSeries = breachedSeries;
                LeftBezierProfileLine = leftBezier;
                CenterBezierProfileLine = centerBezier;
                RightBezierProfileLine = rightBezier;
                AddingPositionMarker = addingPositionMarker;
                FakeGuideMarker = fakeGuideSeries;

                // A left click on the insert marker adds a node at that X by splitting the curve
                // there.
                addingPositionMarker.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        // OxyPlot can report a fractional index for a hit along a line, so it is
                        // rounded to the nearest stored point.
                        var index = (int)Math.Round(e.HitTestResult.Index);
                        var point = addingPositionMarker.Points[index];

                        // A press within 10 px of any handle point belongs to the handle series,
                        // so node insertion is abandoned and the handle drag can start.
                        var listOfBezierLine = new List<LineSeries> { leftBezier, centerBezier, rightBezier };

                        foreach (var lineSeries in listOfBezierLine)
                        {
                            for (var i = 0; i < lineSeries.Points.Count; i++)
                            {
                                var item = lineSeries.Points[i];
                                var transform = lineSeries.Transform(item);
                                var zip = transform - e.Position;
                                if (zip.Length < 10)
                                {
                                    return;
                                }
                            }
                        }

                        // Skipped when the point is already a node, or on the second click of a
                        // double-click, which elevationPlot_MouseDoubleClick uses to clear
                        // handles. Example: nodes at X 0, 4 and 8, clicked at 5.2;
                        // getIndexToInsertNode returns 1 (the node at 4), and the new node goes in
                        // at index 2.
                        if (getIndexFromProfilePoints(point) == -1 && e.ClickCount != 2)
                        {
                            var pointIndex = getIndexToInsertNode(point.X);
                            if (pointIndex != -1)
                            {
                                addNewNode(pointIndex, point.X);
                            }
                        }
                    }
                };

                // Drag state for the left handle series: -1 while idle, otherwise the point being
                // dragged. It is a captured local, so it lives as long as the model.
                var indexOfPointToMoveBezierLeft = -1;
                leftBezier.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        var index = (int)Math.Round(e.HitTestResult.Index);

                        // In the left series, points 0 and 1 are the node itself and only point 2
                        // is a handle.
                        if (index != 2)
                            return;

                        // The drag only starts when the press is within 10 px of the handle. The
                        // event is marked handled so the plot does not also take the press as a
                        // pan.
                        if ((leftBezier.Transform(leftBezier.Points[index]) - e.Position).Length < 10)
                            indexOfPointToMoveBezierLeft = index;
                        e.Handled = true;
                    }
                    else if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        if ((int)Math.Round(e.HitTestResult.Index) != 2)
                        {
                            return;
                        }

                        // Right-clicking the handle turns the curve to the right of that node, the
                        // one the handle belongs to, into a straight line.
                        setStraightLine(leftBezier.Points[1], true);
                    }

                    drawSectionOnPlot();
                };

                leftBezier.MouseMove += (s, e) =>
                {
                    if (indexOfPointToMoveBezierLeft >= 0 && leftBezier.Points.Count > 0)
                    {
                        // Jump to the cursor first, then clamp. The clamped value replaces the raw
                        // one before anything is stored.
                        leftBezier.Points[indexOfPointToMoveBezierLeft] = leftBezier.InverseTransform(e.Position);

                        // check X point of bezier handle
                        var indexNode = getIndexFromProfilePoints(leftBezier.Points[1]);

                        //area of x that is allowed
                        var bezierLeftPoint = checkMovedHandlePosition(indexNode,
                            leftBezier.Points[indexOfPointToMoveBezierLeft], true);
                        // X is held between this node and the next one, and Y is left free. With
                        // nodes at X 2 and 5, a drag to X 6.3 is stored as 5.
                        leftBezier.Points[indexOfPointToMoveBezierLeft] = convertToDataPoint(bezierLeftPoint);

                        // load leftbezier point into model
                        if (SelectedSweepProfile.Nodes[indexNode].CurveRight is BezierCurveConstrained bezier1)
                        {
                            // The left series shows the handle of the curve to the right of the
                            // previous node, so it is stored as that curve's HandleLeft.
                            bezier1.HandleLeft = bezierLeftPoint;
                        }
                        else
                        {
                            // A straight curve has no handles. It is replaced with a constrained
                            // Bezier spanning this node and the next, starting from the dragged
                            // handle. The selection is then nudged so the editor panel shows the
                            // new curve type.
                            var newBezier = new BezierCurveConstrained(SelectedSweepProfile.Nodes[indexNode],
                                SelectedSweepProfile.Nodes[indexNode + 1])
                            {
                                HandleLeft = bezierLeftPoint
                            };

                            SelectedSweepProfile.Nodes[indexNode].CurveRight.ReplaceWith(newBezier);
                            updateSelectedNodeStates();
                        }

                        drawSectionOnPlot();
                        e.Handled = true;
                    }
                };

                // Releasing ends the drag and sets the line style back.
                leftBezier.MouseUp += (s, e) =>
                {
                    indexOfPointToMoveBezierLeft = -1;
                    leftBezier.LineStyle = LineStyle.Solid;

                    model.InvalidatePlot(false);
                    e.Handled = true;
                };

                var indexOfPointToMoveBezierCenter = -1;
                centerBezier.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        var index = (int)Math.Round(e.HitTestResult.Index);
                        // In the center series, points 0 and 2 are the node's left and right
                        // handles and point 1 is the node. Odd indexes are ignored. The series has
                        // only two points when the last node is selected.
                        if (index % 2 == 1)
                            return;

                        if ((centerBezier.Transform(centerBezier.Points[index]) - e.Position).Length < 10)
                            indexOfPointToMoveBezierCenter = index;
                        e.Handled = true;
                    }
                    else if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        var index = (int)Math.Round(e.HitTestResult.Index);

                        if (index % 2 == 1)
                            return;

                        // Index 0 is the handle on the left curve and index 2 the handle on the
                        // right curve.
                        var isRight = index != 0;
                        var indexOfCenterBezier = getIndexFromProfilePoints(centerBezier.Points[1]);

                        // The first node has no curve on its left and the last node none on its
                        // right, so there is nothing to straighten there.
                        if (indexOfCenterBezier == 0 && isRight == false ||
                            indexOfCenterBezier == SelectedSweepProfile.Nodes.Count - 1 && isRight)
                            return;

                        setStraightLine(centerBezier.Points[1], isRight);
                    }

                    drawSectionOnPlot();
                };

                centerBezier.MouseMove += (s, e) =>
                {
                    if (indexOfPointToMoveBezierCenter >= 0 && centerBezier.Points.Count > 0)
                    {
                        centerBezier.Points[indexOfPointToMoveBezierCenter] =
                            centerBezier.InverseTransform(e.Position);

                        var indexNode = getIndexFromProfilePoints(centerBezier.Points[1]);
                        // Index 0 is the handle of the curve on the left, stored as its
                        // HandleRight. Any other index is the handle of the curve on the right,
                        // stored as its HandleLeft. The clamp uses the matching neighbour.
                        var setRight = indexOfPointToMoveBezierCenter != 0;
                        var bezierCenterNew = checkMovedHandlePosition(indexNode,
                            centerBezier.Points[indexOfPointToMoveBezierCenter], setRight);
                        centerBezier.Points[indexOfPointToMoveBezierCenter] =
                            convertToDataPoint(bezierCenterNew);

                        if (setRight)
                        {
                            if (SelectedSweepProfile.Nodes[indexNode].CurveRight is BezierCurveConstrained bezier1)
                            {
                                bezier1.HandleLeft = bezierCenterNew;
                            }
                            else
                            {
                                var newBezier = new BezierCurveConstrained(
                                    SelectedSweepProfile.Nodes[indexNode],
                                    SelectedSweepProfile.Nodes[indexNode + 1]
                                )
                                {
                                    HandleLeft = bezierCenterNew
                                };

                                SelectedSweepProfile.Nodes[indexNode].CurveRight.ReplaceWith(newBezier);
                                updateSelectedNodeStates();
                            }
                        }
                        else
                        {
                            if (SelectedSweepProfile.Nodes[indexNode].CurveLeft is BezierCurveConstrained bezier1)
                            {
                                bezier1.HandleRight = bezierCenterNew;
                            }
                            else
                            {
                                // If the left curve is not yet a Bezier, a new one spans the
                                // previous node and this one, with the dragged handle as its right
                                // handle.
                                var newBezier = new BezierCurveConstrained(SelectedSweepProfile.Nodes[indexNode - 1],
                                    SelectedSweepProfile.Nodes[indexNode])
                                {
                                    HandleRight = bezierCenterNew
                                };

                                SelectedSweepProfile.Nodes[indexNode].CurveLeft.ReplaceWith(newBezier);
                                updateSelectedNodeStates();
                            }
                        }

                        drawSectionOnPlot();
                        e.Handled = true;
                    }
                };

                centerBezier.MouseUp += (s, e) =>
                {
                    indexOfPointToMoveBezierCenter = -1;
                    centerBezier.LineStyle = LineStyle.Solid;

                    model.InvalidatePlot(false);
                    e.Handled = true;
                };

                var indexOfPointToMoveBezierRight = -1;
                rightBezier.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        var index = (int)Math.Round(e.HitTestResult.Index);

                        // In the right series, point 0 is the handle and points 1 and 2 are the
                        // following node.
                        if (index != 0)
                            return;

                        if ((rightBezier.Transform(rightBezier.Points[index]) - e.Position).Length < 10)
                            indexOfPointToMoveBezierRight = index;
                        e.Handled = true;
                    }
                    else if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        if ((int)Math.Round(e.HitTestResult.Index) != 0)
                        {
                            return;
                        }

                        // Right-clicking this handle straightens the curve on the left of the next
                        // node.
                        setStraightLine(rightBezier.Points[1], false);
                    }

                    drawSectionOnPlot();
                };

                rightBezier.MouseMove += (s, e) =>
                {
                    if (indexOfPointToMoveBezierRight >= 0 && rightBezier.Points.Count > 0)
                    {
                        rightBezier.Points[indexOfPointToMoveBezierRight] =
                            rightBezier.InverseTransform(e.Position);

                        // check X point of bezier handle
                        var indexNode = getIndexFromProfilePoints(rightBezier.Points[1]);

                        //area of x that is allowed
                        var bezierRightPoint = checkMovedHandlePosition(indexNode,
                            rightBezier.Points[indexOfPointToMoveBezierRight], false);
                        // Clamped between the previous node and this one, then stored as
                        // HandleRight of this node's left curve.
                        rightBezier.Points[indexOfPointToMoveBezierRight] =
                            convertToDataPoint(bezierRightPoint);

                        // load rightbezier point into model
                        if (SelectedSweepProfile.Nodes[indexNode].CurveLeft is BezierCurveConstrained bezier1)
                        {
                            bezier1.HandleRight = bezierRightPoint;
                        }
                        else
                        {
                            var newBezier = new BezierCurveConstrained(
                                SelectedSweepProfile.Nodes[indexNode - 1],
                                SelectedSweepProfile.Nodes[indexNode]
                            )
                            {
                                HandleRight = bezierRightPoint
                            };

                            SelectedSweepProfile.Nodes[indexNode].CurveLeft.ReplaceWith(newBezier);
                            updateSelectedNodeStates();
                        }

                        drawSectionOnPlot();
                        e.Handled = true;
                    }
                };

                rightBezier.MouseUp += (s, e) =>
                {
                    indexOfPointToMoveBezierRight = -1;
                    rightBezier.LineStyle = LineStyle.Solid;

                    model.InvalidatePlot(false);
                    e.Handled = true;
                };

                // Index of the node being dragged, or -1 while no node drag is running.
                var indexOfPointToMove = -1;
                pointSeries.MouseDown += (s, e) =>
                {
                    // Cleared first, so a change notification fires even when the same node is
                    // clicked again.
                    SelectedNode = null;

                    var index = (int)Math.Round(e.HitTestResult.Index);

                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        // A drag needs the press within 5 px of the marker, tighter than the 10 px
                        // used for handles. A wider press still selects the node but does not drag
                        // it.
                        if ((pointSeries.Transform(pointSeries.Points[index]) - e.Position).Length < 5)
                        {
                            indexOfPointToMove = index;
                            _deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
                        }

                        SelectedNode = SelectedSweepProfile.Nodes[index];

                        // showBeziers takes the index of the node before the selected one.
                        showBeziers((int)Math.Round(e.HitTestResult.Index) - 1);

                        mainLineSeries.LineStyle = LineStyle.DashDot;
                        e.Handled = true;
                    }
                    else if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        // The first and last nodes cannot be removed, because the batter arrows
                        // start from them.
                        if (index != 0 && index != pointSeries.Points.Count - 1)
                        {
                            SelectedSweepProfile.RemoveNode(index);
                            clearBeziers();
                            drawSectionOnPlot();
                        }
                        // Left unhandled so other handlers for this press can still run.
                        e.Handled = false;
                    }
                };

                pointSeries.MouseMove += (s, e) =>
                {
                    if (indexOfPointToMove >= 0)
                    {
                        List<DataPoint> current_pointSeries_Points = pointSeries?.Points;
                        IList<SweepNode> current_sweepProfile_Nodes = SelectedSweepProfile?.Nodes;

                        // The node list or point list can change between press and move, for
                        // example after a removal or a redraw. An index that no longer fits is
                        // reported through Telemetry and the move is ignored.
                        if (current_pointSeries_Points == null || indexOfPointToMove >= pointSeries?.Points?.Count 
                                                               || current_sweepProfile_Nodes == null 
                                                               || indexOfPointToMove >= SelectedSweepProfile?.Nodes?.Count)
                        {
                            Telemetry.Warn("Point past end of list dragged", ("index", indexOfPointToMove), ("series size", pointSeries?.Points?.Count), ("nodes size", SelectedSweepProfile?.Nodes?.Count));
                            return;
                        }
                        // The node may move only between its neighbours, and the end nodes are
                        // unbounded on their outer side. With neighbours at X 1 and 4, a cursor at
                        // X 5.2 is stored as 4.
                        var min = indexOfPointToMove == 0 ? double.MinValue : current_pointSeries_Points[indexOfPointToMove - 1].X;
                        var max = indexOfPointToMove == current_pointSeries_Points.Count - 1
                            ? double.MaxValue
                            : current_pointSeries_Points[indexOfPointToMove + 1].X;

                        var newPoint = pointSeries.InverseTransform(e.Position + _deltaOfPointToMove);
                        var value = newPoint.X;

                        if (value > max)
                            value = max;
                        if (value < min)
                            value = min;

                        // Read before the node moves. getIndexFromProfilePoints matches exact
                        // coordinates, and once the node's X and Y change, the point stored in the
                        // center series no longer matches it.
                        var nodeIndex = 0;
                        if (CenterBezierProfileLine.Points.Count > 1)
                            nodeIndex = this.getIndexFromProfilePoints(this.CenterBezierProfileLine.Points[1]);

                        // move position without the use of mvvm methods
                        current_pointSeries_Points[indexOfPointToMove] = new DataPoint(value, newPoint.Y);
                        // X and EffectiveY are written straight onto the node. The profile's
                        // change notifications then reach the debounced redraw.
                        current_sweepProfile_Nodes[indexOfPointToMove].X = value;
                        current_sweepProfile_Nodes[indexOfPointToMove].EffectiveY = newPoint.Y;

                        // Handles are redrawn only if they were showing, so they follow the moved
                        // node.
                        if (CenterBezierProfileLine.Points.Count != 0)
                        {
                            showBeziers(nodeIndex - 1);
                        }

                        e.Handled = true;
                        drawSectionOnPlot();
                    }
                };

                // Ends the node drag, sets the section line back from dash-dot to solid and clears
                // the grab offset.
                pointSeries.MouseUp += (s, e) =>
                {
                    indexOfPointToMove = -1;
                    mainLineSeries.LineStyle = LineStyle.Solid;

                    model.InvalidatePlot(false);
                    e.Handled = true;
                    _deltaOfPointToMove = new ScreenVector(0, 0);
                };

                // Pink circle that drawSelectedNodeAnnotation puts on the selected node.
                var selectedNodeAnnotation = new PointAnnotation
                {
                    Shape = MarkerType.Circle, Fill = OxyColors.Pink
                };
                SelectedNodeAnnotation = selectedNodeAnnotation;

                //batter handling
                var leftBatterFill = new ArrowAnnotation {Color = _originalArrowColor, TextColor = _originalArrowColor};
                LeftBatterFillAnnotation = leftBatterFill;
                // One flag is shared by both left arrows. The press on either arrow sets it, and
                // their move handlers act while it is true.
                var moveEndPointLeft = false;
                leftBatterFill.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        // A hit whose Index is not 1 starts a drag. The arrow turns red and the
                        // grab offset is stored.
                        moveEndPointLeft = e.HitTestResult.Index != 1;

                        if (moveEndPointLeft)
                        {
                            leftBatterFill.Color = OxyColors.Red;
                            leftBatterFill.TextColor = OxyColors.Red;
                            _deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
                            e.Handled = true;
                        }

                        // The left batter becomes the selection on any left press, so the editor
                        // panel shows it whether or not a drag started.
                        SelectedNode = SelectedSweepProfile.BatterLeft;
                    }
                };
                leftBatterFill.MouseMove += (s, e) =>
                {
                    if (moveEndPointLeft)
                    {
                        var point = leftBatterFill.InverseTransform(e.Position + _deltaOfPointToMove);
                        // The arrow is anchored at the first node's marker.
                        var centerPoint = PointSeries.Points[0];

                        // The fill arrow is held to the left of and below the first node: Math.Min
                        // on both axes. The cut arrow keeps X to the left but Y above the node:
                        // Math.Max.
                        var pointX = Math.Min(point.X, centerPoint.X);
                        var pointY = Math.Min(point.Y, centerPoint.Y);

                        // The angle between the clamped cursor and the arrow's start comes from
                        // AngleCalcs. Its negation is stored as BatterLeft.Fill, and
                        // setBatterArrows reads the value back to place the arrow.
                        var angle = AngleCalcs.GetVectorDirectionsInDegree(new System.Windows.Point(pointX, pointY), convertToPoint(leftBatterFill.StartPoint));
                        SelectedSweepProfile.BatterLeft.Fill = -angle;
                        setBatterArrows();
                        ProfileModel.InvalidatePlot(false);
                        e.Handled = true;
                    }
                };
                leftBatterFill.MouseUp += batterArrow_MouseUp;

                var leftBatterCut = new ArrowAnnotation {Color = OxyColors.Green,
                    TextColor = _originalArrowColor
                };

                LeftBatterCutAnnotation = leftBatterCut;
                leftBatterCut.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        moveEndPointLeft = e.HitTestResult.Index != 1;
                        if (moveEndPointLeft)
                        {
                            leftBatterCut.Color = OxyColors.Red;
                            leftBatterCut.TextColor = OxyColors.Red;
                            _deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
                            e.Handled = true;
                        }

                        SelectedNode = SelectedSweepProfile.BatterLeft;
                    }
                };
                leftBatterCut.MouseMove += (s, e) =>
                {
                    if (moveEndPointLeft)
                    {
                        // Same as the fill arrow, except the cursor is held above the first node
                        // and the result goes to BatterLeft.Cut.
                        var point = leftBatterCut.InverseTransform(e.Position + _deltaOfPointToMove);
                        var centerPoint = PointSeries.Points[0];

                        var pointX = Math.Min(point.X, centerPoint.X);
                        var pointY = Math.Max(point.Y, centerPoint.Y);

                        var angle = AngleCalcs.GetVectorDirectionsInDegree(new System.Windows.Point(pointX, pointY), convertToPoint(leftBatterCut.StartPoint));
                        SelectedSweepProfile.BatterLeft.Cut = -angle;
                        setBatterArrows();
                        ProfileModel.InvalidatePlot(false);
                        e.Handled = true;
                    }
                };

                leftBatterCut.MouseUp += batterArrow_MouseUp;

                var rightBatterFill = new ArrowAnnotation {Color = OxyColors.Green,
                    TextColor = _originalArrowColor};

                RightBatterFillAnnotation = rightBatterFill;
                // One flag is shared by both right arrows, in the same way as the left pair.
                var moveEndPointRight = false;
                rightBatterFill.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        moveEndPointRight = e.HitTestResult.Index != 1;
                        if (moveEndPointRight)
                        {
                            rightBatterFill.Color = OxyColors.Red;
                            rightBatterFill.TextColor = OxyColors.Red;
                            _deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
                            e.Handled = true;
                        }

                        SelectedNode = SelectedSweepProfile.BatterRight;
                    }
                };
                rightBatterFill.MouseMove += (s, e) =>
                {
                    if (moveEndPointRight)
                    {
                        var point = rightBatterFill.InverseTransform(e.Position + _deltaOfPointToMove);

                        // The right arrows are anchored at the last node and held to its right
                        // with Math.Max on X.
                        var centerPoint = PointSeries.Points.Last();

                        var pointX = Math.Max(point.X, centerPoint.X);
                        var pointY = Math.Min(point.Y, centerPoint.Y);

                        // If clamping lands the point exactly on the arrow's start, the direction
                        // would have zero length, so the move is skipped.
                        if (pointX == rightBatterFill.StartPoint.X && pointY == rightBatterFill.StartPoint.Y)
                            return;

                        var angle = AngleCalcs.GetVectorDirectionsInDegree(new System.Windows.Point(pointX, pointY), convertToPoint(rightBatterFill.StartPoint));
                        // The right fill is stored as the angle minus 180. The right cut below is
                        // stored as the angle plus 180.
                        SelectedSweepProfile.BatterRight.Fill = angle - 180;
                        setBatterArrows();
                        ProfileModel.InvalidatePlot(false);
                        e.Handled = true;
                    }
                };
                rightBatterFill.MouseUp += batterArrow_MouseUp;

                var rightBatterCut = new ArrowAnnotation
                {  
                    Color = OxyColors.Green,
                    TextColor = _originalArrowColor
                };
                RightBatterCutAnnotation = rightBatterCut;
                rightBatterCut.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == OxyMouseButton.Left)
                    {
                        moveEndPointRight = e.HitTestResult.Index != 1;
                        if (moveEndPointRight)
                        {
                            rightBatterCut.Color = OxyColors.Red;
                            rightBatterCut.TextColor = OxyColors.Red;
                            _deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
                            e.Handled = true;
                        }

                        SelectedNode = SelectedSweepProfile.BatterRight;
                    }
                };
                rightBatterCut.MouseMove += (s, e) =>
                {
                    if (moveEndPointRight)
                    {
                        var point = rightBatterCut.InverseTransform(e.Position + _deltaOfPointToMove);

                        var centerPoint = PointSeries.Points.Last();

                        var pointX = Math.Max(point.X, centerPoint.X);
                        var pointY = Math.Max(point.Y, centerPoint.Y);

                        if (pointX == rightBatterCut.StartPoint.X && pointY == rightBatterCut.StartPoint.Y)
                            return;

                        var angle = AngleCalcs.GetVectorDirectionsInDegree(new System.Windows.Point(pointX, pointY), convertToPoint(rightBatterCut.StartPoint));
                        SelectedSweepProfile.BatterRight.Cut = angle + 180;
                        setBatterArrows();
                        ProfileModel.InvalidatePlot(false);
                        e.Handled = true;
                    }
                };
                rightBatterCut.MouseUp += batterArrow_MouseUp;

                //context menu
                model.MouseDown += (s, e) =>
                {
                    // A right-click on anything that is not a LineSeries builds a new context
                    // menu, so item state such as the Save permission is evaluated at each
                    // opening.
                    if (e.ChangedButton == OxyMouseButton.Right)
                    {
                        // HitTestResult.Series == null is not working correctly
                        if (!(e.HitTestResult?.Element is LineSeries))
                        {
                            var zoomAllMenuItem = new MenuItem { Header = "Zoom to all" };
                            zoomAllMenuItem.Click += (sender, rea) =>
                            {
                                // Refits the axes. The flag makes setBatterArrows also refresh the
                                // plot element in XY mode. The data is then updated and zoomed out
                                // by ZOOMRATE.
                                ProfileModel.ResetAllAxes();
                                _isZoomToAll = true;
                                setBatterArrows();
                                _isZoomToAll = false;
                                ProfileModel.InvalidatePlot(true);
                                ProfileModel.ZoomAllAxes(ZOOMRATE);
                            };
                            var clearSelectedNodeMenuItem = new MenuItem { Header = "Clear selections" };
                            clearSelectedNodeMenuItem.Click += (sender, rea) => { DeselectAllNodes(); };
                            var flipNodeMenuItem = new MenuItem { Header = "Flip nodes" };
                            flipNodeMenuItem.Click += (sender, rea) =>
                            {
                                // Mirrors the profile, then rebuilds the guidelines from the
                                // flipped profile before rebuilding the view.
                                SelectedSweepProfile.FlipHorizontal();
                                redrawGuideLines(this);
                                RefreshChartModel();
                            };
                            // Save is enabled only when the export permission, cast to int, equals
                            // 0xff exactly.
                            var saveMenuItem = new MenuItem
                            {
                                Header = "Save",
                                IsEnabled = (int)ctrlGradeDesign.Instance.Permissions.CanExport == 0xff
                            };
                            saveMenuItem.Click += (sender, rea) =>
                            {
                                try
                                {
                                    VistaSaveFileDialog savedlg = new VistaSaveFileDialog()
                                    {
                                        AddExtension = true,
                                        DefaultExt = "t3crossection",
                                        Filter = "Section|*.t3crossection",
                                        Title = "Save/Export Section",
                                        CheckPathExists = true
                                    };
                                    if (savedlg.ShowDialog() == true)
                                    {
                                        // The whole profile is written as indented JSON to the
                                        // chosen file.
                                        var jsonOutout = JsonConvert.SerializeObject(SelectedSweepProfile, Formatting.Indented);
                                        File.WriteAllText(savedlg.FileName, jsonOutout);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // These two exceptions are not sent to Telemetry. Every
                                    // failure still shows the message box.
                                    if (ex is DirectoryNotFoundException || ex is UnauthorizedAccessException)
                                    {
                                        // error when folder is disconnected when pressing the save button
                                    }
                                    else
                                    {
                                        Telemetry.TrackException(ex);
                                    }

                                    MessageBoxHelper.ShowNonblocking(Translation._("There was a problem saving") + Environment.NewLine +
                                        Environment.NewLine + ex.Message, "", MessageBoxButton.OK,
                                        MessageBoxImage.None);
                                }
                            };

                            var loadMenuItem = new MenuItem
                            {
                                Header = "Load",
                            };
                            loadMenuItem.Click += (sender, rea) =>
                            {
                                try
                                {
                                    VistaOpenFileDialog openlg = new VistaOpenFileDialog()
                                    {
                                        AddExtension = true,
                                        DefaultExt = "t3crossection",
                                        Filter = "Section|*.t3crossection",
                                        Title = "Load Section",
                                    };

                                    if (openlg.ShowDialog() == true)
                                    {
                                        string jsonInput = File.ReadAllText(openlg.FileName);

                                        // keep the user's section width and contour distance
                                        var oldSectionDistance = SelectedSweepProfile.Distance;
                                        // The distance and the user-entered contour distance are
                                        // kept and restored after loading, so the values in the
                                        // file do not replace them.
                                        var oldCenterCrown = SelectedSweepProfile.UserEnteredContourDistance;
                                        var oldNodes = SelectedSweepProfile.Nodes.ToList();
                                        // Json.NET populates an existing collection by adding to
                                        // it. Without this Clear, the loaded nodes would be
                                        // appended to the current ones.
                                        SelectedSweepProfile.Nodes.Clear();
                                        try
                                        {
                                            JsonConvert.PopulateObject(jsonInput, SelectedSweepProfile);
                                        }
                                        catch
                                        {
                                            // put the previous nodes back so the section is not left empty
                                            SelectedSweepProfile.Nodes.Clear();
                                            foreach (var oldNode in oldNodes)
                                            {
                                                SelectedSweepProfile.Nodes.Add(oldNode);
                                            }
                                            SelectedSweepProfile.Distance = oldSectionDistance;
                                            SelectedSweepProfile.UserEnteredContourDistance = oldCenterCrown;
                                            DeselectAllNodes();
                                            // The section is already back in its earlier state;
                                            // the rethrow lets the outer catch report the error.
                                            throw;
                                        }
                                        SelectedSweepProfile.Distance = oldSectionDistance;
                                        SelectedSweepProfile.UserEnteredContourDistance = oldCenterCrown;
                                        //Must be placed last as something is calculating
                                        DeselectAllNodes();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string message = $"{ex.Message}";
                                    // When the inner exception is an InvalidDataException or
                                    // ValidationException, its message is shown instead of the
                                    // outer one.
                                    if (ex.InnerException is InvalidDataException || ex.InnerException is System.ComponentModel.DataAnnotations.ValidationException)
                                    {
                                        message = ex.InnerException.Message;
                                    }

                                    if (ex is DirectoryNotFoundException || ex is UnauthorizedAccessException)
                                    {
                                        // error when folder is disconnected when pressing the load button
                                    }
                                    else
                                    {
                                        Telemetry.TrackException(ex);
                                    }

                                    // leaving the errors as Oks, so the app will continue loading.
                                    MessageBoxHelper.ShowNonblocking(Translation._("There was a problem while loading") + Environment.NewLine +
                                        Environment.NewLine + message, "", MessageBoxButton.OK,
                                        MessageBoxImage.None);
                                }
                            };

                            var addGuidelinesPerNode = new MenuItem()
                            {
                                Header = "Add a guideline per node"
                            };
                            addGuidelinesPerNode.Click += (sender, rea) => {
                                foreach (var node in SelectedSweepProfile.Nodes)
                                {
                                    // A node gets a guideline only if none lies within 0.01 of its
                                    // X. A guideline at 2.005 therefore counts as existing for a
                                    // node at 2.0.
                                    if (SelectedSweepProfile.Guidelines.Any(x => Math.Abs(x- node.X) < 0.01) == false)
                                    {
                                        addGuideLine(node.X);
                                    }
                                }
                            };
                            elevationPlot.ContextMenu = new ContextMenu();
                            elevationPlot.ContextMenu.Items.Add(zoomAllMenuItem);
                            elevationPlot.ContextMenu.Items.Add(clearSelectedNodeMenuItem);
                            elevationPlot.ContextMenu.Items.Add(flipNodeMenuItem);
                            elevationPlot.ContextMenu.Items.Add(addGuidelinesPerNode);
                            elevationPlot.ContextMenu.Items.Add(saveMenuItem);
                            elevationPlot.ContextMenu.Items.Add(loadMenuItem);
                            // The menu is dropped on close, so the next right-click builds a new
                            // one.
                            elevationPlot.ContextMenu.Closed += (sender, rea) => { elevationPlot.ContextMenu = null; };

                            // Opening the menu also clears the handle series.
                            clearBeziers();
                        }
                    }
                };

                // Cursor and insert-marker logic, checked in priority order: section line,
                // guidelines, handles, batter arrow heads, then the default arrow cursor. The
                // first match returns.
                model.MouseMove += (s, e) =>
                {
                    // used to determine cursor appearance (hand vs arrow)
                    foreach (var point in mainLineSeries.Points)
                    {
                        // The main line includes the 99 samples per segment, so any point along
                        // the curve within 5 px counts.
                        if ((mainLineSeries.Transform(point) - e.Position).Length < 5)
                        {
                            elevationPlot.Cursor = Cursors.Hand;
                            AddingPositionMarker.Points.Clear();

                            ProfileModel.InvalidatePlot(false);

                            // Near a node, no insert marker is shown, so node dragging takes
                            // priority over insertion.
                            foreach (var pointSeriesPoint in pointSeries.Points)
                            {
                                if (pointSeriesPoint.X == point.X && pointSeriesPoint.Y == point.Y)
                                {
                                    return;
                                }

                                if ((pointSeries.Transform(pointSeriesPoint) - e.Position).Length < 10)
                                {
                                    return;
                                }
                            }

                            // Shows the sample under the cursor as the place a click would insert
                            // a node.
                            AddingPositionMarker.Points.Add(point);

                            ProfileModel.InvalidatePlot(false);

                            return;
                        }
                    }

                    // guidelines
                    foreach (var guideline in Guidelines)
                    {
                        // A guideline's data X is converted to a screen X, and within 5 px
                        // horizontally the cursor becomes a resize cursor.
                        var lineX = model.DefaultXAxis.Transform(guideline.X);
                        if (Math.Abs(e.Position.X - lineX) < 5)
                        {
                            elevationPlot.Cursor = Cursors.SizeWE;
                            return;
                        }
                    }

                    // Away from the section line, the insert marker is removed.
                    AddingPositionMarker.Points.Clear();
                    ProfileModel.InvalidatePlot(false);

                    var bezierLines = new List<LineSeries> { leftBezier, centerBezier, rightBezier };
                    foreach (var lineSeries in bezierLines)
                    {
                        if (lineSeries.Points.Count > 0)
                        {
                            for (var i = 0; i < lineSeries.Points.Count; i++)
                            {
                                var item = lineSeries.Points[i];
                                var transform = lineSeries.Transform(item);
                                var zip = transform - e.Position;
                                if (zip.Length < 10)
                                {
                                    elevationPlot.Cursor = Cursors.Hand;
                                    return;
                                }
                            }
                        }
                    }

                    // Heads of the four batter arrows. Within 15 px of one, the cursor becomes a
                    // hand.
                    var batterLineAnnotation = new List<DataPoint>
                    {
                        LeftBatterFillAnnotation.EndPoint,
                        LeftBatterCutAnnotation.EndPoint,
                        RightBatterFillAnnotation.EndPoint,
                        RightBatterCutAnnotation.EndPoint
                    };

                    //batter arrows
                    foreach (var batterLine in batterLineAnnotation)
                    {
                        if ((mainLineSeries.Transform(batterLine) - e.Position).Length < 15)
                        {
                            elevationPlot.Cursor = Cursors.Hand;
                            return;
                        }
                    }

                    //default
                    elevationPlot.Cursor = Cursors.Arrow;
                };

                // addition of defined plot previously in ctrlGradeDesign
                foreach (var guide in Guides)
                {
                    // OxyPlot throws InvalidOperationException when a series already belongs to
                    // another PlotModel. Such a guide is logged to the console and skipped.
                    try
                    {
                        model.Series.Add(guide);
                    }
                    catch (InvalidOperationException die)
                    {
                        System.Console.WriteLine("OxyPlot add series error: " + die.Message);
                    }
                }

                // add other custom stuff
                foreach (var waterItem in waterSeries)
                {
                    // The adding order is the drawing order: guides, water and breach areas at the
                    // bottom, then the section line, handles, node markers, float markers and the
                    // insert marker on top.
                    model.Series.Add(waterItem);
                }
                foreach (var breachedItem in breachedSeries)
                {
                    model.Series.Add(breachedItem);
                }

                model.Series.Add(mainLineSeries);
                model.Series.Add(leftBezier);
                model.Series.Add(centerBezier);
                model.Series.Add(rightBezier);
                model.Series.Add(pointSeries);
                model.Series.Add(floatSeries);
                model.Series.Add(addingPositionMarker);
                // The origin point and guideline markers are transparent. They only widen the auto
                // range.
                model.Series.Add(invisbilePointSeries);
                model.Series.Add(fakeGuideSeries);
                // The control's own annotations go in first, and any supplied through the
                // Annotations property are added after them.
                model.Annotations.Add(WaterAnnotation);
                model.Annotations.Add(leftBatterFill);
                model.Annotations.Add(leftBatterCut);
                model.Annotations.Add(rightBatterFill);
                model.Annotations.Add(rightBatterCut);
                model.Annotations.Add(selectedNodeAnnotation);
                model.Annotations.AddAll(Annotations);

                // The legend sits inside the plot at bottom right, on an 80% opaque white
                // background.
                model.Legends.Add(new OxyPlot.Legends.Legend { LegendPlacement = OxyPlot.Legends.LegendPlacement.Inside, LegendPosition = OxyPlot.Legends.LegendPosition.RightBottom, LegendBackground = OxyColor.FromAColor(204, OxyColors.White) });
            
                // Publishing the model lets the bound plot view show it, and lets the property
                // callbacks that wait for ProfileModel start acting.
                ProfileModel = model;
            }
            // approximately finished
            DeselectAllNodes();
            // Runs after DeselectAllNodes has refilled the series, so the reset fits the current
            // section.
            ProfileModel.ResetAllAxes();
            // Forces a layout pass, so the plot has a size before the zoom and arrow placement
            // read screen coordinates.
            elevationPlot.UpdateLayout();
            ProfileModel.InvalidatePlot(true);
            ProfileModel.ZoomAllAxes(ZOOMRATE);
            // May return false while the transforms are not ready. LayoutUpdated and SizeChanged
            // keep retrying until it succeeds.
            setBatterArrows();
        }

        /// <summary>
        /// Puts a new guideline at the first node's X, stepping right by 0.5 until no existing
        /// guideline, rounded to the nearest 0.5, lies within 0.25. Example: first node at -6 with
        /// guidelines at -6.0 and -5.5; -6 and -5.5 are taken, so the line goes at -5.0.
        /// </summary>
        private void addGuideLine_Click(object sender, RoutedEventArgs e)
        {
            var existingGuidelines = Guidelines.Select(g => g.X.RoundToNearest(0.5)).ToList();
            var desiredDropPoint = SelectedSweepProfile.Nodes.First().X;
            // default guideline drop location is the first user node
            while (existingGuidelines.Any(distance => distance < desiredDropPoint + 0.25 && distance > desiredDropPoint - 0.25))
            {
                desiredDropPoint += 0.5;
            }

            addGuideLine(desiredDropPoint);
        }

        /// <summary>
        /// Creates a draggable vertical guideline at a distance, labelled in the chosen length
        /// unit. It is registered in Guidelines, the fake marker series and the profile, then added
        /// to the plot.
        /// </summary>
        private void addGuideLine(double distance)
        {
            var line = new LineAnnotation()
            {
                StrokeThickness = 2.2,
                Text = Units.FormatAsChosenLengthUnits(distance, "F2"),
                Color = OxyColors.Brown,
                Type = LineAnnotationType.Vertical,
                X = distance,
            };


            // Each line has its own drag flag, captured by its three handlers.
            var isMouseDown = false;
            line.MouseMove += (s, ee) =>
            {
                if (isMouseDown)
                {
                    // While the left button is held, the line follows the cursor's X and its label
                    // is rewritten.
                    line.X = (s as LineAnnotation).InverseTransform(ee.Position).X;
                    line.Text = Units.FormatAsChosenLengthUnits(line.X, "F2");
                }

                // The plot is invalidated on every move over the line, dragging or not.
                ProfileModel.InvalidatePlot(false);
                ee.Handled = true;
            };

            line.MouseDown += (s, ee) =>
            {
                if (ee.ChangedButton == OxyMouseButton.Right)
                {
                    // A right-click deletes the line and syncs the profile's distance list.
                    Guidelines.Remove(line);
                    ProfileModel.Annotations.Remove(line);
                    updateGuideLines();
                }
                else if (ee.ChangedButton == OxyMouseButton.Left)
                {
                    isMouseDown = true;
                }

                ee.Handled = true;
            };

            line.MouseUp += (s, ee) =>
            {
                isMouseDown = false;
                ee.Handled = true;
                // The new position reaches the profile only on release, through updateGuideLines.
                updateGuideLines();
            };

            // The line is registered and the profile synced before the annotation is added to the
            // plot.
            Guidelines.Add(line);
            updateGuideLines();

            ProfileModel.Annotations.Add(line);
        }

        /// <summary>
        /// Rebuilds the fake marker points and replaces the profile's Guidelines with a new
        /// observable list of the current X values. The profile therefore always mirrors Guidelines
        /// in its order.
        /// </summary>
        private void updateGuideLines()
        {
            FakeGuideMarker.Points.Clear();
            var guideMarkList = new List<double>();
            foreach (var guideline in Guidelines)
            {
                guideMarkList.Add(guideline.X);
                FakeGuideMarker.Points.Add(new DataPoint(guideline.X, 0));
            }

            SelectedSweepProfile.Guidelines = guideMarkList.ToObservable();
        }

        /// <summary>
        /// Shared mouse-up for all four batter arrows: sets the released arrow back to green and
        /// clears the grab offset.
        /// </summary>
        private void batterArrow_MouseUp(object sender, OxyMouseEventArgs e)
        {
            if (sender is ArrowAnnotation item)
            {
                item.Color = _originalArrowColor;
                item.TextColor = _originalArrowColor;
            }

            _deltaOfPointToMove = new ScreenVector(0, 0);
        }

        /// <summary>
        ///     Get the index from custom point
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int getIndexFromProfilePoints(DataPoint node)
        {
            return getIndexFromProfilePoints(node.X, node.Y);
        }

        /// <summary>
        ///     Get the index from x/y values
        /// </summary>
        /// <param name="nodeX"></param>
        /// <param name="nodeY"></param>
        /// <returns></returns>
        private int getIndexFromProfilePoints(double nodeX, double nodeY)
        {
            // First looks for a node whose X and EffectiveY both equal the point exactly. If none
            // does, it falls back to X alone. The loops do not break, so with duplicates the last
            // match wins. It returns -1 when nothing matches, or when the profile has no nodes.
            var index = -1;

            for (var i = 0; i < SelectedSweepProfile.Nodes.Count; i++)
            {
                if (SelectedSweepProfile.Nodes[i].X == nodeX && SelectedSweepProfile.Nodes[i].EffectiveY == nodeY)
                {
                    index = i;
                }
            }

            if (index < 0)
            {
                for (var i = 0; i < SelectedSweepProfile.Nodes.Count; i++)
                {
                    if (SelectedSweepProfile.Nodes[i].X == nodeX)
                    {
                        index = i;
                    }
                }
            }

            return index;
        }

        /// <summary>
        ///     Find the index of the node to insert new ones
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private int getIndexToInsertNode(double x)
        {
            // Picks the last marker left of x. With markers at X 0, 4 and 8 and x = 5.2, that is
            // the marker at 4 and index 1. At least one marker must lie left of x.
            var node = PointSeries.Points.Where(p => p.X < x).Last();
            return getIndexFromProfilePoints(node);
        }

        /// <summary>
        /// Clamps a dragged handle's X to the span of the curve it belongs to and keeps its Y. With
        /// isRight true the span is this node to the next, and with false it is the previous node
        /// to this one. Example: span 2..5, so X 6.3 becomes 5, X 1.2 becomes 2, and 3.1 stays.
        /// </summary>
        private System.Windows.Point checkMovedHandlePosition(int nodeIndex, DataPoint movedPoint, bool isRight)
        {
            // bounds of the handle's x position
            var someMax = double.MaxValue;
            var someMin = double.MinValue;
            double someValue = double.NaN;

            // the bounds depend on whether the handle is left or right of the node
            if (isRight)
            {
                // will set a max and min 
                someMax = SelectedSweepProfile.Nodes[nodeIndex+1].X;
                someMin = SelectedSweepProfile.Nodes[nodeIndex].X;
            }
            else
            {
                // will set a max and min
                someMax = SelectedSweepProfile.Nodes[nodeIndex].X;
                someMin = SelectedSweepProfile.Nodes[nodeIndex-1].X;
            }

            // if someValue is bigger than the new someMax then we set someValue = new someMax
            // if someValue is smaller than the new someMin then we set someValue = new someMin
            if (movedPoint.X >= someMax)
            {
                someValue = someMax;
            }
            else if (movedPoint.X <= someMin)
            {
                someValue = someMin;
            }
            else
            {
                someValue = movedPoint.X;
            }
            
            // create a new reference to point and return it
            return new System.Windows.Point(someValue, movedPoint.Y);
        }

        /// <summary>
        ///     Shows the beziers
        /// </summary>
        /// <param name="index"></param>
        private void showBeziers(int index)
        {
            // index is the node before the selected one, and -1 means the first node is selected.
            // Values outside -1..Count-1 only clear the handles. Example: selecting node 3 calls
            // showBeziers(2), which fills the left series around node 2, the center around node 3
            // and the right around node 4.
            if (index < -1 || index >= PointSeries.Points.Count)
            {
                clearBeziers();
                return;
            }

            clearBeziers();

            List<DataPoint> handlePoints;
            // The left series exists only when there is a previous node. It holds that node twice,
            // then its right-side handle.
            if (index >= 0)
            {
                handlePoints = loadHandleValues(PointSeries.Points[index], Direction.Left);
                // Stops as soon as a node cannot be found, leaving whatever handle series are
                // already filled.
                if (handlePoints == null) return;
                // Square markers mean the node's CurveLink is Both, and diamonds mark any other
                // link.
                LeftBezierProfileLine.MarkerType =
                    SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Both
                        ? MarkerType.Square
                        : MarkerType.Diamond;
                LeftBezierProfileLine.Points.Add(PointSeries.Points[index]);
                LeftBezierProfileLine.Points.Add(PointSeries.Points[index]);
                LeftBezierProfileLine.Points.Add(handlePoints[1]);
            }

            // Moves on to the selected node itself.
            index++;
            handlePoints = loadHandleValues(PointSeries.Points[index], Direction.Center);
            if (handlePoints == null) return;
            CenterBezierProfileLine.MarkerType =
                SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Both
                    ? MarkerType.Square
                    : MarkerType.Diamond;
            // The first node has no left handle, so the node point is repeated there. This keeps
            // Points[1] as the node.
            if (index != 0)
            {
                CenterBezierProfileLine.Points.Add(handlePoints[0]);
            }
            else
            {
                CenterBezierProfileLine.Points.Add(PointSeries.Points[index]);
            }

            CenterBezierProfileLine.Points.Add(PointSeries.Points[index]);

            // The last node has no right handle, so its center series has only two points.
            if (index < PointSeries.Points.Count - 1)
            {
                CenterBezierProfileLine.Points.Add(handlePoints[1]);
            }

            // Moves on to the node after the selected one, if there is one.
            index++;
            if (index < PointSeries.Points.Count)
            {
                handlePoints = loadHandleValues(PointSeries.Points[index], Direction.Right);
                if (handlePoints == null) return;
                RightBezierProfileLine.MarkerType =
                    SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Both
                        ? MarkerType.Square
                        : MarkerType.Diamond;
                // Holds the next node's left handle, then that node twice.
                RightBezierProfileLine.Points.Add(handlePoints[0]);
                RightBezierProfileLine.Points.Add(PointSeries.Points[index]);
                RightBezierProfileLine.Points.Add(PointSeries.Points[index]);
            }
        }

        /// <summary>
        /// Returns [left handle, right handle] for the node at nPoint, or null if no node matches.
        /// A Bezier handle is used when the curve is a BezierCurveConstrained. Otherwise a default
        /// one third of the way toward the neighbour is used. A placeholder (0,0) goes in a slot
        /// the caller never plots: the left slot for the first node or direction Left, the right
        /// slot for the last node or direction Right.
        /// </summary>
        private List<DataPoint> loadHandleValues(DataPoint nPoint, Direction direction)
        {
            var bezierPoints = new List<DataPoint>();
            var nPointIndex = getIndexFromProfilePoints(nPoint);

            if (nPointIndex == -1)
                return null;

            var currentNode = SelectedSweepProfile.Nodes[nPointIndex];

            if (currentNode.CurveLeft is BezierCurveConstrained bezier1 &&
                direction != Direction.Left)
            {
                bezierPoints.Add(convertToDataPoint(bezier1.HandleRight));
            }
            else if (nPointIndex == 0 || direction == Direction.Left)
            {
                bezierPoints.Add(new DataPoint());
            }
            else
            {
                var defaultPoint = getDefaultHandle(SelectedSweepProfile.Nodes[nPointIndex - 1].Location,
                    SelectedSweepProfile.Nodes[nPointIndex].Location);
                bezierPoints.Add(defaultPoint);
            }

            if (currentNode.CurveRight is BezierCurveConstrained bezier2 && direction != Direction.Right)
            {
                bezierPoints.Add(convertToDataPoint(bezier2.HandleLeft));
            }
            else if (nPointIndex == SelectedSweepProfile.Nodes.Count - 1 || direction == Direction.Right)
            {
                bezierPoints.Add(new DataPoint());
            }
            else
            {
                var defaultPoint = getDefaultHandle(SelectedSweepProfile.Nodes[nPointIndex + 1].Location,
                    SelectedSweepProfile.Nodes[nPointIndex].Location);
                bezierPoints.Add(defaultPoint);
            }

            return bezierPoints;
        }

        /// <summary>
        /// Puts the default handle one third of the way from mainPoint toward destinationPoint.
        /// Example: main (0,0) and destination (3,-1.5) give (1,-0.5).
        /// </summary>
        private DataPoint getDefaultHandle(System.Windows.Point destinationPoint, System.Windows.Point mainPoint)
        {
            var distanceToDestinationPoint = (destinationPoint.X - mainPoint.X) / 3;
            var heightDif = (destinationPoint.Y - mainPoint.Y) / 3;
            return new DataPoint(mainPoint.X + distanceToDestinationPoint, mainPoint.Y + heightDif);
        }

        private System.Windows.Point convertToPoint(DataPoint point)
        {
            return new System.Windows.Point(point.X, point.Y);
        }

        private DataPoint convertToDataPoint(System.Windows.Point point)
        {
            return new DataPoint(point.X, point.Y);
        }

        /// <summary>
        ///     Plot the sections
        /// </summary>
        private void drawSectionOnPlot()
        {
            // Rebuilds every plotted point from SelectedSweepProfile: centerline status text,
            // water label, water and breach areas, the section line sampled along each curve, and
            // node and float markers. The line and marker points are also set as ItemsSource
            // through ConvertToCustomDataPoint. After that it restores the handles of the selected
            // node, places the batter arrows and applies any zoom reset the profile requested.
            // With no profile it returns after clearing the series.
            AddingPositionMarker.Points.Clear();
            MainLineSeries.Points.Clear();
            PointSeries.Points.Clear();
            FloatSeries.Points.Clear();
            // The label is hidden here and shown again further down only when the profile has
            // water text.
            WaterAnnotation.Text = null;
            WaterAnnotation.Background = OxyColors.Transparent;
            foreach (var waterSeriesPoints in WaterSeries)
            {
                waterSeriesPoints.Points.Clear();
                waterSeriesPoints.Points2.Clear();
            }

            foreach (var breachedSeriesPoints in BreachedSeries)
            {
                breachedSeriesPoints.Points.Clear();
                breachedSeriesPoints.Points2.Clear();
            }

            if (SelectedSweepProfile == null)
            {
                return;
            }

            // Elevation of the section at X = 0. A deviation beyond ±0.01 turns the status text
            // into a red warning. For 0.25 the text reads "Warning: Above design by 0.25m". A null
            // value fails both comparisons, so the normal text is shown.
            double? surfaceElevation = SelectedSweepProfile.GetElevation(0).Item1;
            if (surfaceElevation > 0.01 || surfaceElevation < -0.01)
            {
                centerInfoTextbox.Text = $"Warning: {(surfaceElevation > 0 ? "Above" : "Below")} design by {surfaceElevation:N2}m";
                centerInfoTextbox.Foreground = Brushes.Red;
                centerInfoTextbox.FontWeight = System.Windows.FontWeights.Bold;
                centerInfoTextbox.ToolTip = "The cross section design doesn't go through (0,0). This will cause your design height to deviate from that specified in the long section. Most of the time, cross sections should go through (0,0).";
            }
            else
            {
                centerInfoTextbox.ToolTip = "";
                centerInfoTextbox.FontWeight = System.Windows.FontWeights.Normal;
                centerInfoTextbox.Text = "Path centerline is at (0,0)";
                centerInfoTextbox.Foreground = Brushes.Black;
            }

            if (SelectedSweepProfile.WaterAnnotation != null)
            {
                var xOfWaterAnno = -4.0;
                var yOfWaterAnno = -0.1;
                // precalculate some water annotation plot positions
                if (SelectedSweepProfile.WaterShapes is not null || SelectedSweepProfile.BreachShapes is not null)
                {
                    // Uses the last non-null water shape, or the last non-null breach shape when
                    // no water shape is available.
                    var waterOrbreachedWaterShape = SelectedSweepProfile?.WaterShapes?.Where(shape => shape != null)?.LastOrDefault() ?? SelectedSweepProfile?.BreachShapes?.Where(shape => shape != null)?.LastOrDefault();
                    if (waterOrbreachedWaterShape is not null)
                    {
                        var earliestXToAverage = SelectedSweepProfile.Nodes[0].X;
                        if (waterOrbreachedWaterShape.Any())
                        {
                            // The label's Y is weighted toward the top of the shape. With minY
                            // -1.0 and maxY 0.6 it is -0.25 + 0.45 = 0.2.
                            var minY = waterOrbreachedWaterShape.First().Y;
                            var maxY = waterOrbreachedWaterShape.First().Y;
                            foreach (var point in waterOrbreachedWaterShape)
                            {
                                minY = Math.Min(minY, point.Y);
                                maxY = Math.Max(maxY, point.Y);
                            }
                            // weight the Y pesition to move the label towards the upper water/breach level
                            yOfWaterAnno = minY * 0.25 + maxY * 0.75;
                        }
                        // X is the midpoint of the shape points at or right of the first node, and
                        // falls back to the whole shape when none qualify. Points at X -3 to 5
                        // give 1.
                        var xValuesInUserEnteredX = waterOrbreachedWaterShape.Where(n => n.X >= earliestXToAverage);
                        if (xValuesInUserEnteredX.Any())
                        {
                            xOfWaterAnno = 0.5 * (xValuesInUserEnteredX.Min(pt => pt.X) + xValuesInUserEnteredX.Max(pt => pt.X));
                        } 
                        else
                        {
                            xOfWaterAnno = 0.5 * (waterOrbreachedWaterShape.Min(pt => pt.X) + waterOrbreachedWaterShape.Max(pt => pt.X));
                        }
                    }
                }
                WaterAnnotation.TextPosition = new DataPoint(xOfWaterAnno, yOfWaterAnno);
                WaterAnnotation.Background = OxyColor.FromAColor(204, OxyColors.AliceBlue);
                WaterAnnotation.Text = SelectedSweepProfile.WaterAnnotation;
                WaterAnnotation.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right;
            }

            if (SelectedSweepProfile.WaterShapes != null)
            {
                // Pairs shapes with series up to the smaller count. Each shape's points form
                // Points2, while Points gets only the shape's first and last points, so the area
                // lies between a straight line joining the shape's two ends and the shape's
                // outline.
                for (var i = 0; i < Math.Min(WaterSeries.Count, SelectedSweepProfile.WaterShapes.Count); i++)
                {
                    var waterShapes = SelectedSweepProfile.WaterShapes[i];
                    for (var j = 0; j < waterShapes.Count; j++)
                    {
                        var p = waterShapes[j];
                        WaterSeries[i].Points2.Add(new DataPoint(p.X, p.Y));
                    }

                    WaterSeries[i].Points.Add(new DataPoint(waterShapes[0].X, waterShapes[0].Y));
                    WaterSeries[i].Points.Add(new DataPoint(waterShapes[waterShapes.Count - 1].X,
                        waterShapes[waterShapes.Count - 1].Y));

                    WaterSeries[i].TrackerFormatString = "Water {2:0.#}" + Units.CurrentLengthUnitAbbreviation() +
                                                         ", {4:0.#}" + Units.CurrentLengthUnitAbbreviation();
                }

                // A stale water solution turns every water area grey. A current one uses aqua with
                // a brown second line.
                if (SelectedSweepProfile.staleWaterSolution)
                {
                    foreach (var waterItem in WaterSeries)
                    {
                        waterItem.Fill = OxyColor.FromAColor(64, OxyColors.Gray);
                        waterItem.Color = OxyColor.FromAColor(128, OxyColors.Gray);
                        waterItem.Color2 = OxyColor.FromAColor(128, OxyColors.Gray);
                    }
                }
                else
                {
                    foreach (var waterItem in WaterSeries)
                    {
                        waterItem.Fill = OxyColor.FromAColor(64, OxyColors.Aqua);
                        waterItem.Color = OxyColor.FromAColor(128, OxyColors.Aqua);
                        waterItem.Color2 = OxyColors.Brown;
                    }
                }
            }

            if (SelectedSweepProfile.BreachShapes != null)
            {
                var breachwaterShapesCount = SelectedSweepProfile.BreachShapes.Count;
                // At most three breach shapes are drawn, in reverse order. With four shapes,
                // series 0 gets shape 3, series 1 gets shape 2, series 2 gets shape 1, and shape 0
                // is not shown.
                var max = Math.Min(BreachedSeries.Count, breachwaterShapesCount);
                for (var i = 0; i < max; i++)
                {
                    var breachWaterShapes = SelectedSweepProfile.BreachShapes[breachwaterShapesCount - 1 - i];
                    for (var j = 0; j < breachWaterShapes.Count; j++)
                    {
                        var p = breachWaterShapes[j];
                        BreachedSeries[i].Points2.Add(new DataPoint(p.X, p.Y));
                    }

                    BreachedSeries[i].Points.Add(new DataPoint(breachWaterShapes[0].X, breachWaterShapes[0].Y));
                    BreachedSeries[i].Points.Add(new DataPoint(breachWaterShapes[breachWaterShapes.Count - 1].X,
                        breachWaterShapes[breachWaterShapes.Count - 1].Y));
                    BreachedSeries[i].TrackerFormatString = "Breached {2:0.#}" + Units.CurrentLengthUnitAbbreviation() +
                                                            ", {4:0.#}" + Units.CurrentLengthUnitAbbreviation();
                }

                if (SelectedSweepProfile.staleWaterSolution)
                {
                    foreach (var breachedItem in BreachedSeries)
                    {
                        breachedItem.Fill = OxyColor.FromAColor(64, OxyColors.Gray);
                        breachedItem.Color = OxyColor.FromAColor(128, OxyColors.Gray);
                        breachedItem.Color2 = OxyColor.FromAColor(128, OxyColors.Gray);
                    }
                }
                else
                {
                    foreach (var breachedItem in BreachedSeries)
                    {
                        breachedItem.Fill = OxyColor.FromAColor(64, OxyColors.Orange);
                        breachedItem.Color = OxyColor.FromAColor(128, OxyColors.Orange);
                        breachedItem.Color2 = OxyColors.Brown;
                    }
                }
            }

            // draw terrain line and nodes
            for (var i = 0; i < SelectedSweepProfile.Nodes.Count; i++)
            {
                var sectionNode = SelectedSweepProfile.Nodes[i];
                // Every node goes to both the section line and the marker series, so marker index
                // i stays node i.
                MainLineSeries.Points.Add(convertToDataPoint(sectionNode.Location));
                PointSeries.Points.Add(convertToDataPoint(sectionNode.Location));
                if (sectionNode.Positioning == NodeRule.Float)
                {
                    FloatSeries.Points.Add(convertToDataPoint(sectionNode.Location));
                }

                if (i != SelectedSweepProfile.Nodes.Count - 1)
                {
                    // Samples the node's right curve at 99 evenly spaced X values. Nodes at X 0
                    // and 10 give samples at 0.1, 0.2 … 9.9, and the next node supplies X = 10 on
                    // the following pass.
                    var diff = (SelectedSweepProfile.Nodes[i + 1].X - SelectedSweepProfile.Nodes[i].X) / _divideNumber;
                    for (var j = 1; j < _divideNumber; j++)
                    {
                        var doubleVar = SelectedSweepProfile.Nodes[i].X + diff * j;
                        var Y = SelectedSweepProfile.Nodes[i].CurveRight.GetElevation(doubleVar); // was debugged to use the correct self and other nodes and bezier points
                        MainLineSeries.Points.Add(new DataPoint(doubleVar, Y));
                    }
                }
            }

            ((ItemsSeries)MainLineSeries).ItemsSource = ConvertToCustomDataPoint(MainLineSeries.Points);
            ((ItemsSeries)PointSeries).ItemsSource = ConvertToCustomDataPoint(PointSeries.Points);

            // Handles come back for a selected node, because the clear above removed the points
            // they were built from.
            if (SelectedNode is SweepNode)
            {
                showBeziers(getIndexFromSelectedNode() - 1);
            }

            setBatterArrows();

            // A factor of 1 keeps the visible range as it is.
            ProfileModel.ZoomAllAxes(1); // just update zoom helpers

            // reset the zoom only once when the section asks for a zoom update
            if (SelectedSweepProfile.IsZoomUpdate && ProfileModel.PlotType == PlotType.XY)
            {
                // Runs only in XY mode. In Cartesian mode the branch is skipped and IsZoomUpdate
                // stays set. When it runs, the flag is cleared, so the reset happens once per
                // request.
                ProfileModel.ResetAllAxes();
                ProfileModel.InvalidatePlot(true);
                ProfileModel.ZoomAllAxes(ZOOMRATE);
                SelectedSweepProfile.IsZoomUpdate = false;
            }

            // do a plot update
            ProfileModel.InvalidatePlot(true);
        }

        /// <summary>
        ///     Convert pts to custom pts
        /// </summary>
        /// <param name="dPointList">List of pts</param>
        /// <returns></returns>
        public static List<CustomDataPoint> ConvertToCustomDataPoint(List<DataPoint> dPointList)
        {
            var list = new List<CustomDataPoint>();

            foreach (var dataPoint in dPointList)
            {
                list.Add(new CustomDataPoint(dataPoint));
            }

            return list;
        }

        /// <summary>
        /// Places the four batter arrows at the end nodes and returns true when the screen
        /// transforms worked. It returns false with fewer than two nodes, or when the transforms
        /// give (0,0) or throw, so callers retry later. It also redraws the selected-node marker
        /// and, during "Zoom to all" in XY mode, refreshes the plot element.
        /// </summary>
        private bool setBatterArrows()
        {
            if (SelectedSweepProfile == null || SelectedSweepProfile.Nodes.Count <= 1)
                return false;

            // Arrow length in screen pixels, the same at every zoom level.
            var arrowLength = 50.0;
            bool screenCoordinatesWorking = true;

            void updateBatterArrow(ArrowAnnotation arrow, double angleDegrees, System.Windows.Point newStart, bool isLeft)
            {
                // moving start point
                var newStartX = newStart.X;
                var newStartY = newStart.Y;
                arrow.StartPoint = new DataPoint(newStartX, newStartY);

                // moving end point
                var tangentAngle = UnitConversions.Deg2Rad(angleDegrees);
                // A unit direction in data space from the stored angle, with X mirrored for left
                // arrows so they point outward. Only its screen direction is used below.
                var endPoint = new DataPoint(newStartX + ((isLeft ? -1 : 1) * Math.Cos(tangentAngle)),
                    newStartY + Math.Sin(tangentAngle));

                try
                {
                    // 1. find the horizontal axis in the polar/XY plots, or the only standard plot horizontal axis,..
                    var xAxis = ProfileModel.DefaultXAxis
                                ?? ProfileModel.Axes.FirstOrDefault(x => x.Position == AxisPosition.Bottom);
                    var yAxis = ProfileModel.DefaultYAxis 
                                ?? ProfileModel.Axes.FirstOrDefault(x => x.Position != AxisPosition.Bottom);
                    // 2. transform the user units to screen units
                    var screenStart = xAxis.Transform(arrow.StartPoint.X, arrow.StartPoint.Y, yAxis);
                    // A start that lands on screen (0,0) means the plot has not been laid out yet.
                    // The flag is cleared so the caller retries.
                    if (screenStart.X == 0 && screenStart.Y == 0)
                    {
                        screenCoordinatesWorking = false;
                        return;
                    }

                    // set percentage/vertical text based on current angle
                    double percentage = Math.Round(Math.Abs(100 * Math.Tan(tangentAngle)), 2); 
                    // Shows the slope as |100·tan(angle)|, so 45° gives "100.00%" and 26.57° about
                    // "50.00%". From 1000% upward, steeper than about 84.3°, it shows "Vertical".
                    if (percentage >= 1000)
                    {
                        arrow.Text = "Vertical";
                    }
                    else
                    {
                        arrow.Text = string.Format("{0:F2}%", percentage);
                    }

                    // For near-vertical slopes the screen direction is set straight up or down by
                    // the sign of the angle, because screen Y grows downward. Otherwise it is the
                    // screen difference between start and end.
                    var screenEnd = xAxis.Transform(endPoint.X, endPoint.Y, yAxis);

                    // create a vector of the intended length in this screen direction
                    var screenVector = percentage >= 1000 ? new(0, -Math.Sign(angleDegrees)) : (screenEnd - screenStart);
                    screenVector.Normalize();
                    // Scaled to 50 px and mapped back to data units for the arrow head.
                    screenVector *= arrowLength;

                    // 4. transform one screen location back to user units...
                    var newArrowEnd = xAxis.InverseTransform((screenStart + screenVector).X,
                        (screenStart + screenVector).Y, yAxis);

                    // 5. and we have a new location for the arrow head!
                    arrow.EndPoint = newArrowEnd;
                    arrow.TextPosition = newArrowEnd;
                    // Labels on left arrows are right-aligned and on right arrows left-aligned, so
                    // the text sits outward from the section.
                    arrow.TextHorizontalAlignment = isLeft ? OxyPlot.HorizontalAlignment.Right : OxyPlot.HorizontalAlignment.Left;
                }
                catch (NullReferenceException e)
                {
                    // If the transforms fail with a NullReferenceException, the label is hidden
                    // and the call reports failure.
                    Console.WriteLine($"OxyPlot display transforms broken ({e.Message})" );
                    arrow.Text = null; //hide %
                    screenCoordinatesWorking = false;
                }
            }
         
            // The left arrows start at the first node and the right arrows at the last.
            var nodeLeft = SelectedSweepProfile.Nodes.First().Location;
            var nodeRight = SelectedSweepProfile.Nodes.Last().Location;

            // redraw arrows that have moved
            updateBatterArrow(LeftBatterFillAnnotation, SelectedSweepProfile.BatterLeft.Fill, nodeLeft, true);
            // if one the arrow draws had zero length (sceening not correctly transformed), then try again on next paint update
            if (!screenCoordinatesWorking) return screenCoordinatesWorking;
            // continue transforming and drawing arrows
            updateBatterArrow(LeftBatterCutAnnotation, SelectedSweepProfile.BatterLeft.Cut, nodeLeft, true);
            // Only the first arrow stops the sequence early. Failures in these three still show in
            // the return value.
            updateBatterArrow(RightBatterFillAnnotation, SelectedSweepProfile.BatterRight.Fill, nodeRight, false);
            updateBatterArrow(RightBatterCutAnnotation, SelectedSweepProfile.BatterRight.Cut, nodeRight, false);

            // The selected-node marker is placed here so it follows every arrow update and redraw.
            drawSelectedNodeAnnotation();

            if (_isZoomToAll && ProfileModel.PlotType == PlotType.XY)
            {
                try
                {
                    UIHelper.Refresh(elevationPlot);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);
                }

                _isZoomToAll = false;
            }

            return screenCoordinatesWorking;
        }
        /// <summary>
        /// Replaces the curve on one side of the node at mainNode with a StraightCurve, then
        /// redraws the handles around the node currently shown in the center series.
        /// </summary>
        private void setStraightLine(DataPoint mainNode, bool isRight)
        {
            var selectedNodeIndex = getIndexFromProfilePoints(mainNode);
            var node = SelectedSweepProfile.Nodes[selectedNodeIndex];

            if (isRight)
            {
                node.CurveRight = new StraightCurve(SelectedSweepProfile.Nodes[selectedNodeIndex], SelectedSweepProfile.Nodes[selectedNodeIndex + 1]);
            }
            else
            {
                node.CurveLeft = new StraightCurve(SelectedSweepProfile.Nodes[selectedNodeIndex - 1], SelectedSweepProfile.Nodes[selectedNodeIndex]);
            }

            // The center series' middle point identifies the selected node. showBeziers needs the
            // index of the node before it.
            var localIndex = getIndexFromProfilePoints(CenterBezierProfileLine.Points[1]);
            showBeziers(localIndex - 1);
        }

        public void clearBeziers()
        {
            RightBezierProfileLine.Points.Clear();
            CenterBezierProfileLine.Points.Clear();
            LeftBezierProfileLine.Points.Clear();
        }

        /// <summary>
        /// The marker is removed first and added back only for a SweepNode selection. It therefore
        /// never appears twice, and it disappears when a batter or nothing is selected.
        /// </summary>
        private void drawSelectedNodeAnnotation()
        {
            ProfileModel.Annotations.Remove(SelectedNodeAnnotation);
            if (SelectedNode is SweepNode sweepNode)
            {
                SelectedNodeAnnotation.X = sweepNode.X;
                SelectedNodeAnnotation.Y = sweepNode.EffectiveY;
                ProfileModel.Annotations.Add(SelectedNodeAnnotation);
            }
        }

        /// <summary>
        /// A double-click on the plot hides the Bezier handles.
        /// </summary>
        private void elevationPlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            clearBeziers();
        }

        /// <summary>
        /// Walks the selection along the section. From a node, right goes to the node on the far
        /// side of its right curve, or to the right batter when there is none, and left goes the
        /// same way in reverse. From either batter, right goes to the first node and left to the
        /// last.
        /// </summary>
        private void moveSelectedNode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button senderItem)
            {
                var rightButton = senderItem.Name == MoveSelectedNodeRight.Name;
                if (SelectedNode is SweepNode sweepNode)
                {
                    if (rightButton)
                    {
                        SelectedNode = (object)sweepNode.CurveRight?.ParentRight ?? SelectedSweepProfile.BatterRight;
                    }
                    else
                    {
                        SelectedNode = (object)sweepNode.CurveLeft?.ParentLeft ?? SelectedSweepProfile.BatterLeft;
                    }
                }
                else if (SelectedNode is SweepBatter)
                {
                    if (rightButton)
                    {
                        SelectedNode = SelectedSweepProfile.Nodes.First();
                    }
                    else
                    {
                        SelectedNode = SelectedSweepProfile.Nodes.Last();
                    }
                }

                // Redraws so the selection marker and handles follow the new selection.
                drawSectionOnPlot();
            }
        }

        /// <summary>
        /// The combo box's name decides the side: "right" in any case means the node's right curve.
        /// The curve is replaced with a new constrained Bezier built from the current curve, or
        /// with a plain StraightCurve.
        /// </summary>
        private void curveTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.DataContext is SweepNode currentNode)
                {
                    if (comboBox.SelectedItem is CurveType curveType)
                    {
                        if (comboBox.Name.ToLower().Contains("right"))
                        {
                            currentNode.CurveRight.ReplaceWith(curveType == CurveType.Bezier ? (ISweepCurve)new BezierCurveConstrained(currentNode.CurveRight) : new StraightCurve());
                        }
                        else
                        {
                            currentNode.CurveLeft.ReplaceWith(curveType == CurveType.Bezier ? (ISweepCurve)new BezierCurveConstrained(currentNode.CurveLeft) : new StraightCurve());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like curveTypeChanged, but the group name picks the side and the curve is replaced only
        /// when its type actually changes.
        /// </summary>
        private void curveRadioChecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                if (radioButton.DataContext is SweepNode currentNode)
                {
                    if (radioButton.Tag is CurveType curveType)
                    {
                        if (radioButton.GroupName.ToLower().Contains("right"))
                        {
                            if (hasCurveChanged(currentNode.CurveRight, curveType))
                            {
                                currentNode.CurveRight.ReplaceWith(curveType == CurveType.Bezier ? (ISweepCurve)new BezierCurveConstrained(currentNode.CurveRight) : new StraightCurve());
                            }
                        }
                        else
                        {
                            if (hasCurveChanged(currentNode.CurveLeft, curveType))
                            {
                                currentNode.CurveLeft.ReplaceWith(curveType == CurveType.Bezier ? (ISweepCurve)new BezierCurveConstrained(currentNode.CurveLeft) : new StraightCurve());
                            }
                        }

                        // avoid accidental straight lines
                        if (curveType == CurveType.Bezier && currentNode.CurveLink == CurveLink.Right)
                        {
                            // Choosing Bezier while the link is Right turns the link to Both.
                            currentNode.CurveLink = CurveLink.Both;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when a Bezier is switched to a non-Bezier type or a straight curve to a
        /// non-straight type. Curves of any other type report no change.
        /// </summary>
        private bool hasCurveChanged(ISweepCurve curve, CurveType newType)
        {
            bool returnValue = false;
            if (curve is BezierCurveConstrained && newType != CurveType.Bezier)
                return true;
            if (curve is StraightCurve && newType != CurveType.Straight)
                return true;

            return returnValue;
        }

        private void defaultZoom_Click(object sender, RoutedEventArgs e)
        {
            ProfileModel.ResetAllAxes();
            ProfileModel.InvalidatePlot(true);
            ProfileModel.ZoomAllAxes(ZOOMRATE);
        }

        /// <summary>
        /// Clears the selection and handles, then redraws everything from the profile.
        /// </summary>
        public void DeselectAllNodes()
        {
            SelectedNode = null;
            clearBeziers();
            drawSectionOnPlot();
        }

        private void deleteSelectedNode_Click(object sender, RoutedEventArgs e)
        {
            var localIndex = getIndexFromSelectedNode();
            // The first and last nodes cannot be deleted. Afterwards the node that slid into the
            // freed index is selected. Deleting index 2 of five nodes selects the former node 3.
            if (localIndex != -1 && localIndex != 0 && localIndex != SelectedSweepProfile.Nodes.Count - 1)
            {
                MainLineSeries.Points.Clear();
                SelectedSweepProfile.RemoveNode(localIndex);
                SelectedNode = SelectedSweepProfile.Nodes[localIndex];
                clearBeziers();
                drawSectionOnPlot();
            }
        }

        private void addSelectedNodeLeft_Click(object sender, RoutedEventArgs e)
        {
            var localIndex = getIndexFromSelectedNode();
            // Inserts halfway between the selected node and the one before it. With nodes at X 2
            // and 6 the new node goes at 4, right after the previous node.
            if (localIndex != -1 && localIndex != 0)
            {
                // add a node halfway to the left node
                var addPointX = (SelectedSweepProfile.Nodes[localIndex - 1]).X +
                                ((SelectedSweepProfile.Nodes[localIndex]).X - (SelectedSweepProfile.Nodes[localIndex - 1]).X) / 2;
                addNewNode(localIndex - 1, addPointX);
            }
        }

        private void addSelectedNodeRight_Click(object sender, RoutedEventArgs e)
        {
            var localIndex = getIndexFromSelectedNode();
            // The last node has no node to its right, so nothing is inserted after it.
            if (localIndex != -1 && localIndex != SelectedSweepProfile.Nodes.Count - 1)
            {
                // add a bit to the right half
                var addPointX = (SelectedSweepProfile.Nodes[localIndex]).X +
                                ((SelectedSweepProfile.Nodes[localIndex + 1]).X - (SelectedSweepProfile.Nodes[localIndex]).X) / 2;
                addNewNode(localIndex, addPointX);
            }
        }

        /// <summary>
        /// Splits the curve to the right of the node at index at selectedX. The returned node goes
        /// in right after index, becomes the selection, and the view is redrawn.
        /// </summary>
        private void addNewNode(int index, double selectedX)
        {
            var newNode = SelectedSweepProfile.Nodes[index].CurveRight.Split(selectedX);
            SelectedSweepProfile.Nodes.Insert(index + 1, newNode);
            SelectedNode = SelectedSweepProfile.Nodes[index + 1];
            clearBeziers();
            drawSectionOnPlot();
        }

        /// <summary>
        /// Returns the selected node's index by matching its coordinates, or -1 when the selection
        /// is not a SweepNode or no node matches.
        /// </summary>
        private int getIndexFromSelectedNode()
        {
            if (SelectedNode != null)
            {
                if (SelectedNode is SweepNode)
                {
                    var sweepNode = (SweepNode)SelectedNode;
                    return getIndexFromProfilePoints(sweepNode.X, sweepNode.EffectiveY);
                }
            }

            return -1;
        }

        /// <summary>
        ///     Enables batter arrows and allows more property's after the IF statement opened and closed so plot is completely
        ///     instantiated
        /// </summary>
        private void elevationPlot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Waits for a real size, then retries the arrows, detaching after the first success so
            // later resizes rely on the axis-change handlers.
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                if (setBatterArrows())
                {
                    elevationPlot.SizeChanged -= elevationPlot_SizeChanged;
                }
            }
        }

        /// <summary>
        /// A change of CurveLink affects the handle marker shape, so the handles around the
        /// selected node are redrawn.
        /// </summary>
        private void curveLink_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            showBeziers(getIndexFromSelectedNode() - 1);
        }

        /// <summary>
        /// Refits the axes and then redraws the section.
        /// </summary>
        private void updateZoom()
        {
            ProfileModel.ResetAllAxes();
            drawSectionOnPlot();
        }

        /// <summary>
        /// Shows or hides the offset buttons and starts the running totals again from zero.
        /// </summary>
        private void shiftButton_Click(object sender, RoutedEventArgs e)
        {
            OffsetVisibility = !OffsetVisibility;
            NodeMovedX = NodeMovedY = 0;
        }

        // shifts/moves nodes with the offset buttons
        private void shiftNodesBotton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks the direction. "north" and "east" add OffsetDistance to the Y
            // and X totals, and "south" and "west" subtract it. Any other tag keeps the default
            // East and leaves the totals as they are. The whole profile is then moved by
            // OffsetDistance in that direction.
            var direction = CommonLib.HelperCode.Direction.East;
            switch (((Button)sender).Tag as string)
            {
                case "north":
                    direction = CommonLib.HelperCode.Direction.North;
                    NodeMovedY += OffsetDistance;
                    break;

                case "east":
                    direction = CommonLib.HelperCode.Direction.East;
                    NodeMovedX += OffsetDistance;
                    break;

                case "south":
                    direction = CommonLib.HelperCode.Direction.South;
                    NodeMovedY -= OffsetDistance;
                    break;

                case "west":
                    direction = CommonLib.HelperCode.Direction.West;
                    NodeMovedX -= OffsetDistance;
                    break;
            }

            SelectedSweepProfile.moveNodesBy(OffsetDistance, direction);
        }

        private void radioButton_Click(object sender, RoutedEventArgs e)
        {
            updateSelectedNodeStates();
        }
        /// <summary>
        /// The dependency property does not raise a change when set to the value it already holds.
        /// Swapping in a blank SweepNode and back forces two changes, so the editor bindings
        /// re-read the selected node.
        /// </summary>
        public void updateSelectedNodeStates()
        {
            // refreshdata and menu stuff
            var tempSelectedNode = SelectedNode;
            SelectedNode = new SweepNode();
            SelectedNode = tempSelectedNode;
        }

        // this sets the float value for the checkbox in the node editor
        private void checkBoxFloating_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box marks the selected node as Float, and unchecking sets it back to
            // Object. A batter selection is ignored.
            if (SelectedNode is SweepNode sweepNode)
            {
                sweepNode.Positioning = NodeRule.Float;
            }
        }
        private void checkBoxFloating_Unchecked(object sender, RoutedEventArgs e)
        {
            if (SelectedNode is SweepNode sweepNode)
            {
                sweepNode.Positioning = NodeRule.Object;
            }
        }

        /// <summary>
        /// Side of a node that loadHandleValues is asked about. It is distinct from
        /// CommonLib.HelperCode.Direction, which the offset buttons use.
        /// </summary>
        public enum Direction : byte
        {
            Left = 0,
            Center = 1,
            Right = 2,
        }
    }
}
