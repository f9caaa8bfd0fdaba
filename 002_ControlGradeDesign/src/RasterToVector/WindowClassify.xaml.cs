/*
 * Splits the Z values of a cloned raster into classes using a list of break values, shows them as
 * movable class lines over a 100-bin histogram, and writes the resulting zones to a file when the
 * user confirms. The constructor builds the bins and calls classify, which computes breaks from
 * the chosen method and parameters and rebuilds PrescriptionInfo. Setting any parameter property
 * raises PropertyChanged, which runs classify again. Dragging, Ctrl+click and Ctrl+wheel edits all
 * end in evaluateClasslinePositions or an inline equivalent, which switch to ManualBreaks and
 * replace ClassBreaks and PrescriptionInfo together. The OK handler exports PrescriptionInfo and,
 * on success, caches the Cache-marked settings.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ImportExportLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RasterToVector
{
    /// <summary>
    /// Interaction logic for WindowClassify.xaml
    /// </summary>
    public partial class WindowClassify : NotifyableWindow, ICacheable
    {
        /// <summary>
        /// Backing fields for the bindable settings; each setter goes through setValue so
        /// windowClassify_PropertyChanged can react by name.
        /// </summary>
        private ClassificationMethods _classificationMethod;
        private double _intervalForStdDev;
        private int _numClassesForEqualArea = 8;
        private int _numClassesForEqualInterval = 8;
        private ObservableCollection<double> _classBreaks;
        private bool _removeSmallZones;
        private double _minimumZoneSize = 1000;

        /// <summary>
        /// Static, so it is shared by every instance, and each constructor overwrites it;
        /// button_OkClick reads its progress handler through ?. so a null busyIndication exports
        /// without progress reporting.
        /// </summary>
        private static BusyStatus _busyStatus { get; set; }

        /// <summary>
        /// The Cache attribute marks the properties that CacheUtil.CacheValues stores after a
        /// successful export in button_OkClick.
        /// </summary>
        [Cache(ClassificationMethods.EqualInterval)]
        public ClassificationMethods ClassificationMethod
        {
            get { return _classificationMethod; }
            set
            {
                setValue(ref _classificationMethod, value, nameof(ClassificationMethod));
            }
        }

        [Cache(1.0)]
        public double IntervalForStdDev
        {
            get { return _intervalForStdDev; }
            set
            {
                setValue(ref _intervalForStdDev, value, nameof(IntervalForStdDev));
            }
        }

        [Cache(8)]
        public int NumClassesForEqualArea
        {
            get { return _numClassesForEqualArea; }
            set
            {
                setValue(ref _numClassesForEqualArea, value, nameof(NumClassesForEqualArea));
            }
        }

        [Cache(8)]
        public int NumClassesForEqualInterval
        {
            get { return _numClassesForEqualInterval; }
            set
            {
                setValue(ref _numClassesForEqualInterval, value, nameof(NumClassesForEqualInterval));
            }
        }
        

        /// <summary>
        /// The current break values in Z units. Edits always assign a new collection rather than
        /// mutate it, and its name is absent from the classify switch, so assigning it never
        /// re-triggers classify.
        /// </summary>
        public ObservableCollection<double> ClassBreaks
        {
            get { return _classBreaks; }
            set
            {
                setValue(ref _classBreaks, value, nameof(ClassBreaks));
            }
        }

        /// <summary>
        /// This and MinimumZoneSize are only read at export, but they are in the classify switch,
        /// so changing them still rebuilds the zones.
        /// </summary>
        public bool RemoveSmallZones
        {
            get { return _removeSmallZones; }
            set
            {
                setValue(ref _removeSmallZones, value, nameof(RemoveSmallZones));
            }
        }

        public double MinimumZoneSize
        {
            get { return _minimumZoneSize; }
            set
            {
                setValue(ref _minimumZoneSize, value, nameof(MinimumZoneSize));
            }
        }



        /// <summary>
        /// InitializeComponent must run first because chartHistogram is created by it and is used
        /// in the lines that follow.
        /// </summary>
        public WindowClassify(MapLib.RasterStoreFast raster, BusyStatus busyIndication)
        {
            InitializeComponent();
            this.CurrentRasterStore = raster.Clone();
            _busyStatus = busyIndication;
            // The 100 bins feed the histogram chart; the class lines are drawn on top of it in Z
            // units mapped to pixels.
            this.Bins = MapLib.MakeHistogramBins.MakeBins(this.CurrentRasterStore, numBins:100);
            this.chartHistogram.SizeChanged += chartHistogram_SizeChanged;
            // Both handlers are attached before classify so the first classification's changes
            // already reach them; ChartRoot may not exist yet, in which case setClasslines draws
            // nothing and chartHistogram_SizeChanged draws the lines later.
            this.PropertyChanged += windowClassify_PropertyChanged;
            classify();
        }

        /// <summary>
        /// Any parameter change reclassifies; for ManualBreaks with existing breaks, classify keeps
        /// the breaks and only rebuilds the zones.
        /// </summary>
        private void windowClassify_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            switch (propertyName)
            {
                case nameof(ClassificationMethod):
                case nameof(IntervalForStdDev):
                case nameof(NumClassesForEqualArea):
                case nameof(NumClassesForEqualInterval):
                case nameof(MinimumZoneSize):
                case nameof(RemoveSmallZones):
                    classify();
                    break;
            }
        }

        private void chartHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Line pixel positions depend on PlotArea.ActualWidth, so they are rebuilt on every
            // resize once statistics and breaks exist.
            if (this.CurrentRasterStore.ZStatistics != null && this.ClassBreaks != null)
            {
                setClasslines();
            }
        }

        /// <summary>
        /// Cancel closes with DialogResult false and caches nothing.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void histogramClassLine_ClassLineChangedEvent(object sender, double value)
        {
            // An unchanged Center means nothing moved, so no breaks are rebuilt.
            var line = ((HistogramClassLine)sender);
            if (line.Center == line.PreDragCenter)//this event fires even if the line hasn't changed at all.  Oh well.  Early exit.
            {
                return;
            }
            evaluateClasslinePositions((HistogramClassLine)sender, value);
        }

        private void chartHistogram_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ctrl+click adds a manual break at the cursor; a plain click does nothing here.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                this.ClassificationMethod = ClassificationMethods.ManualBreaks;
                var grid = this.ChartRoot.FindName("Classline") as Grid;

                //x = pos - plotAreaGrigoOffset / plotAreaWidth * range + minimum
                var pos = e.GetPosition(grid).X;
                // Pixel X is mapped linearly onto the Z range: with pos 150, width 300, range 40
                // and minimum 10, the value is 0.5 * 40 + 10 = 30.
                var distFromPlotEdge = pos / this.PlotArea.ActualWidth;
                var currentValue = distFromPlotEdge * this.CurrentRasterStore.ZStatistics.Range + this.CurrentRasterStore.ZStatistics.Minimum;

                var breaks = new List<double>(this.ClassBreaks.ToArray()) { currentValue };
                breaks.Sort();
                // The new value's rank among the sorted breaks becomes the child index, so the new
                // line sits among the grid children in value order, provided those children
                // already follow ClassBreaks order.
                var i = breaks.IndexOf(currentValue);
                var histogramClassLine = new HistogramClassLine(currentValue);
                grid.Children.Insert(i, histogramClassLine);
                histogramClassLine.ClassLineChangedEvent += histogramClassLine_ClassLineChangedEvent;
                // Center is set from the same pixel X used to compute the value, so the line
                // appears exactly under the cursor.
                histogramClassLine.Center = e.GetPosition(grid).X;
                histogramClassLine.UpdateLayout();
                // This replaces the whole collection instead of adding to it, so bindings and
                // PropertyChanged see one change. ClassBreaks is not in the classify switch, so
                // zones are rebuilt here directly.
                this.ClassBreaks = new ObservableCollection<double>(breaks);
                this.PrescriptionInfo = ImportExportLib.Shapefile_Prescription_Export.CreateZones(this.CurrentRasterStore, ClassBreaks);
            }
        }

        private void chartHistogram_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+Alt moves the line below the cursor on wheel up and the line above it on wheel
            // down; Ctrl alone does the reverse pairing further down.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    // A Delta of 0 matches neither branch, so nothing moves.
                    if (e.Delta >= 1)
                    {
                        var grid = this.ChartRoot.FindName("Classline") as Grid;

                        //x = pos - plotAreaGrigoOffset / plotAreaWidth * range + minimum
                        var pos = e.GetPosition(grid).X;                        
                        var distFromPlotEdge = pos / this.PlotArea.ActualWidth;
                        var currentValue = distFromPlotEdge * this.CurrentRasterStore.ZStatistics.Range + this.CurrentRasterStore.ZStatistics.Minimum;
                        this.IncreaseLowerClassBoundary(currentValue);
                    }
                    else
                    {
                        if (e.Delta <= -1)//e.Delta is 120 per mouse wheel click
                        {
                            var grid = this.ChartRoot.FindName("Classline") as Grid;

                            //x = pos - plotAreaGrigoOffset / plotAreaWidth * range + minimum
                            var pos = e.GetPosition(grid).X;
                            var distFromPlotEdge = pos / this.PlotArea.ActualWidth;
                            var currentValue = distFromPlotEdge * this.CurrentRasterStore.ZStatistics.Range + this.CurrentRasterStore.ZStatistics.Minimum;
                            this.DecreaseUpperClassBoundary(currentValue);
                        }
                    }
                    // Without this return, the Ctrl-only block below would also match, because
                    // Ctrl is still held, and would move a second line.
                    return;
                }
            }

            // Ctrl alone: wheel up pushes the nearest line at or above the cursor to the right,
            // and wheel down pushes the nearest line at or below it to the left.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (e.Delta >= 1)
                {
                    var grid = this.ChartRoot.FindName("Classline") as Grid;

                    //x = pos - plotAreaGrigoOffset / plotAreaWidth * range + minimum
                    var pos = e.GetPosition(grid).X;
                    var distFromPlotEdge = pos / this.PlotArea.ActualWidth;
                    var currentValue = distFromPlotEdge * this.CurrentRasterStore.ZStatistics.Range + this.CurrentRasterStore.ZStatistics.Minimum;
                    this.IncreaseUpperClassBoundary(currentValue);
                }
                else
                {
                    if (e.Delta <= -1)//e.Delta is 120 per mouse wheel click
                    {
                        var grid = this.ChartRoot.FindName("Classline") as Grid;

                        //x = pos - plotAreaGrigoOffset / plotAreaWidth * range + minimum
                        var pos = e.GetPosition(grid).X;
                        var distFromPlotEdge = pos / this.PlotArea.ActualWidth;
                        var currentValue = distFromPlotEdge * this.CurrentRasterStore.ZStatistics.Range + this.CurrentRasterStore.ZStatistics.Minimum;
                        this.DecreaseLowerClassBoundary(currentValue);
                    }
                }
            }


        }

        protected Grid PlotArea
        {
            get { return ChartRoot.FindName("PlotArea") as Grid; }
        }

        protected Grid Crosshair
        {
            get { return ChartRoot.FindName("Crosshair") as Grid; }
        }

        /// <summary>
        /// The chart's first visual child is its template root, where the named parts PlotArea,
        /// Crosshair and Classline are looked up; it is null until the chart has a visual child,
        /// and setClasslines checks for that.
        /// </summary>
        protected Grid ChartRoot
        {
            get 
            {
                if (VisualTreeHelper.GetChildrenCount(chartHistogram) > 0)
                {
                    return VisualTreeHelper.GetChild(chartHistogram, 0) as Grid;
                }
                return null;
            }
        }

        private void crosshairContainer_MouseMove(object sender, MouseEventArgs e)
        {
            // Without histogram data there is nothing to point at, so the crosshair is not
            // updated.
            if (this.histogramColumnSeries.ItemsSource == null)
            {
                return;
            }

            Point position = e.GetPosition(Crosshair);
            var coords = getPlotAreaCoordinates(position);
            // The crosshair is bound to the raw pixel position, not to the converted coordinates.
            Crosshair.DataContext =  position;            
        }

        private void crosshairContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            setCrossHairVisibility(true);
        }
        private void crosshairContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            setCrossHairVisibility(false);
        }

        private void setCrossHairVisibility(bool visible)
        {
            Crosshair.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The mouse cursor is hidden while the crosshair is shown, so only one pointer is
            // visible over the plot.
            ChartRoot.Cursor = visible ? Cursors.None : Cursors.Arrow;
        }

        private void button_OkClick(object sender, RoutedEventArgs e)
        {

            // The dialog offers the exporter's own extension and filter plus an all-files option,
            // and asks before overwriting.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = ImportExportLib.Shapefile_Prescription_Export.DefaultExtension,
                Filter = ImportExportLib.Shapefile_Prescription_Export.DefaultFileDialogFilter + "|All files (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            bool? result = dlg.ShowDialog(this);

            // Cancelling the save dialog leaves this window open with all settings unchanged.
            if (result == true)
            {
                string filename = dlg.FileName;

                // The zones exported are the ones last computed into PrescriptionInfo; small-zone
                // removal is passed as settings to the exporter.
                var export = new Shapefile_Prescription_Export { Zones = this.PrescriptionInfo.ToList(), removeSmallZones = this.RemoveSmallZones, minimumZoneSize = this.MinimumZoneSize };

                bool success = export.Export(filename, new MapLib.RasterStoreFast[] { this.CurrentRasterStore }, null, null, null, null, this.CurrentRasterStore.UTMZone, this.CurrentRasterStore.UTMNS, progressChangedEventHandler: _busyStatus?.ProgressChangedEventHandler);

                // A warning takes precedence over an error and a false result; in any of these
                // three cases the window stays open so the user can adjust and retry.
                if (!string.IsNullOrEmpty(export.Warning))
                {
                    MessageBoxHelper.Show("Warning: " + export.Warning);
                }
                else if (!string.IsNullOrEmpty(export.Error))
                {
                    MessageBoxHelper.Show("Error: " + export.Error);
                }
                else if (!success)
                {
                    MessageBoxHelper.Show("An unknown error occurred during export");
                }
                else
                {
                    // Settings are cached only on a clean export, so a failed or warned attempt
                    // does not overwrite cached values.
                    CacheUtil.CacheValues(this);
                                        
                    DialogBoxHelper.OpenExportedFileOrFolder(filename);

                    this.DialogResult = true;
                    this.Close();
                }
            }
        }


        private KeyValuePair<double, double> getPlotAreaCoordinates(Point position)
        {
            // Pixel Y grows downward while the axis grows upward, so the value is read at height
            // minus Y: on a 200-pixel-high plot, Y = 50 is read 150 pixels up the axis.
            var x = ((IRangeAxis)this.ChartYAxis).GetValueAtPosition(new System.Windows.Controls.DataVisualization.UnitValue(PlotArea.ActualHeight - position.Y, System.Windows.Controls.DataVisualization.Unit.Pixels));

            // X uses the same linear mapping as the click handlers; Y is the axis value from
            // above.
            return new KeyValuePair<double, double>(this.CurrentRasterStore.ZStatistics.Minimum + this.CurrentRasterStore.ZStatistics.Range * (position.X / PlotArea.ActualWidth), (double)x);
        }

        /// <summary>
        /// Picks the lowest line whose value is at or above the cursor value and moves it right by
        /// 1% of the plot width, for example 4 pixels on a 400-pixel plot, clamped to the right
        /// edge.
        /// </summary>
        public void IncreaseUpperClassBoundary(double currentValue)
        {
            var grid = this.ChartRoot.FindName("Classline") as Grid;

            var item = grid.Children.OfType<HistogramClassLine>().Where(i => i.Value >= currentValue).OrderBy(i => i.Value).FirstOrDefault();
            if (item != null)
            {
                // PreDragCenter must hold the old position so evaluateClasslinePositions can tell
                // which other lines the move crossed.
                item.PreDragCenter = item.Center;
                item.Center += PlotArea.ActualWidth * 0.01;
                if (item.Center > PlotArea.ActualWidth)
                {
                    item.Center = PlotArea.ActualWidth;
                }
                // Passing the line's own, non-NaN value takes the move branch rather than the
                // removal branch.
                evaluateClasslinePositions(item, item.Value);
            }
        }

        /// <summary>
        /// Same line choice as IncreaseUpperClassBoundary, moved left by 1% of the plot width.
        /// </summary>
        public void DecreaseUpperClassBoundary(double currentValue)
        {
            var grid = this.ChartRoot.FindName("Classline") as Grid;

            var item = grid.Children.OfType<HistogramClassLine>().Where(i => i.Value >= currentValue).OrderBy(i => i.Value).FirstOrDefault();
            if (item != null)
            {
                item.PreDragCenter = item.Center;
                item.Center -= PlotArea.ActualWidth * 0.01;
                evaluateClasslinePositions(item, item.Value);
            }
        }

        /// <summary>
        /// Picks the highest line whose value is at or below the cursor value and moves it right by
        /// 1% of the plot width, clamped to the right edge.
        /// </summary>
        public void IncreaseLowerClassBoundary(double currentValue)
        {
            var grid = this.ChartRoot.FindName("Classline") as Grid;

            var item = grid.Children.OfType<HistogramClassLine>().Where(i => i.Value <= currentValue).OrderByDescending(i => i.Value).FirstOrDefault();
            if (item != null)
            {
                item.PreDragCenter = item.Center;
                item.Center += PlotArea.ActualWidth * 0.01;
                if (item.Center > PlotArea.ActualWidth)
                {
                    item.Center = PlotArea.ActualWidth;
                }
                evaluateClasslinePositions(item, item.Value);
            }
        }

        /// <summary>
        /// Same line choice as IncreaseLowerClassBoundary, moved left by 1% of the plot width and
        /// clamped at 0.
        /// </summary>
        public void DecreaseLowerClassBoundary(double currentValue)
        {
            var grid = this.ChartRoot.FindName("Classline") as Grid;

            var item = grid.Children.OfType<HistogramClassLine>().Where(i => i.Value <= currentValue).OrderByDescending(i => i.Value).FirstOrDefault();
            if (item != null)
            {
                item.PreDragCenter = item.Center;
                item.Center -= PlotArea.ActualWidth * 0.01;
                if (item.Center < 0)
                {
                    item.Center = 0;
                }
                evaluateClasslinePositions(item, item.Value);
            }
        }

        /// <summary>
        /// Rebuilds the break list from the class lines after one line moved or was deleted, drops
        /// any line the moved one jumped over, and recomputes the zones.
        /// </summary>
        private void evaluateClasslinePositions(HistogramClassLine histogramClassLine, double value)
        {
            // If this raises PropertyChanged, classify runs at once; with ManualBreaks and
            // existing breaks it only rebuilds zones from the old breaks, which the end of this
            // method then replaces.
            this.ClassificationMethod = ClassificationMethods.ManualBreaks;

            var grid = this.ChartRoot.FindName("Classline") as Grid;
            List<double> newManualBreaks = new List<double>();
            List<HistogramClassLine> linesToRemove = new List<HistogramClassLine>();

            // NaN is the signal to delete this line: its break is taken out of a copy of
            // ClassBreaks, and its element is removed from the grid after the branch.
            if (double.IsNaN(value))
            {
                var removeItem = grid.Children.OfType<HistogramClassLine>().Where(i => i == histogramClassLine).First();
                linesToRemove.Add(removeItem);
                newManualBreaks = new List<double>(this.ClassBreaks.ToArray());
                newManualBreaks.Remove(removeItem.Value);
            }
            else
            {
                foreach (var line in grid.Children.OfType<HistogramClassLine>().Select(i => i))
                {
                    // The moved line is found by equal Value, because its Value still holds the
                    // pre-move break at this point.
                    if (histogramClassLine.Value == line.Value)
                    {
                        // The new break comes from the line's pixel Center: Center 100 on a
                        // 400-pixel plot with range 40 and minimum 10 gives 100 / 400 * 40 + 10 =
                        // 20.
                        double newValue = histogramClassLine.Center / PlotArea.ActualWidth * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;
                        newManualBreaks.Add(newValue);
                        histogramClassLine.Value = newValue;
                    }
                    else
                    {
                        // Inverse mapping from value to pixels, as in setClasslines.
                        var center = PlotArea.ActualWidth * (line.Value - this.CurrentRasterStore.ZStatistics.Minimum) / this.CurrentRasterStore.ZStatistics.Range;

                        //if the sign of this line's position relative to the moved one's position, and the previous position of the moved one relative to this one is the same then keep this one
                        if (Math.Sign((center - histogramClassLine.PreDragCenter)) == Math.Sign((center - histogramClassLine.Center)))
                        {
                            newManualBreaks.Add(line.Value);
                        }
                        else //otherwise it has crossed over the boundary and we will remove it
                        {
                            // Example: another line at 120 pixels while the moved line goes from
                            // 100 to 130 gives signs +1 and -1, so it is dropped; a line exactly
                            // at the new center gets sign 0 and is dropped too.
                            var removeItem = grid.Children.OfType<HistogramClassLine>().Where(i => i.Value == line.Value).First();
                            linesToRemove.Add(removeItem);
                        }
                    }
                }
            }


            // Removal is deferred until after the loop so Children is not changed while it is
            // being enumerated.
            foreach (var line in linesToRemove)
            {
                grid.Children.Remove(line);
            }

            // ClassBreaks and PrescriptionInfo are replaced together so the zones always match the
            // lines.
            this.ClassBreaks = new ObservableCollection<double>(newManualBreaks);
            this.PrescriptionInfo = ImportExportLib.Shapefile_Prescription_Export.CreateZones(this.CurrentRasterStore, ClassBreaks);
        }

        /// <summary>
        /// Clears the Classline grid and creates one line per break, in ClassBreaks order, so
        /// earlier children and their handlers are discarded on every redraw.
        /// </summary>
        private void setClasslines()
        {
            if (this.ChartRoot != null)
            {
                var grid = this.ChartRoot.FindName("Classline") as Grid;
                grid.Children.Clear();
                foreach (var classBreak in this.ClassBreaks)
                {
                    var histogramClassLine = new HistogramClassLine(classBreak);
                    grid.Children.Add(histogramClassLine);
                    histogramClassLine.ClassLineChangedEvent += histogramClassLine_ClassLineChangedEvent;
                    // Value-to-pixel mapping: break 30 with minimum 10, range 40 and width 400
                    // gives 400 * 20 / 40 = 200.
                    histogramClassLine.Center = this.PlotArea.ActualWidth * (classBreak - this.CurrentRasterStore.ZStatistics.Minimum) / this.CurrentRasterStore.ZStatistics.Range;
                    histogramClassLine.UpdateLayout();
                }
    }
        }

        /// <summary>
        /// The zones built from ClassBreaks; button_OkClick exports this list.
        /// </summary>
        public ObservableCollection<Shapefile_Prescription_Export.ZoneInfo> PrescriptionInfo
        {
            get { return (ObservableCollection<Shapefile_Prescription_Export.ZoneInfo>)GetValue(PrescriptionInfoListProperty); }
            set { SetValue(PrescriptionInfoListProperty, value); }
        }
        public static readonly DependencyProperty PrescriptionInfoListProperty = DependencyProperty.Register("PrescriptionInfo", typeof(ObservableCollection<Shapefile_Prescription_Export.ZoneInfo>), typeof(WindowClassify),
                                                                       new PropertyMetadata(null, new PropertyChangedCallback(prescriptionInfoList_PropertyChanged)));

        private static void prescriptionInfoList_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            // Lines are built only on the first assignment of PrescriptionInfo, once the chart
            // exists. Later redraws come from chartHistogram_SizeChanged, from classify when it
            // recomputes breaks, or from direct edits of the Classline grid.
            if (e.OldValue == null)//if this is the first time through.
            {
                ((WindowClassify)dobj).setClasslines();
            }
        }
        

        /// <summary>
        /// The histogram bins computed once in the constructor.
        /// </summary>
        public ObservableCollection<HistogramBin> Bins
        {
            get { return (ObservableCollection<HistogramBin>)GetValue(BinsProperty); }
            set { SetValue(BinsProperty, value); }
        }
        public static readonly DependencyProperty BinsProperty = DependencyProperty.Register("Bins", typeof(ObservableCollection<HistogramBin>), typeof(WindowClassify));

        public bool AutoApplyChanges
        {
            get { return (bool)GetValue(AutoApplyChangesProperty); }
            set { SetValue(AutoApplyChangesProperty, value); }
        }

        public static readonly DependencyProperty AutoApplyChangesProperty = DependencyProperty.Register("AutoApplyChanges", typeof(bool), typeof(WindowClassify), new UIPropertyMetadata(false));


        /// <summary>
        /// The raster the window classifies and exports; the constructor stores the result of
        /// raster.Clone() here.
        /// </summary>
        public MapLib.RasterStoreFast CurrentRasterStore
        {
            get { return (MapLib.RasterStoreFast)GetValue(CurrentRasterStoreProperty); }
            set { SetValue(CurrentRasterStoreProperty, value); }
        }
        public static readonly DependencyProperty CurrentRasterStoreProperty = DependencyProperty.Register("CurrentRasterStore", typeof(MapLib.RasterStoreFast), typeof(WindowClassify));

        private void classify()
        {
            // Breaks are recomputed unless the user is in ManualBreaks with at least one break, so
            // switching to ManualBreaks keeps the lines already shown; with no breaks at all the
            // method is still asked for breaks.
            if (ClassificationMethod != ClassificationMethods.ManualBreaks || ClassBreaks == null || !ClassBreaks.Any())
            {
                var breaks = ImportExportLib.Shapefile_Prescription_Export.FindClassBreaks(CurrentRasterStore, ClassificationMethod, IntervalForStdDev, NumClassesForEqualInterval, NumClassesForEqualArea);
                ClassBreaks = breaks.ToObservable();
                setClasslines();
            }
            // Zones are rebuilt on every call, even when the manual breaks are kept.
            this.PrescriptionInfo = ImportExportLib.Shapefile_Prescription_Export.CreateZones(this.CurrentRasterStore, ClassBreaks);
        }
    }
}
