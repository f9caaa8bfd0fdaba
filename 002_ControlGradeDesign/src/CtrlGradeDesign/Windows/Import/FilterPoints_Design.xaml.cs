/*
 * Lets the user pick an elevation band from a list of XYZ points. The points' Z values are binned
 * into a colored histogram, and two draggable vertical lines mark the lowest and highest elevation
 * kept. generatePlot clamps MinElevation and MaxElevation to the data range, builds the bars from
 * getDividedPoints, and then calls addAbEditLine once for each limit. Dragging a handle writes its
 * limit back in meters, and the property callback runs updateVerticalAnnotation, which realigns
 * the line, handle and shading and kicks a throttled recount of PercentageSelected. Elevations are
 * held in meters and shown in the chosen length units, and apply and cancel set DialogResult to
 * true and false.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using MapLib;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace CtrlGradeDesign.Windows.Import
{
    public partial class FilterPoints_Design : WindowBase
    {
        /// <summary>
        /// Holds the line, handle and shading annotations of both limits, tagged "Min" or "Max", so
        /// updateVerticalAnnotation can find and move them; generatePlot clears it before adding
        /// new ones.
        /// </summary>
        public static readonly DependencyProperty VerticalEditlinesProperty = DependencyProperty.Register(
            "VerticalEditlines", typeof(List<Annotation>), typeof(FilterPoints_Design), new PropertyMetadata(new List<Annotation>()));

        /// <summary>
        /// One AreaSeries per non-empty bin in ascending elevation order; handle dragging clamps to
        /// its first and last entries.
        /// </summary>
        public static readonly DependencyProperty ElevationSeriesProperty = DependencyProperty.Register(
            "ElevationSeries", typeof(List<AreaSeries>), typeof(FilterPoints_Design));

        /// <summary>
        /// Lower limit in meters; every change runs updateVerticalAnnotation with the property's
        /// name, so that method knows which limit to pull back if Min ends up above Max.
        /// </summary>
        public static readonly DependencyProperty MinElevationProperty = DependencyProperty.Register(
            "MinElevation", typeof(double), typeof(FilterPoints_Design), new PropertyMetadata(0d, (d, v) => ((FilterPoints_Design)d).updateVerticalAnnotation(nameof(MinElevation))));

        /// <summary>
        /// Upper limit in meters, handled the same way as MinElevation.
        /// </summary>
        public static readonly DependencyProperty MaxElevationProperty = DependencyProperty.Register(
            "MaxElevation", typeof(double), typeof(FilterPoints_Design), new PropertyMetadata(0d, (d, v) => ((FilterPoints_Design)d).updateVerticalAnnotation(nameof(MaxElevation))));

        /// <summary>
        /// Created in the Loaded handler, so it is null until then; updateVerticalAnnotation calls
        /// Kick null-conditionally.
        /// </summary>
        private DispatcherThrottle _countingWorker = null;

        /// <summary>
        /// Rebuilds the plot only for 2 to 255 bins; other values are stored but leave the current
        /// plot as it is. Bar colors step through 255 / NumberOfBins per bar.
        /// </summary>
        public static readonly DependencyProperty NumberOfBinsProperty = DependencyProperty.Register(
            "NumberOfBins", typeof(int), typeof(FilterPoints_Design), new PropertyMetadata(30, (d, v) => { if ((int)v.NewValue is int bins && bins >= 2 && bins <= 255) { ((FilterPoints_Design)d).generatePlot(); } }));

        /// <summary>
        /// Registered under the name "originalElevationPoints", the same as its CLR property; the Z
        /// values are in meters.
        /// </summary>
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register("originalElevationPoints",
            typeof(List<XYZPoint>), typeof(FilterPoints_Design), new PropertyMetadata(null, null));

        public static readonly DependencyProperty PointsPlotProperty = DependencyProperty.Register("PointsPlot",
            typeof(PlotModel), typeof(FilterPoints_Design), new PropertyMetadata(null, null));

        /// <summary>
        /// Percentage of points whose Z lies in [MinElevation, MaxElevation], inclusive at both
        /// ends; starts at 100 and is refreshed only by the counting worker.
        /// </summary>
        public static readonly DependencyProperty PercentageSelectedProperty = DependencyProperty.Register("PercentageSelected",
            typeof(double), typeof(FilterPoints_Design), new PropertyMetadata(100.0, null));
        public FilterPoints_Design()
        {
            InitializeComponent();
            // Plot building waits for Loaded, and generatePlot dereferences
            // originalElevationPoints, so the points must be set before the window loads.
            Loaded += filterPoints_Design_Loaded;
        }
        public List<Annotation> VerticalEditlines { get => (List<Annotation>)GetValue(VerticalEditlinesProperty); set => SetValue(VerticalEditlinesProperty, value); }
        public List<AreaSeries> ElevationSeries { get => (List<AreaSeries>)GetValue(ElevationSeriesProperty); set => SetValue(ElevationSeriesProperty, value); }
        public double MinElevation {
            get => (double)GetValue(MinElevationProperty);
            set => SetValue(MinElevationProperty, value);
        }
        public double MaxElevation {
            get => (double)GetValue(MaxElevationProperty);
            set => SetValue(MaxElevationProperty, value);
        }
        public int NumberOfBins { get => (int)GetValue(NumberOfBinsProperty); set => SetValue(NumberOfBinsProperty, value); }
        public List<XYZPoint> originalElevationPoints { get => (List<XYZPoint>)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
        public PlotModel PointsPlot { get => (PlotModel)GetValue(PointsPlotProperty); set => SetValue(PointsPlotProperty, value); }
        public double PercentageSelected { get => (double)GetValue(PercentageSelectedProperty); set => SetValue(PercentageSelectedProperty, value); }
        
        private void filterPoints_Design_Loaded(object sender, RoutedEventArgs e)
        {
            // Recounting is handed to a DispatcherThrottle built with 200 as its first argument,
            // and updateVerticalAnnotation triggers it through Kick. The point list and limits are
            // dependency properties, so they are read on the UI thread; only the count runs in
            // Task.Run, and its result is assigned after the await on the UI side.
            _countingWorker = new DispatcherThrottle(200, async cancelToken =>
            {
                await DispatcherHelper.RunOnUI(async () =>
                {
                    List<XYZPoint> allPointsLocal = this.originalElevationPoints;
                    int nTotal = allPointsLocal?.Count ?? 0;
                    // With no points nothing is counted and PercentageSelected keeps its last
                    // value.
                    if (nTotal <= 0)
                        return;

                    double zMin = this.MinElevation;
                    double zMax = this.MaxElevation;

                    // Both bounds are inclusive. Example: 200 points, 50 of them with Z in [zMin,
                    // zMax], gives 50 / 200 * 100 = 25.
                    this.PercentageSelected = await System.Threading.Tasks.Task.Run(() =>
                        allPointsLocal.Count(p => p.Z >= zMin && p.Z <= zMax) / (double)nTotal * 100);
                });
            },
            true, System.Windows.Threading.DispatcherPriority.Normal);

            // generatePlot assigns PointsPlot and adds the edit lines, so updateVerticalAnnotation
            // does nothing until this call.
            generatePlot();
            this.CoerceValue(PointsPlotProperty);
        }

        /// <summary>
        /// Returns a list of tuples with the start elevation of each bin (in the chosen length units) as Item1, and the percentage of points in the bin as Item2.
        /// </summary>
        /// <param name="binRange"></param>
        /// <returns></returns>
        private List<(double, double)> getDividedPoints(out double binRange)
        {
            // Works on a copy because each bin removes its counted points from the list, which
            // leaves originalElevationPoints untouched.
            var allPoints = originalElevationPoints.ToList();
            // At least 1, so the percentage division below never divides by zero.
            var numPts = Math.Max(1, allPoints.Count());

            //ensure that the number of bins are the same regardless of the filter
            List<(double, double)> retval = new List<(double, double)>();
            var minElevation = allPoints.Min(p => p.Z);
            var maxElevation = allPoints.Max(p => p.Z);
            // binRange stays in meters, while the Item1 values are converted, so callers convert
            // binRange themselves. Example: Z from 100 to 130 with 30 bins gives binRange 1.
            binRange = (maxElevation - minElevation) / NumberOfBins; //calculates the bin range amount, and the minimum amount
            double maxValue = 0;
            for (int n = 0; n < NumberOfBins; n++)
            {
                var fromElevation = minElevation + (n * binRange);
                // The last bin has no upper bound, so the highest point, which equals maxElevation
                // and would fail the exclusive test, still gets counted. Example: bin 0 is [100,
                // 101) and bin 29 is [129, MaxValue). If all points share one Z, binRange is 0,
                // every earlier bin is empty and the last bin holds 100 percent.
                var toElevation = n == NumberOfBins - 1 ? double.MaxValue : minElevation + ((n + 1) * binRange);
                var percentInBin = ((double)allPoints.Count(p => p.Z >= fromElevation && p.Z < toElevation) / numPts) * 100.0;

                if (percentInBin > maxValue)
                    maxValue = percentInBin;

                retval.Add((Units.Meters2ChosenLengthUnits(fromElevation), percentInBin));
                // The bins do not overlap, so removing counted points only shrinks later searches;
                // percentages still divide by the original count.
                allPoints.RemoveAll(p => p.Z >= fromElevation && p.Z < toElevation); //remove the points that have already been counted

            }

            // Height floor for thin bars. Example: a tallest bin of 40% gives min(1, 2) = 1, so a
            // 0.3% bin is drawn at 1. A tallest bin of 10% gives 0.5. Empty bins stay at zero.
            var minimumDrawable = Math.Min(1, 0.05 * maxValue);
            for (int binIndex = 0; binIndex < NumberOfBins; binIndex++)
            {
                var bin = retval[binIndex];
                double fromElevation = bin.Item1;
                double percentInBin = bin.Item2;

                // Raised values are drawing heights only and no longer true percentages.
                if (0.0 < percentInBin && percentInBin < minimumDrawable)
                    retval[binIndex] = (fromElevation, minimumDrawable); //ensure the bin shows on screen
            }

            return retval;
        }

        /// <summary>
        /// Creates a barplot to show the distribution of elevations
        /// </summary>
        private void generatePlot()
        {
            double maxElevation = 0;
            double minElevation = 0;
            // With no points both data bounds stay 0.
            if (originalElevationPoints.Any())
            {
                maxElevation = originalElevationPoints.Max(p => p.Z);
                minElevation = originalElevationPoints.Min(p => p.Z);
            }

            // A MinElevation outside the data range is reset to the data minimum. MaxElevation is
            // moved first when it lies below the data minimum, because otherwise the new Min would
            // exceed Max and updateVerticalAnnotation would pull Min back down to Max.
            if ((MinElevation < minElevation || MinElevation > maxElevation))
            {
                if (MaxElevation < minElevation)
                    MaxElevation = maxElevation;

                MinElevation = minElevation;
            }

            // Max falls back to the data maximum when it is out of range or below Min. Example:
            // after the reset button, double.MinValue and double.MaxValue become the data minimum
            // and maximum.
            if (MaxElevation < minElevation || MaxElevation > maxElevation || MaxElevation < MinElevation)
            {
                MaxElevation = maxElevation;
            }


            // A new PlotModel is built below, so VerticalEditlines must hold only the annotations
            // added later; otherwise updateVerticalAnnotation would also move stale ones.
            ElevationSeries?.Clear();
            VerticalEditlines.Clear();
            List<(double elevation, double percentOfPoints)> bins = getDividedPoints(out double binRange);

            // The elevation axis runs from one bin width below the first bar's start to two widths
            // above the last bar's start, so the last bar, one width wide, leaves one width of
            // margin on each side. The percentage axis tops out 1 above the tallest bar. binRange
            // is converted from meters here.
            PlotModel model = new PlotModel
            {
                Background = OxyColors.White,
                PlotAreaBorderColor = OxyColors.Black,
                TextColor = OxyColors.Black,
            };

            //add elevation axis
            model.Axes.Add(new LinearAxis()
            {
                IsZoomEnabled = false,
                Minimum = bins.Min(p => p.elevation) - Units.Meters2ChosenLengthUnits(binRange),
                Maximum = bins.Max(p => p.elevation) + Units.Meters2ChosenLengthUnits(binRange) * 2.0,
                Position = AxisPosition.Bottom,
                AxislineColor = model.TextColor,
                TicklineColor = model.TextColor,
                StringFormat = "0.###" + Units.CurrentLengthUnitAbbreviation(),
                Title = Translation._("Elevation"),
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = OxyColors.LightGray,
            });

            //add percentage axis
            model.Axes.Add(new LinearAxis()
            {
                IsZoomEnabled = false,
                Minimum = 0,
                Maximum = bins.Max(v => v.percentOfPoints) + 1,
                Position = AxisPosition.Left,
                Angle = -90,
                AxisTitleDistance = 10,
                AxislineColor = model.TextColor,
                TicklineColor = model.TextColor,
                StringFormat = "0",
                Title = Translation._("Percentage") + "(%)",
                MajorGridlineStyle = LineStyle.Dash,
                MajorGridlineColor = OxyColors.LightGray

            });

            // Only bins with a nonzero percentage get a series, so the first and last entries are
            // the lowest and highest non-empty bars and can differ from the first and last bins.
            ElevationSeries = new List<AreaSeries>();
            ContinuousColorTables continuousColorTable = ColorTablesLib.GetContinuousColorTable(ColorSchemeSettings.Instance.SurfaceColorSchemeV2); //get the color scheme
            // A bar's color index is round(i * colorBin) + 1. Example with 30 bins: colorBin is
            // 8.5, bar 0 uses entry 1, and bar 29 uses round(246.5) = 246 (Math.Round rounds
            // halves to even) + 1 = 247.
            var colorBin = 255.0 / NumberOfBins;//gets the color bin size
            for (int i = 0; i < bins.Count; i++) //loop through every bar being created
            {
                var v = bins[i];
                if (v.percentOfPoints != 0)
                {
                    AreaSeries s = new AreaSeries
                    {
                        Color = OxyColors.Transparent,
                        LineStyle = LineStyle.None,
                        Fill = OxyColor.FromArgb(255,
                        (byte)continuousColorTable.ColorTableRed[(int)Math.Round(i * colorBin, 0) + 1],
                        (byte)continuousColorTable.ColorTableGreen[(int)Math.Round(i * colorBin, 0) + 1],
                        (byte)continuousColorTable.ColorTableBlue[(int)Math.Round(i * colorBin, 0) + 1])
                    }; //create a bar in the chart

                    //creates a box for the bar
                    s.Points.Add(new DataPoint(v.Item1, 0));
                    // Corners run bottom-left, top-left, top-right, bottom-right, and the width is
                    // one bin, so neighbouring bars touch.
                    s.Points.Add(new DataPoint(v.Item1, v.Item2));
                    s.Points.Add(new DataPoint(v.Item1 + Units.Meters2ChosenLengthUnits(binRange), v.Item2));
                    s.Points.Add(new DataPoint(v.Item1 + Units.Meters2ChosenLengthUnits(binRange), 0));
                    model.Series.Add(s); //add the bar to the plot
                    ElevationSeries.Add(s); //add the bar to the list of bars
                }

            }

            // PointsPlot must be assigned before addAbEditLine runs, because that method adds its
            // annotations to PointsPlot.
            model.ResetAllAxes();
            PointsPlot = model;

            //add the vertical move lines
            addAbEditLine(Units.Meters2ChosenLengthUnits(MinElevation), "Min");
            addAbEditLine(Units.Meters2ChosenLengthUnits(MaxElevation), "Max");
            PointsPlot.InvalidatePlot(false);
        }

        /// <summary>
        /// Adds a movable handle and line to the plot
        /// </summary>
        /// <param name="xPositionUserUnits"></param>
        private void addAbEditLine(double xPositionUserUnits, string minMaxTag)
        {
            // The path is relative, so it resolves against the process's current directory; the
            // image is read again on every call.
            OxyImage barImage = new OxyImage(File.ReadAllBytes(Path.Combine("Resources", "verticalBar.png")));
            ImageAnnotation handleAnnotation = new ImageAnnotation
            {
                X = new PlotLength(xPositionUserUnits, PlotLengthUnit.Data),
                Y = new PlotLength(0, PlotLengthUnit.Data),
                Width = new PlotLength(0.05, PlotLengthUnit.RelativeToPlotArea), //set to 5 percent
                Height = new PlotLength(100, PlotLengthUnit.RelativeToPlotArea),
                Opacity = 0.25,
                ImageSource = barImage,
            };

            bool isMinEdit = minMaxTag == "Min";
            // Shades the excluded side: everything left of the line for "Min" and everything right
            // of it for "Max". The white fill at alpha 200 dims the bars outside the band.
            RectangleAnnotation rect = new RectangleAnnotation()
            {
                MaximumX = isMinEdit ? xPositionUserUnits : double.MaxValue,
                MinimumX = isMinEdit ? double.MinValue : xPositionUserUnits,
                MinimumY = double.MinValue,
                MaximumY = double.MaxValue,
                Fill = OxyColor.FromArgb(200, 255, 255, 255),
            };

            // The local handlers below capture these, so each call gets its own drag flag and
            // pointer position, and the two handles never share drag state.
            bool isMouseDown = false;
            double newLocationX = 0;
            double newLocationY = 0;
            LineAnnotation verticalLine = new LineAnnotation
            {
                StrokeThickness = 4,
                Text = xPositionUserUnits.ToString("N2") + Units.CurrentLengthUnitAbbreviation(),
                FontSize = 25,
                Color = OxyColors.Brown,
                Type = LineAnnotationType.Vertical,
                X = xPositionUserUnits
            };

            // Mouse and touch events go to the same three handlers.
            handleAnnotation.TouchStarted += handleTouchStart;
            handleAnnotation.MouseDown += handleTouchStart;
            handleAnnotation.TouchDelta += handleDrag;
            handleAnnotation.MouseMove += handleDrag;
            handleAnnotation.TouchCompleted += handleTouchEnd;
            handleAnnotation.MouseUp += handleTouchEnd;

            // This shared "Min" or "Max" tag is how handleDrag and updateVerticalAnnotation tell
            // which limit an annotation belongs to.
            rect.Tag = handleAnnotation.Tag = verticalLine.Tag = minMaxTag;

            VerticalEditlines.AddAll(new Annotation[] { verticalLine, handleAnnotation, rect });
            // The rectangle comes first in the plot's list, so the line and handle are drawn over
            // the shading.
            PointsPlot.Annotations.AddAll(new Annotation[] { rect, verticalLine, handleAnnotation });
            PointsPlot.InvalidatePlot(false);

            //logic to handle touch start and mouse down
            void handleTouchStart(object s, OxyInputEventArgs ee)
            {
                // && binds tighter than ||, so a left-button press or any touch starts a drag;
                // other buttons only mark the event handled.
                if (ee is OxyMouseDownEventArgs mouseArgs && mouseArgs.ChangedButton == OxyMouseButton.Left || ee is OxyTouchEventArgs)
                {
                    isMouseDown = true;
                }

                // Marking the event handled keeps the plot's own input handling from processing it
                // as well.
                ee.Handled = true;
            }

            //logic to handle mouse move and touch delta
            void handleDrag(object s, OxyInputEventArgs ee)
            {
                if (isMouseDown)
                {
                    if (ee is OxyMouseEventArgs mouseArgs)
                    {
                        // InverseTransform turns the screen position into data coordinates, so X
                        // is in the chosen length units.
                        newLocationX = (((ImageAnnotation)s).InverseTransform(mouseArgs.Position)).X;
                        newLocationY = (((ImageAnnotation)s).InverseTransform(mouseArgs.Position)).Y;
                    }
                    else if (ee is OxyTouchEventArgs touchArgs)
                    {
                        newLocationX = (((ImageAnnotation)s).InverseTransform(touchArgs.Position)).X;
                        newLocationY = (((ImageAnnotation)s).InverseTransform(touchArgs.Position)).Y;
                    }

                    // Points.First() of the first bar is its bottom-left corner and Points.Last()
                    // of the last bar is its bottom-right corner, so the handle stays between the
                    // outer edges of the non-empty bars. With no bars the handle does not move.
                    if (ElevationSeries?.Any() is true)//restricts the range of movement for the image to the first and last bar in the plot
                    {
                        if ((newLocationX) < ((DataPointSeries)ElevationSeries.First()).Points.First().X)
                        {
                            newLocationX = ((DataPointSeries)ElevationSeries.First()).Points.First().X;
                        }
                        else if ((newLocationX) > ((DataPointSeries)ElevationSeries.Last()).Points.Last().X)
                        {
                            newLocationX = ((DataPointSeries)ElevationSeries.Last()).Points.Last().X;
                        }

                        handleAnnotation.X = new PlotLength(newLocationX, PlotLengthUnit.Data);
                        // Y follows the pointer only so the handle image moves with it; only X
                        // changes the filter.
                        handleAnnotation.Y = new PlotLength(newLocationY, PlotLengthUnit.Data);

                        verticalLine.X = newLocationX;
                        verticalLine.Text = verticalLine.X.ToString("N2") + Units.CurrentLengthUnitAbbreviation();

                        if (verticalLine.Tag.ToString() == "Min")
                        {
                            // Writing the limit back in meters fires the property callback, which
                            // moves the shading and kicks the recount. If this limit passes the
                            // other one, the callback snaps it to the other's value and the line
                            // follows.
                            MinElevation = Units.ChosenLengthUnits2Meters(verticalLine.X); //sets the new Max/min filter
                        }
                        else if (verticalLine.Tag.ToString() == "Max")
                        {
                            MaxElevation = Units.ChosenLengthUnits2Meters(verticalLine.X);
                        }
                    }

                }

                // Redraws on every move over a handle, even when no drag is under way.
                PointsPlot.InvalidatePlot(true);
                ee.Handled = true;
            }

            //logic for mouse move completion
            void handleTouchEnd(object s, OxyInputEventArgs ee)
            {
                // Releasing ends the drag, so later moves only redraw.
                isMouseDown = false;
                ee.Handled = true;
            }

        }

        /// <summary>
        /// Changes the position of the filter vertical lines based on if the min or max elevation value is changed
        /// </summary>
        /// <param name="sender"></param>
        private void updateVerticalAnnotation(string sender)
        {
            // Property callbacks can fire before any plot exists, for example from generatePlot's
            // clamping on its first run, and then there is nothing to move.
            if (PointsPlot == null)
                return;

            // The limit that just changed is set equal to the other one. That assignment runs this
            // method again with equal values, and that inner run does the repositioning, so this
            // call returns. Example: with Max at 120, setting Min to 125 makes Min 120.
            if (MinElevation > MaxElevation)
            {
                if (sender == nameof(MinElevation))
                {
                    MinElevation = MaxElevation;
                }
                else
                {
                    MaxElevation = MinElevation;
                }

                return;
            }

            // The list is empty while generatePlot rebuilds, because it is cleared before the new
            // edit lines are added, so limit changes during that time do not trigger a recount.
            if (VerticalEditlines.Any())
            {
                foreach (var edit in VerticalEditlines)
                {
                    if (edit is LineAnnotation line)
                    {
                        // Each annotation is placed from the current limits, converted from
                        // meters, so both limits stay consistent even when only one of them
                        // changed.
                        line.X = Units.Meters2ChosenLengthUnits(line.Tag.ToString() == "Min" ? MinElevation : MaxElevation);
                    }

                    else if (edit is ImageAnnotation image)
                    {
                        image.X = new PlotLength(Units.Meters2ChosenLengthUnits(image.Tag.ToString() == "Min" ? MinElevation : MaxElevation), PlotLengthUnit.Data);
                    }
                    else if (edit is RectangleAnnotation rect)
                    {
                        var isMin = rect.Tag.ToString() == "Min";

                        // The rectangle reaches to infinity on its outer side and ends at its
                        // limit on the inner side.
                        rect.MaximumX = isMin ?
                            Units.Meters2ChosenLengthUnits(MinElevation) : double.MaxValue;

                        rect.MinimumX = isMin ?
                            double.MinValue : Units.Meters2ChosenLengthUnits(MaxElevation);
                    }
                }

                PointsPlot.InvalidatePlot(true);
                // Starts the recount after the redraw. Before Loaded the worker is null and this
                // does nothing.
                _countingWorker?.Kick();
            }

        }

        /// <summary>
        /// Exits the dialog and sets the dialog result to false
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cancelClicked(object sender, RoutedEventArgs e)
        {
            // false tells the caller of the dialog that the choice was cancelled.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Exits the dialog and sets the dialog result to true
        /// </summary>
        /// <param name="a"></param>
        /// <param name="e"></param>
        private void apply(object a = null, RoutedEventArgs e = null)
        {
            // The parameters have default values, so the method can also be called without event
            // arguments.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// sets the min filter to min double and max filter to max double
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            // Extreme values put both limits outside the data, so generatePlot's clamping resets
            // them to the data minimum and maximum. Setting Min first keeps Min at or below Max
            // throughout.
            MinElevation = double.MinValue;
            MaxElevation = double.MaxValue;
            // Rebuilds the bars and edit lines for the full range.
            generatePlot();
        }
    }
}
