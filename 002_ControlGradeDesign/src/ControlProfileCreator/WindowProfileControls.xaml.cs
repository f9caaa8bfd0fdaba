/*
 * Lets the user lay a profile line across a map with three handles (ends A and B and centre D). It
 * samples one or two raster layers along that line and shows either a value chart or a
 * percent-slope chart, plus a text summary. Map drag events move the points held in ProfileAB.
 * displayLayoutHandles redraws the handles and line, then calls updateProfile, which rebuilds the
 * sampled series, the chart for the selected tab and the summary. Changes to the layer selection,
 * the two-layer and secondary-axis flags, and ProfileAB's sample settings or angle all end in
 * updateProfile. The constructor subscribes to map events, Closing removes them along with the map
 * layers, and a routed command exports the samples to CSV.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CommonLib.HelperCode;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Shapes;
using Telemetry = CommonLib.Telemetry;

namespace ControlProfileCreator
    {
    /// <summary>
    /// Interaction logic for WindowProfileControls.xaml
    /// </summary>
    public partial class WindowProfileControls
        {
        /// <summary>
        /// rasterStores must hold at least one entry. Assigning RasterStores runs
        /// rasterStoresUpdated, which selects SelectedRasterStore1, and displayLayoutHandles at the
        /// end reads SelectedRasterStore1.Item2 to place the first handles.
        /// </summary>
        public WindowProfileControls(MapControl mapControl, ObservableCollection<Tuple<string, RasterStore>> rasterStores)
            {
            InitializeComponent();
            IsCanceled = true;
            MapControl = mapControl;
            RasterStores = rasterStores;
            // Binding against the window itself lets the XAML reach the dependency properties
            // declared below.
            DataContext = this;

            // Each of these subscriptions is removed again in windowProfileControls_Closing, so
            // the map control stops calling into this window once it closes.
            MapControl.DraggablePointDraggedEvent += mapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseDownEvent += mapControl_DraggablePointMouseDownEvent;
            MapControl.DraggablePointMouseUpEvent += mapControl_DraggablePointMouseUpEvent;
            MapControl.OnMouseMoveEvent += mapControl_OnMouseMoveEvent;
            Closing += windowProfileControls_Closing;

            // Starting with no profile makes displayLayoutHandles create a fresh ProfileInfo and
            // attach profileAB_PropertyChanged to it exactly once.
            ProfileAB = null;

            // Draws the handles and line in the draggable layer and computes the first profile.
            displayLayoutHandles(true);
            }

        /// <summary>
        /// Handles live in the draggable layer while idle. During a drag they are redrawn into the
        /// non-draggable layer, which mouse-up deletes after the draggable layer is refreshed.
        /// </summary>
        private readonly string _draggablePointsLayerName = "profileDragPoints";
        private readonly string _nonDraggablePointsLayerName = "profileNonDragPoints";

        /// <summary>
        /// Routed command for CSV export, carried out by exportCsvCommandHandler and gated by
        /// exportCsvCommandCanExecute.
        /// </summary>
        public static RoutedUICommand ExportCsvCommand = new RoutedUICommand("ExportCsvCommand", "ExportCsvCommand", typeof(WindowProfileControls));

        #region Dependency properties

        /// <summary>
        /// The map whose drag and mouse-move events drive this window and on which the handle
        /// layers and profile line are drawn.
        /// </summary>
        public MapControl MapControl
            {
            get => (MapControl)GetValue(MapControlProperty);
            set => SetValue(MapControlProperty, value);
            }

        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(MapControl), typeof(WindowProfileControls));

        /// <summary>
        /// Each entry pairs a display name (Item1, written as the first line of the text summary)
        /// with its raster (Item2). Replacing the collection resets both layer selections.
        /// </summary>
        public ObservableCollection<Tuple<string, RasterStore>> RasterStores
            {
            get => (ObservableCollection<Tuple<string, RasterStore>>)GetValue(RasterStoresProperty);
            set => SetValue(RasterStoresProperty, value);
            }

        /// <summary>
        /// The change callback runs only when the property value itself is replaced, not when items
        /// are added to or removed from the existing collection.
        /// </summary>
        public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register("RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), typeof(WindowProfileControls),
            new FrameworkPropertyMetadata(null, OnRasterStoresChanged));

        public static void OnRasterStoresChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            var wpc = (WindowProfileControls)d;
            wpc.rasterStoresUpdated();
            }

        /// <summary>
        /// Primary layer. It is always sampled, seeds the initial handle positions and must be
        /// non-null for updateProfile to do anything.
        /// </summary>
        public Tuple<string, RasterStore> SelectedRasterStore1
            {
            get => (Tuple<string, RasterStore>)GetValue(SelectedRasterStore1Property);
            set => SetValue(SelectedRasterStore1Property, value);
            }

        public static readonly DependencyProperty SelectedRasterStore1Property = DependencyProperty.Register("SelectedRasterStore1", typeof(Tuple<string, RasterStore>), typeof(WindowProfileControls),
            new FrameworkPropertyMetadata(null, OnSelectedRasterStore1Changed));

        public static void OnSelectedRasterStore1Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            var wpc = (WindowProfileControls)d;
            wpc.selectedRasterStore1Updated();
            }

        /// <summary>
        /// Second layer. It is sampled and charted only while UseTwoLayers is true.
        /// </summary>
        public Tuple<string, RasterStore> SelectedRasterStore2
            {
            get => (Tuple<string, RasterStore>)GetValue(SelectedRasterStore2Property);
            set => SetValue(SelectedRasterStore2Property, value);
            }

        public static readonly DependencyProperty SelectedRasterStore2Property = DependencyProperty.Register("SelectedRasterStore2", typeof(Tuple<string, RasterStore>), typeof(WindowProfileControls),
            new FrameworkPropertyMetadata(null, OnSelectedRasterStore2Changed));

        public static void OnSelectedRasterStore2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            var wpc = (WindowProfileControls)d;
            wpc.selectedRasterStore2Updated();
            }

        public Tuple<string, RasterStore> SelectedRasterStore { get; set; }

        /// <summary>
        /// When true and a second layer is selected, its values and slopes are added to the chart,
        /// the summary and the export.
        /// </summary>
        public bool UseTwoLayers
            {
            get => (bool)GetValue(UseTwoLayersProperty);
            set => SetValue(UseTwoLayersProperty, value);
            }

        public static readonly DependencyProperty UseTwoLayersProperty = DependencyProperty.Register("UseTwoLayers", typeof(bool), typeof(WindowProfileControls),
            new FrameworkPropertyMetadata(false, OnUseTwoLayersChanged));

        public static void OnUseTwoLayersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            var wpc = (WindowProfileControls)d;
            wpc.updateProfile();
            }

        /// <summary>
        /// Chooses whether each series gets its own Y range or both share one combined range; see
        /// the limit logic in updateProfile.
        /// </summary>
        public bool UseSecondaryAxis
            {
            get => (bool)GetValue(UseSecondaryAxisProperty);
            set => SetValue(UseSecondaryAxisProperty, value);
            }

        public static readonly DependencyProperty UseSecondaryAxisProperty = DependencyProperty.Register("UseSecondaryAxis", typeof(bool), typeof(WindowProfileControls),
            new FrameworkPropertyMetadata(false, OnUseSecondaryAxisChanged));

        public static void OnUseSecondaryAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            var wpc = (WindowProfileControls)d;
            wpc.updateProfile();
            }
        #endregion

        #region Public properties, access to the charts, and all of the profile information

        /// <summary>
        /// Replaced by a new instance on each updateProfile while the first tab is selected;
        /// mouse-move positions its marker.
        /// </summary>
        public ChartAbsolute AbsoluteChart { get; set; }

        public ChartSlope SlopeChart { get; set; }

        /// <summary>
        /// Holds A, B and D, the sample settings, and the distance, angle and sampled series
        /// computed by updateProfile. Drag and angle handlers write its points directly.
        /// </summary>
        public ProfileInfo ProfileAB { get; set; }

        public bool IsCanceled { get; set; }
        #endregion

        #region Event handlers
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
            {
            Close();
            }

        /// <summary>
        /// Unsubscribing Closing itself and every map event stops later map activity from touching
        /// this window, then both handle layers and the profile line are removed from the map.
        /// </summary>
        private void windowProfileControls_Closing(object sender, System.ComponentModel.CancelEventArgs e)
            {
            Closing -= windowProfileControls_Closing;

            MapControl.DraggablePointDraggedEvent -= mapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseDownEvent -= mapControl_DraggablePointMouseDownEvent;
            MapControl.DraggablePointMouseUpEvent -= mapControl_DraggablePointMouseUpEvent;
            MapControl.OnMouseMoveEvent -= mapControl_OnMouseMoveEvent;

            ProfileAB.PropertyChanged -= profileAB_PropertyChanged;
            MapControl.DeleteDraggablePointsLayers(_draggablePointsLayerName);
            MapControl.DeleteDraggablePointsLayers(_nonDraggablePointsLayerName);
            MapControl.DeleteDrawingLayer("ABProfile");
            }

        #region Map mouse event handlers

        /// <summary>
        /// Redraws the handles at their final positions in the draggable layer, then removes the
        /// temporary copy used during the drag.
        /// </summary>
        private void mapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> point)
            {
            displayLayoutHandles(true);
            deleteTemporaryLayoutHandles();
            }

        private void mapControl_DraggablePointMouseDownEvent(object sender, KeyValuePair<string, Point> point)
            {
            }

        /// <summary>
        /// point.Key names the handle being dragged and point.Value is its new map position. Adding
        /// the cursor offset to the old position leaves the handle exactly at the cursor.
        /// </summary>
        private void mapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> point)
            {
                switch (point.Key)
                    {
                    case "A":
                        {
                        // Move the A by the same distance as the cursor.
                        double diffX = point.Value.X - ProfileAB.PointA.X;
                        double diffY = point.Value.Y - ProfileAB.PointA.Y;
                        
                        ProfileAB.PointA = new Point(ProfileAB.PointA.X + diffX, ProfileAB.PointA.Y + diffY);

                        // Rotate B accordingly
                        var AB = GeoCalcs.Distance(ProfileAB.PointB, ProfileAB.PointD);
                        var bearingAB = GeoCalcs.Points2Bearing(ProfileAB.PointA, ProfileAB.PointD);
                        ProfileAB.PointB = GeoCalcs.MovePoint(ProfileAB.PointD, bearingAB, AB);

                        break;
                        }
                    case "B":
                        {
                        // Move the B by the same distance as the cursor.
                        double diffX = point.Value.X - ProfileAB.PointB.X;
                        double diffY = point.Value.Y - ProfileAB.PointB.Y;

                        ProfileAB.PointB = new Point(ProfileAB.PointB.X + diffX, ProfileAB.PointB.Y + diffY);

                        // Rotate A accordingly
                        var AB = GeoCalcs.Distance(ProfileAB.PointA, ProfileAB.PointD);
                        var bearingAB = GeoCalcs.Points2Bearing(ProfileAB.PointB, ProfileAB.PointD);
                        ProfileAB.PointA = GeoCalcs.MovePoint(ProfileAB.PointD, bearingAB, AB);

                        break;
                        }
                // Dragging D shifts all three points by the same offset, so length and angle are
                // unchanged. For example, an offset of (10, -5) moves A, B and D each 10 in X and
                // -5 in Y.
                case "D":
                    {
                    
                    double diffX = point.Value.X - ProfileAB.PointD.X;
                    double diffY = point.Value.Y - ProfileAB.PointD.Y;

                    ProfileAB.PointA = new Point(ProfileAB.PointA.X + diffX, ProfileAB.PointA.Y + diffY);
                    ProfileAB.PointB = new Point(ProfileAB.PointB.X + diffX, ProfileAB.PointB.Y + diffY);
                    ProfileAB.PointD = new Point(ProfileAB.PointD.X + diffX, ProfileAB.PointD.Y + diffY);
                    break;
                    }
                }

            // Each drag step redraws into the non-draggable layer and recomputes the profile, so
            // the chart follows the drag live.
            displayLayoutHandles(false);
            }

        /// <summary>
        /// DotProduct gives the cursor's proportion along A→B, and proportion × length is the chart
        /// position. For example, length 200 and proportion 0.25 put the marker at 50. Positions
        /// off either end pass -1.
        /// </summary>
        private void mapControl_OnMouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
            {
            var AB = GeoCalcs.Distance(ProfileAB.PointA, ProfileAB.PointB);
            var pointABC = GeoCalcs.DotProduct(ProfileAB.PointA, ProfileAB.PointB, e.location_Real);
            Console.WriteLine("proportion " + Math.Round(pointABC, 2) + " distance " + Math.Round(pointABC * AB, 2));

            // Only the chart on the visible tab exists in the grid, so only that one is updated;
            // index 0 is the value chart.
            if (tabControlCharts.SelectedIndex == 0)
                {
                if (pointABC >= 0 && pointABC <= 1)
                    AbsoluteChart.SetProfilePosition(pointABC * AB);
                else
                    AbsoluteChart.SetProfilePosition(-1);
                }
            else
                {
                if (pointABC >= 0 && pointABC <= 1)
                    SlopeChart.SetProfilePosition(pointABC * AB);
                else
                    SlopeChart.SetProfilePosition(-1);
                }
            }
        #endregion

        /// <summary>
        /// updateProfile builds only the chart for the selected tab, so switching tabs must rebuild
        /// it.
        /// </summary>
        private void tabControlCharts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
            updateProfile();
            }

        /// <summary>
        /// Sample spacing, kernel size and weighting change the sampled series, so they trigger a
        /// recompute. An AngleAB change from outside rotates the line about D.
        /// </summary>
        private void profileAB_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
            if (e.PropertyName == "ProfileSampleDistance" || e.PropertyName == "ProfileSampleKernelSize" || e.PropertyName == "WeightProfileSamples")
                {
                updateProfile();
                }
            else if (e.PropertyName == "AngleAB")
                {
                // The angle has been changed: rotate A and B about the D point.
                // First, calculate the bearing from A to B
                var bearingAB = GeoCalcs.Points2Bearing(ProfileAB.PointA, ProfileAB.PointB);
                // updateProfile itself assigns AngleAB from the current points, so in that case
                // the angle already matches the bearing and this guard avoids rotating again and
                // recursing into updateProfile.
                if (ProfileAB.AngleAB != bearingAB)
                    {
                    var len_AD = GeoCalcs.Distance(ProfileAB.PointD, ProfileAB.PointA);
                    var len_BD = GeoCalcs.Distance(ProfileAB.PointD, ProfileAB.PointB);
                    // Each arm keeps its own length about D. A goes opposite the new bearing and B
                    // along it; for example, AngleAB 90 with arms 30 and 50 puts A 30 at bearing
                    // -90 and B 50 at bearing 90.
                    ProfileAB.PointA = GeoCalcs.MovePoint(ProfileAB.PointD, ProfileAB.AngleAB - 180, len_AD);
                    ProfileAB.PointB = GeoCalcs.MovePoint(ProfileAB.PointD, ProfileAB.AngleAB, len_BD);

                    displayLayoutHandles(true);
                    updateProfile();
                    }
                }
            }
        #endregion

        #region Event handling methods
        /// <summary>
        /// Resets the two-layer flag, then picks the first one or two entries. Setting
        /// SelectedRasterStore1 triggers updateProfile before SelectedRasterStore2 is assigned, and
        /// it triggers again if SelectedRasterStore2 changes.
        /// </summary>
        private void rasterStoresUpdated()
            {
            UseTwoLayers = false;
            if (RasterStores == null)
                {
                SelectedRasterStore1 = null;
                SelectedRasterStore2 = null;
                return;
                }
            else if (RasterStores.Count == 0)
                {
                // An empty collection is rejected here; a null collection instead clears both
                // selections.
                throw new Exception("Shit. Why are there no layers to choose from?");
                }
            else if (RasterStores.Count == 1)
                {
                SelectedRasterStore1 = RasterStores[0];
                SelectedRasterStore2 = null;
                }
            else if (RasterStores.Count > 1)
                {
                SelectedRasterStore1 = RasterStores[0];
                SelectedRasterStore2 = RasterStores[1];
                }
            }

        private void selectedRasterStore1Updated()
            {
            updateProfile();
            }

        private void selectedRasterStore2Updated()
            {
            updateProfile();
            }

        #endregion

        #region Calculation methods

        #region Layout of handles methods

        /// <summary>
        /// Draws the three handles and the A–B line, then recomputes the profile. The argument
        /// chooses the draggable layer (idle) or the non-draggable layer (mid-drag).
        /// </summary>
        private void displayLayoutHandles(bool pointsAreDraggable)
            {
            // The envelope of the primary layer is used to seed any unset points, so a primary
            // layer must already be selected.
            RasterStore rasterStore = SelectedRasterStore1.Item2;

            // Display the draggable points.
            if (ProfileAB == null)
                {
                ProfileAB = new ProfileInfo();
                ProfileAB.PropertyChanged += profileAB_PropertyChanged;
                }

            // Check to see if any of the points are Nan/not assigned yet
            if (double.IsNaN(ProfileAB.PointD.X))
                if (double.IsNaN(ProfileAB.PointD.Y))
                    ProfileAB.PointD = new Point((rasterStore.Envelope.X + rasterStore.Envelope.Width / 2.0), (rasterStore.Envelope.Y + rasterStore.Envelope.Height / 2.0));
            if (double.IsNaN(ProfileAB.PointA.X))
                if (double.IsNaN(ProfileAB.PointA.Y))
                    ProfileAB.PointA = new Point(ProfileAB.PointD.X - rasterStore.Envelope.Width / 4.0, ProfileAB.PointD.Y - rasterStore.Envelope.Height / 4.0);
            if (double.IsNaN(ProfileAB.PointB.X))
                if (double.IsNaN(ProfileAB.PointB.Y))
                    ProfileAB.PointB = new Point(ProfileAB.PointD.X + rasterStore.Envelope.Width / 4.0, ProfileAB.PointD.Y + rasterStore.Envelope.Height / 4.0);

            // A and B are labelled white circles and D is an unlabelled grey square. The PointName
            // values are the keys matched in mapControl_DraggablePointDraggedEvent.
            List<DraggablePoint> dragPoints = new List<DraggablePoint>()
                    {
                    new DraggablePoint()
                        {
                        DisplayName = true,
                        PointName = "A",
                        CenterUtm = ProfileAB.PointA,
                        PointToolTip = "Click and drag to lengthen and rotate the profile",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = System.Windows.Media.Colors.White,
                        },
                    new DraggablePoint()
                        {
                        DisplayName = true,
                        PointName = "B",
                        CenterUtm = ProfileAB.PointB,
                        PointToolTip = "Click and drag to lengthen and rotate the profile",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = System.Windows.Media.Colors.White,
                        },
                    new DraggablePoint()
                        {
                        DisplayName = false,
                        PointName = "D",
                        CenterUtm = ProfileAB.PointD,
                        PointToolTip = "Click and drag to move the profile",
                        DraggablePointType = DraggablePointTypes.Square,
                        FillColor =  System.Windows.Media.Colors.Gray
                        },
                    };

            if (pointsAreDraggable)
                MapControl.SetDraggablePointsLayer(_draggablePointsLayerName, dragPoints, true);
            else
                MapControl.SetDraggablePointsLayer(_nonDraggablePointsLayerName, dragPoints, false);

            // Display the profile ray.
            var shapeLine = new ShapeLine(ProfileAB.PointA, ProfileAB.PointB, System.Windows.Media.Colors.Black, 1, System.Windows.Media.DashStyles.DashDot,
                System.Windows.Media.PenLineCap.Flat, "ABProfileLine");
            // Setting the same layer name each call replaces the previous line rather than adding
            // another.
            MapControl.SetLine("ABProfile", shapeLine);

            updateProfile();
            }

        private void deleteTemporaryLayoutHandles()
            {
            MapControl.DeleteDraggablePointsLayers(_nonDraggablePointsLayerName);
            }
        #endregion

        /// <summary>
        /// Rebuilds every derived value from A, B and the selected layers. It returns early while
        /// the profile or primary layer is still missing, as happens during construction.
        /// </summary>
        private void updateProfile()
            {
            if (ProfileAB == null || RasterStores == null || SelectedRasterStore1 == null)
                return;

            ProfileAB.DistanceAB = GeoCalcs.Distance(ProfileAB.PointA, ProfileAB.PointB);
            ProfileAB.AngleAB = GeoCalcs.Points2Bearing(ProfileAB.PointA, ProfileAB.PointB);

            double stepDistance = ProfileAB.ProfileSampleDistance;
            // The count is length / spacing rounded half away from zero, and samples sit at i ×
            // spacing for i below that count. For example, 1000 / 30 = 33.33 gives 33 samples, at
            // 0 through 960.
            int numberOfSteps = (int)(Math.Round(ProfileAB.DistanceAB / stepDistance, 0, MidpointRounding.AwayFromZero));

            double maximum1, minimum1, maximum2, minimum2;
            double minSequenceX = 0, maxSequenceX = ProfileAB.DistanceAB;
            // Layer-2 slope limits start at the extremes so they are definite when no second layer
            // is sampled.
            double minSlope2 = double.MaxValue, maxSlope2 = double.MinValue;

            ProfileAB.Layer1Name = SelectedRasterStore1.Item2.RasterName;
            ProfileAB.DistancesAndValues1 = getDistancesAndValues(SelectedRasterStore1.Item2, ProfileAB, stepDistance, numberOfSteps);
            double minSlope1, maxSlope1;
            ProfileAB.DistancesAndSlopes1 = getDistancesAndSlopes(SelectedRasterStore1.Item2, ProfileAB, numberOfSteps, out minSlope1, out maxSlope1);

            // Without a second layer, its values are cleared here. Its slopes are cleared only in
            // the slope-tab branch further down.
            if (UseTwoLayers && SelectedRasterStore2 != null)
                {
                ProfileAB.Layer2Name = SelectedRasterStore2.Item2.RasterName;
                ProfileAB.DistancesAndValues2 = getDistancesAndValues(SelectedRasterStore2.Item2, ProfileAB, stepDistance, numberOfSteps);
                ProfileAB.DistancesAndSlopes2 = getDistancesAndSlopes(SelectedRasterStore2.Item2, ProfileAB, numberOfSteps, out minSlope2, out maxSlope2);
                }
            else
                {
                ProfileAB.Layer2Name = string.Empty;
                ProfileAB.DistancesAndValues2 = null;
                }
            #region Set the chart xy limits to match the data - for absolute values

            #region AbsoluteCharts
            // On the value tab, Y limits come from each raster's whole-layer statistics, not from
            // the sampled values. With a shared axis, the limits are the union; for example,
            // 10..80 and 50..120 give 10..120 for both series.
            if (tabControlCharts.SelectedIndex == 0)
                {
                if (UseTwoLayers && SelectedRasterStore2 != null)
                    {
                    if (UseSecondaryAxis)
                        {
                        maximum1 = SelectedRasterStore1.Item2.ZStatistics.Maximum;
                        minimum1 = SelectedRasterStore1.Item2.ZStatistics.Minimum;

                        maximum2 = SelectedRasterStore2.Item2.ZStatistics.Maximum;
                        minimum2 = SelectedRasterStore2.Item2.ZStatistics.Minimum;
                        }
                    else
                        {
                        var max = Math.Max(SelectedRasterStore1.Item2.ZStatistics.Maximum, SelectedRasterStore2.Item2.ZStatistics.Maximum);
                        var min = Math.Min(SelectedRasterStore1.Item2.ZStatistics.Minimum, SelectedRasterStore2.Item2.ZStatistics.Minimum);
                        maximum1 = max;
                        minimum1 = min;
                        maximum2 = max;
                        minimum2 = min;
                        }
                    }
                else
                    {
                    maximum1 = SelectedRasterStore1.Item2.ZStatistics.Maximum;
                    minimum1 = SelectedRasterStore1.Item2.ZStatistics.Minimum;
                    maximum2 = maximum1;
                    minimum2 = minimum1;
                    }

                // X always spans 0 to the full A–B length, even when samples near the ends were
                // dropped.
                AbsoluteChart = new ChartAbsolute()
                    {
                    DistancesAndValues1 = ProfileAB.DistancesAndValues1,
                    DistancesAndValues2 = ProfileAB.DistancesAndValues2,
                    MaximumY = maximum1,
                    MinimumY2 = minimum2,
                    MaximumY2 = maximum2,
                    MinimumY = minimum1,
                    MaximumX = maxSequenceX,
                    MinimumX = minSequenceX,
                    SeparateYAxes = UseSecondaryAxis,
                    };

                // The other tab's grid is emptied. The new chart is added before the old one is
                // removed, so the grid ends with exactly one chart.
                gridChartSlope.Children.Clear();
                gridChartAbsolute.Children.Add(AbsoluteChart);
                if (gridChartAbsolute.Children.Count > 1)
                    gridChartAbsolute.Children.RemoveAt(0);
                }
            #endregion AbsoluteChart
            else
                {
                #region SlopeChart
                // On the slope tab, Y limits come from the slopes actually computed, either per
                // layer or combined into one range.
                if (UseTwoLayers && SelectedRasterStore2 != null)
                    {
                    if (UseSecondaryAxis)
                        {
                        maximum1 = maxSlope1;
                        minimum1 = minSlope1;
                        maximum2 = maxSlope2;
                        minimum2 = minSlope2;
                        }
                    else
                        {
                        maximum1 = Math.Max(maxSlope1, maxSlope2);
                        minimum1 = Math.Min(minSlope1, minSlope2);
                        maximum2 = maximum1;
                        minimum2 = minimum1;
                        }
                    }
                else
                    {
                    ProfileAB.DistancesAndSlopes2 = null;
                    maximum1 = maxSlope1;
                    minimum1 = minSlope1;
                    maximum2 = maximum1;
                    minimum2 = minimum1;
                    }

                SlopeChart = new ChartSlope()
                    {
                    DistancesAndValues1 = ProfileAB.DistancesAndSlopes1,
                    DistancesAndValues2 = ProfileAB.DistancesAndSlopes2,
                    MaximumY = maximum1,
                    MinimumY2 = minimum2,
                    MaximumY2 = maximum2,
                    MinimumY = minimum1,
                    MaximumX = maxSequenceX,
                    MinimumX = minSequenceX,
                    SeparateYAxes = UseSecondaryAxis,
                    };
                gridChartAbsolute.Children.Clear();
                gridChartSlope.Children.Add(SlopeChart);

                if (gridChartSlope.Children.Count > 1)
                    gridChartSlope.Children.RemoveAt(0);
                #endregion SlopeChart
                }
            #endregion Set the chart xy limits to match the data
            #region Update the profile information
            // The summary has one block per sampled layer, separated by a blank line.
            StringBuilder sb = getProfileDetails(SelectedRasterStore1, ProfileAB);
            if (UseTwoLayers && SelectedRasterStore2 != null)
                {
                sb.AppendLine();
                sb.AppendLine(getProfileDetails(SelectedRasterStore2, ProfileAB).ToString());
                }

            textBoxProfileInfo.Text = sb.ToString();
            #endregion
            }

        /// <summary>
        /// Samples the raster at A and B. A value outside the layer's statistical minimum to
        /// maximum range, such as the null value, is shown as N/A, and all numbers are rounded to
        /// two decimals.
        /// </summary>
        private StringBuilder getProfileDetails(Tuple<string, RasterStore> rasterStoreTuple, ProfileInfo profile)
            {
            var rasterStore = rasterStoreTuple.Item2;
            double[,] raster = rasterStore.GetGrid();
            var envelope = rasterStore.Envelope;
            double nullValue = rasterStore.NullValue;

            double value_a = RasterMorphs.GetRasterValue(raster, envelope, nullValue, profile.PointA.X, profile.PointA.Y);
            double value_b = RasterMorphs.GetRasterValue(raster, envelope, nullValue, profile.PointB.X, profile.PointB.Y);
            string value4A = (value_a >= rasterStore.ZStatistics.Minimum && value_a <= rasterStore.ZStatistics.Maximum) ? value_a.ToString("F2") : "N/A"; ;
            string value4B = (value_b >= rasterStore.ZStatistics.Minimum && value_b <= rasterStore.ZStatistics.Maximum) ? value_b.ToString("F2") : "N/A";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(rasterStoreTuple.Item1);
            sb.AppendLine("Point A: " + profile.PointA.X.ToString("F2") + ", " + profile.PointA.Y.ToString("F2") + ", " + value4A);
            sb.AppendLine("Point B: " + profile.PointB.X.ToString("F2") + ", " + profile.PointB.Y.ToString("F2") + ", " + value4B);
            sb.AppendLine("Separation: " + Math.Round(profile.DistanceAB, 2));
            sb.AppendLine("Angle: " + Math.Round(profile.AngleAB, 2));
            return sb;
            }


        /// <summary>
        /// Walks from A along AngleAB at the given spacing and returns (distance from A, raster
        /// value) pairs.
        /// </summary>
        private ObservableCollection<Point> getDistancesAndValues(RasterStore rasterStore, ProfileInfo profile, double stepDistance, int numberOfSteps)
            {
            var dataCollection = new ObservableCollection<Point>();

            double[,] raster = rasterStore.GetGrid();
            var envelope = rasterStore.Envelope;
            double nullValue = rasterStore.NullValue;

            for (int i = 0; i < numberOfSteps; i++)
                {
                double distance = stepDistance * i;
                var point = GeoCalcs.MovePoint(profile.PointA, profile.AngleAB, distance);


                double value;

                // Weighting selects bilinear distance-weighted sampling. Otherwise a kernel size
                // of 1 reads a single cell, and any other size averages over the kernel.
                if (!profile.WeightProfileSamples)
                    value = profile.ProfileSampleKernelSize == 1 ? RasterMorphs.GetRasterValue(raster, envelope, nullValue, point.X, point.Y) :
                        RasterMorphs.GetRasterValueKernelAveraged(raster, envelope, nullValue, point.X, point.Y, profile.ProfileSampleKernelSize);
                else
                    value = RasterMorphs.GetRasterValueBilinearDistanceWeighted(raster, envelope, rasterStore.CellWidth, nullValue, point.X, point.Y);
                
                // Samples outside the layer's value range are dropped rather than zeroed, leaving
                // gaps in the series; X still records the true distance.
                if (value >= rasterStore.ZStatistics.Minimum && value <= rasterStore.ZStatistics.Maximum)
                    dataCollection.Add(new Point(distance, value));
                }

            return dataCollection;
            }

        /// <summary>
        /// Returns (distance from A, slope in percent) pairs, with the minimum and maximum slope
        /// kept. Each slope is a difference taken half a step before and after the sample point.
        /// </summary>
        private ObservableCollection<Point> getDistancesAndSlopes(RasterStore rasterStore, ProfileInfo profile, int numberOfSteps, out double minSlope, out double maxSlope)
            {
            var dataCollection = new ObservableCollection<Point>();

            double[,] raster = rasterStore.GetGrid();
            var envelope = rasterStore.Envelope;
            double nullValue = rasterStore.NullValue;

            minSlope = double.MaxValue;
            maxSlope = double.MinValue;
            for (int i = 0; i < numberOfSteps; i++)
                {
                double scaleDistance = profile.ProfileSampleDistance;
                double distance = scaleDistance * i;
                double distBk1 = (scaleDistance * i) - (0.5 * scaleDistance);
                double distFd1 = (scaleDistance * i) + (0.5 * scaleDistance);
                var point = GeoCalcs.MovePoint(profile.PointA, profile.AngleAB, distance);

                double value, valueA, valueB, slope;

                value = RasterMorphs.GetRasterValue(raster, envelope, nullValue, point.X, point.Y);

                // A sample point whose own value is out of range contributes nothing at that
                // distance.
                if (value >= rasterStore.ZStatistics.Minimum && value <= rasterStore.ZStatistics.Maximum)
                    {
                    Point pointA = GeoCalcs.MovePoint(profile.PointA, profile.AngleAB, distBk1);
                    Point pointB = GeoCalcs.MovePoint(profile.PointA, profile.AngleAB, distFd1);

                    valueA = RasterMorphs.GetRasterValue(raster, envelope, nullValue, pointA.X, pointA.Y);
                    valueB = RasterMorphs.GetRasterValue(raster, envelope, nullValue, pointB.X, pointB.Y);

                    Point usePointA;
                    double useValueA = 0;
                    Point usePointB;
                    double useValueB = 0;

                    // If a half-step neighbour is out of range, the centre point and value stand
                    // in for it, turning the central difference into a one-sided difference.
                    if (valueA >= rasterStore.ZStatistics.Minimum && valueA <= rasterStore.ZStatistics.Maximum)
                        {
                        usePointA = pointA;
                        useValueA = valueA;
                        }
                    else
                        {
                        usePointA = point;
                        useValueA = value;
                        }

                    if (valueB >= rasterStore.ZStatistics.Minimum && valueB <= rasterStore.ZStatistics.Maximum)
                        {
                        usePointB = pointB;
                        useValueB = valueB;
                        }
                    else
                        {
                        usePointB = point;
                        useValueB = value;
                        }

                    // Equal values give slope 0 directly. This also covers both neighbours falling
                    // back to the centre point, where the distance would be zero.
                    if (useValueA == useValueB)
                        {
                        dataCollection.Add(new Point(distance, 0));
                        minSlope = Math.Min(minSlope, 0);
                        maxSlope = Math.Max(maxSlope, 0);
                        }
                    else
                        {
                        // Back value minus forward value, over their distance, times 100. For
                        // example, 100 at d-5 and 101 at d+5 with spacing 10 give (100-101) × 100
                        // / 10 = -10, so rising toward B gives a negative slope.
                        slope = (useValueA - useValueB) * 100d / GeoCalcs.Distance(usePointA, usePointB);
                        minSlope = Math.Min(minSlope, slope);
                        maxSlope = Math.Max(maxSlope, slope);
                        dataCollection.Add(new Point(distance, slope));
                        }
                    }
                }


            // Any Y equal to double.MinValue is replaced by minSlope less a tenth of its
            // magnitude; for example, minSlope -20 gives -22. If no sample is kept, minSlope stays
            // double.MaxValue and maxSlope double.MinValue.
            for (int i = 0; i < dataCollection.Count; i++)
                {
                if (dataCollection[i].Y == double.MinValue)
                    {
                    dataCollection[i] = new Point(dataCollection[i].X, (minSlope - Math.Abs(minSlope) / 10d));
                    }
                }

            return dataCollection;
            }


        /// <summary>
        /// An empty file name from the save prompt means nothing is written. Nothing is written
        /// either when layer 1 has no kept samples.
        /// </summary>
        private void exportProfileToCsv()
            {
            string fileName = FileHelpers.GetFilenameToSaveTo("Profile Export", ".csv", "CSV Files(*.CSV)|*.CSV|All files (*.*)|*.*");
            if (fileName.Length > 0)
                {
                StringBuilder sb = new StringBuilder();

                if (ProfileAB.DistancesAndValues1 != null && ProfileAB.DistancesAndValues1.Count > 0)
                    {
                    // Distances and values carry the current length unit's abbreviation; slope
                    // columns are percent.
                    sb.Append("Longitude,Latitude,Distance from start (" + Units.CurrentLengthUnitAbbreviation() + "),"
                    + ProfileAB.Layer1Name +" (" + Units.CurrentLengthUnitAbbreviation() + "),"
                    + ProfileAB.Layer1Name + " Slope (%)");
                    if (ProfileAB.DistancesAndValues2 != null && ProfileAB.DistancesAndValues2.Count > 0)
                        sb.Append("," + ProfileAB.Layer2Name + "," + ProfileAB.Layer2Name + " Slope");
                    sb.AppendLine();

                    // Rows follow layer 1's kept samples. Other lists are matched by distance.
                    for (int i = 0; i < ProfileAB.DistancesAndValues1.Count; i++)
                        {
                        var location = GeoCalcs.MovePoint(ProfileAB.PointA, ProfileAB.AngleAB, ProfileAB.DistancesAndValues1[i].X);
                        double distance = Units.Meters2ChosenLengthUnits(GeoCalcs.Distance(ProfileAB.PointA, location));

                        // Latitude and longitude use the UTM zone and hemisphere of the first
                        // entry in RasterStores, whichever layer is selected.
                        Point locationLl = CoordsConvert.ConvertUtmToLl(location, RasterStores[0].Item2.UTMZone.ToString() + RasterStores[0].Item2.UTMNS);
                        // Invariant formatting keeps '.' as the decimal separator so the commas
                        // stay unambiguous. The slope is found by matching this row's distance and
                        // is written as an empty field when there is none.
                        sb.Append(FormattableString.Invariant($"{locationLl.X},{locationLl.Y},{distance},{Units.Meters2ChosenLengthUnits(ProfileAB.DistancesAndValues1[i].Y)},{valueAtDistance(ProfileAB.DistancesAndSlopes1, ProfileAB.DistancesAndValues1[i].X)}"));

                        if (ProfileAB.DistancesAndValues2 != null && ProfileAB.DistancesAndValues2.Count > 0)
                            {
                            // Layer-2 lists are matched by exact distance. This works because
                            // every series computes X as spacing × i from the same spacing, and
                            // missing matches become empty fields.
                            double? value2 = valueAtDistance(ProfileAB.DistancesAndValues2, ProfileAB.DistancesAndValues1[i].X);
                            sb.Append(FormattableString.Invariant($",{(value2.HasValue ? Units.Meters2ChosenLengthUnits(value2.Value) : (double?)null)},{valueAtDistance(ProfileAB.DistancesAndSlopes2, ProfileAB.DistancesAndValues1[i].X)}"));
                            }
                        sb.AppendLine();
                        }

                    // Write or folder-opening failures are reported to telemetry and shown to the
                    // user instead of propagating.
                    try
                        {
                        System.IO.File.WriteAllText(fileName, sb.ToString());
                        if (MessageBox.Show("Would you like to browse the folder where the export file was saved?", "Export complete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetDirectoryName(fileName)) { UseShellExecute = true });
                        }
                    catch (Exception ex)
                        {
                        Telemetry.TrackException(ex, false);
                        MessageBox.Show("Your export encountered a bit of an issue:" + Environment.NewLine + Environment.NewLine + ex.Message);
                        }
                    }
                }
            }

        /// <summary>
        /// Linear search for the first point whose X equals distance exactly. It returns its Y, or
        /// null when none matches.
        /// </summary>
        private static double? valueAtDistance(ObservableCollection<Point> points, double distance)
            {
            foreach (var p in points)
                {
                if (p.X == distance)
                    return p.Y;
                }
            return null;
            }
        #endregion

        #region Commands
        private void exportCsvCommandHandler(object sender, ExecutedRoutedEventArgs e)
            {
            exportProfileToCsv();
            }

        private void exportCsvCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
            {
            // Enabled once a profile exists; the export itself still writes nothing if layer 1 has
            // no kept samples.
            e.CanExecute = ProfileAB != null;
            }
        #endregion

        }
    }
