/*
 * Plots a sweep line's import/export values as a profile against distance in an OxyPlot chart and
 * marks each sweep profile's distance with a vertical line. The plot model, axes and line series
 * are built once, on first load or on the first property change that asks for a refresh. Later
 * refreshes only rebuild the points and the profile markers. The control listens to the bound
 * sweep line's nested property changes to redraw the matching part. Mouse movement over the plot
 * reports the hovered distance through DirtBalanceMarkerDistance, and axis changes are passed on
 * through XAxisChanged and YAxisChanged.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib.Design_Tools;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for ctrlInputExportProfile.xaml
    /// </summary>
    public partial class ctrlInputExportProfile
    {
        public ctrlInputExportProfile()
        {
            InitializeComponent();

            // The handler removes itself after the first Loaded, so showing the control again does
            // not rebuild the chart.
            Loaded += onLoaded;
        }

        private void onLoaded(object sender, RoutedEventArgs args)
        {
            RefreshChartModel();

            Loaded -= onLoaded;
        }

        public event EventHandler<AxisChangedEventArgs> XAxisChanged, YAxisChanged;

        public SweepLine SweepLine
        {
            get => (SweepLine)GetValue(SweepLineProperty);
            set => SetValue(SweepLineProperty, value);
        }
        public static readonly DependencyProperty SweepLineProperty = DependencyProperty.Register(nameof(SweepLine), typeof(SweepLine), typeof(ctrlInputExportProfile), new PropertyMetadata(null, OnSweepProfilePropertyChanged));
        /// <summary>
        /// The chart is refreshed before the handler is moved from the old sweep line to the new
        /// one. A null new value only clears the plotted points.
        /// </summary>
        public static void OnSweepProfilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cive = (ctrlInputExportProfile)d;
            cive.RefreshChartModel();

            if(e.NewValue is SweepLine newValue)
            {
                newValue.PropertyChangedRecursive += cive.sweepLine_PropertyChangedRecursive;
            }

            if(e.OldValue is SweepLine oldValue)
            {
                oldValue.PropertyChangedRecursive -= cive.sweepLine_PropertyChangedRecursive;
            }
        }        

        private void sweepLine_PropertyChangedRecursive(object sender, string propertyNames)
        {
            // The names are matched as substrings. ImportExportValues is tested first because a
            // full redraw also redraws the profile markers. The ".Distance" test matches only
            // nested Distance properties and redraws just the markers.
            if(propertyNames.Contains(nameof(SweepLine.ImportExportValues)))
            {
                drawProfileLine();
            }
            else if(propertyNames.Contains(".Distance"))
            {
                drawSweepProfileLines();
            }
        }

        /// <summary>
        /// Conversion function for SweepProfile.Distance field.
        /// </summary>
        [DefaultValue(null)]
        public Func<double, Contour, double> DistanceConverter { get; set; }

        public double PixelWidth
        {
            get => (double)GetValue(PixelWidthProperty);
            set => SetValue(PixelWidthProperty, value);
        }
        /// <summary>
        /// Half the spacing between plotted samples, in meters when no DistanceConverter is set.
        /// The default of 2.0 gives samples 4 apart.
        /// </summary>
        public static readonly DependencyProperty PixelWidthProperty = DependencyProperty.Register(nameof(PixelWidth), typeof(double), typeof(ctrlInputExportProfile), new PropertyMetadata(2.0));

        public PlotModel ProfileModel
        {
            get => (PlotModel)GetValue(ProfileModelProperty);
            set => SetValue(ProfileModelProperty, value);
        }
        /// <summary>
        /// Hands each new model straight to the chart element declared in the XAML, so assigning a
        /// model here is what makes it visible.
        /// </summary>
        public static readonly DependencyProperty ProfileModelProperty = DependencyProperty.Register("ProfileModel", typeof(PlotModel), typeof(ctrlInputExportProfile), new UIPropertyMetadata(null,
            (DependencyObject s, DependencyPropertyChangedEventArgs e) =>
            {
                ((ctrlInputExportProfile)s).elevationPlot.Model = (PlotModel)e.NewValue;
            }));

        public LineSeries LineSeries
        {
            get => (LineSeries)GetValue(LineSeriesProperty);
            set => SetValue(LineSeriesProperty, value);
        }
        public static readonly DependencyProperty LineSeriesProperty = DependencyProperty.Register(nameof(LineSeries), typeof(LineSeries), typeof(ctrlInputExportProfile));

        public List<Annotation> Annotations
        {
            get => (List<Annotation>)GetValue(AnnotationsProperty);
            set => SetValue(AnnotationsProperty, value);
        }
        public static readonly DependencyProperty AnnotationsProperty = DependencyProperty.Register(nameof(Annotations), typeof(List<Annotation>), typeof(ctrlInputExportProfile), new FrameworkPropertyMetadata(new List<Annotation>(), OnAnnotationsPropertyChanged));
        /// <summary>
        /// Only the difference is applied: annotations that were in the old list but not the new
        /// one are removed, and annotations that are new are added. Annotations that appear in both
        /// lists stay in place.
        /// </summary>
        public static void OnAnnotationsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cive = (ctrlInputExportProfile)d;

            // Nothing is applied while the chart model has not been built yet.
            if (cive.ProfileModel != null)
            {
                List<Annotation> oldAnnotations = e.OldValue as List<Annotation> ?? new List<Annotation>();

                List<Annotation> newAnnotations = e.NewValue as List<Annotation> ?? new List<Annotation>();

                IEnumerable<Annotation> annotationsToDelete = oldAnnotations.Except(newAnnotations),
                    annotationsToAdd = newAnnotations.Except(oldAnnotations);

                cive.ProfileModel.Annotations.RemoveAll(annotationsToDelete);
                cive.ProfileModel.Annotations.AddAll(annotationsToAdd);

                // After the axes are reset, they are zoomed around their centers by ZOOMRATE. A
                // factor below one widens the visible range slightly, which leaves a margin around
                // the data.
                cive.ProfileModel.ResetAllAxes();
                cive.ProfileModel.InvalidatePlot(false);
                cive.ProfileModel.ZoomAllAxes(ZOOMRATE);
            }
        }
        static readonly double ZOOMRATE = 0.9;

        public double DirtBalanceMarkerDistance
        {
            get => (double)GetValue(DirtBalanceMarkerDistanceProperty);
            set => SetValue(DirtBalanceMarkerDistanceProperty, value);
        }
        /// <summary>
        /// Holds the X value, in chart units, under the mouse while the pointer is over the plot.
        /// It is NaN after the pointer leaves.
        /// </summary>
        public static readonly DependencyProperty DirtBalanceMarkerDistanceProperty = DependencyProperty.Register(nameof(DirtBalanceMarkerDistance), typeof(double), typeof(ctrlInputExportProfile));

        public Contour InputContour
        {
            get => (Contour)GetValue(InputContourProperty);
            set => SetValue(InputContourProperty, value);
        }
        public static readonly DependencyProperty InputContourProperty = DependencyProperty.Register(nameof(InputContour), typeof(Contour), typeof(ctrlInputExportProfile), new PropertyMetadata(null, OnInputContourProperty));
        public static void OnInputContourProperty(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ctrlInputExportProfile)d).RefreshChartModel();
        }

        public Contour FocusContour
        {
            get => (Contour)GetValue(FocusContourProperty);
            set => SetValue(FocusContourProperty, value);
        }
        /// <summary>
        /// Has no change callback. It is only written, and is set to InputContour while the mouse
        /// moves over the plot.
        /// </summary>
        public static readonly DependencyProperty FocusContourProperty = DependencyProperty.Register(nameof(FocusContour), typeof(Contour), typeof(ctrlInputExportProfile), new PropertyMetadata((PropertyChangedCallback)null));

        public bool ShowXAxisLabel
        {
            get => (bool)GetValue(ShowXAxisLabelProperty);
            set => SetValue(ShowXAxisLabelProperty, value);
        }
        public static readonly DependencyProperty ShowXAxisLabelProperty = DependencyProperty.Register(nameof(ShowXAxisLabel), typeof(bool), typeof(ctrlInputExportProfile), new PropertyMetadata(true));

        public bool ShowYAxisLabel
        {
            get => (bool)GetValue(ShowYAxisLabelProperty);
            set => SetValue(ShowYAxisLabelProperty, value);
        }
        public static readonly DependencyProperty ShowYAxisLabelProperty = DependencyProperty.Register(nameof(ShowYAxisLabel), typeof(bool), typeof(ctrlInputExportProfile), new PropertyMetadata(true));
       
        public void RefreshChartModel()
        {
            // The model is created only once. If it already exists, only the points are redrawn.
            if (ProfileModel == null)
            {
                var profileModel = new PlotModel() { PlotMargins = new OxyThickness(0, 0, 0, 0) };

                // Both axes cross at zero and label whole numbers with the length unit
                // abbreviation. The abbreviation is read each time a label is formatted.
                LinearAxisWithZoomSync yAxis = new LinearAxisWithZoomSync
                {
                    PositionAtZeroCrossing = true,
                    TickStyle = TickStyle.Crossing,
                    AxislineStyle = LineStyle.Solid,
                    LabelFormatter = (double y) => y.ToString("N0") + Units.CurrentLengthUnitAbbreviation()
                },
                xAxis = new LinearAxisWithZoomSync
                {
                    PositionAtZeroCrossing = true,
                    TickStyle = TickStyle.Crossing,
                    AxislineStyle = LineStyle.Solid,
                    LabelFormatter = (double x) => x.ToString("N0") + Units.CurrentLengthUnitAbbreviation(),
                    Position = AxisPosition.Bottom
                };

                // Axis events are forwarded through the control's own events, so callers can
                // follow zooming and panning without reaching into the model.
                yAxis.AxisChanged += (object s, AxisChangedEventArgs e) => YAxisChanged?.Invoke(s, e);
                xAxis.AxisChanged += (object s, AxisChangedEventArgs e) => XAxisChanged?.Invoke(s, e);

                profileModel.Axes.Add(yAxis);
                profileModel.Axes.Add(xAxis);

                // With Limit 0, parts of the line above zero are drawn green and parts below zero
                // red. The unit abbreviations in the tracker text are fixed when the series is
                // built. In the format string, {2} is the point's X value and {4} is its Y value.
                TwoColorLineSeries lineSeries = new TwoColorLineSeries
                {
                    Limit = 0,
                    Color = OxyColors.Green,
                    Color2 = OxyColors.Red,
                    TrackerFormatString = "Section\nImport/Export={4:0.##}" + Units.CurrentSolidVolumeUnitAbbreviation() + "/" + Units.CurrentLengthUnitAbbreviation() + "\nDistance={2:0.##}" + Units.CurrentLengthUnitAbbreviation() + ""
                };
                // The same series instance is also captured by the mouse handler below, which uses
                // it to turn screen positions into data coordinates.
                LineSeries = lineSeries;

                profileModel.Series.Add(LineSeries);

                profileModel.MouseMove += (object s, OxyMouseEventArgs e) =>
                {
                    FocusContour = InputContour;
                    // InverseTransform maps the mouse position to data coordinates, so the marker
                    // distance is in the same units as the plotted X values.
                    DirtBalanceMarkerDistance = lineSeries.InverseTransform(e.Position).X;
                };

                profileModel.MouseLeave += (object s, OxyMouseEventArgs e) =>
                {
                    DirtBalanceMarkerDistance = double.NaN;
                };

                profileModel.Legends.Add(new OxyPlot.Legends.Legend { LegendPlacement = OxyPlot.Legends.LegendPlacement.Inside, LegendPosition = OxyPlot.Legends.LegendPosition.RightBottom });

                ProfileModel = profileModel;
            }

            // Runs on every refresh, so the points always reflect the current SweepLine,
            // PixelWidth and DistanceConverter.
            drawProfileLine();
        }

        private void drawProfileLine()
        {
            //profile line
            LineSeries.Points.Clear();

            // The points are cleared before this check, so a missing sweep line or missing values
            // leaves an empty line instead of stale data.
            if(SweepLine == null ||SweepLine.ImportExportValues == null)
            {
                return;
            }

            for (int i = 0; i < SweepLine.ImportExportValues.Length; i++)
            {
                // Sample i sits at i times twice PixelWidth. For example, with PixelWidth 2 the
                // spacing is 4, so the sample at index 3 sits at x = 12.
                double pixelWidth = PixelWidth * 2.0;
                double x = i * pixelWidth;

                // The converter receives the raw x together with InputContour, and its result is
                // used as the plotted X as it stands.
                double distance = DistanceConverter == null ? Units.Meters2ChosenLengthUnits(x) : DistanceConverter(x, InputContour);

                // Y is the sample's Total divided by the spacing in the chosen length unit, then
                // passed through the volume conversion. This gives a volume per length, as the
                // tracker text shows. For example, with meters, a Total of 8 over a spacing of 4
                // gives 2 before the volume conversion.
                double y = Units.CubicMeters2ChosenVolumeUnits(SweepLine.ImportExportValues[i].Total / Units.Meters2ChosenLengthUnits(pixelWidth));

                LineSeries.Points.Add(new DataPoint(distance, y));
            }

            // The markers are redrawn here because a full redraw can follow a change in the
            // converter or contour.
            drawSweepProfileLines();

            // Passing true makes OxyPlot re-read the series points, not just repaint them.
            ProfileModel.InvalidatePlot(true);
        }

        private void drawSweepProfileLines()
        {
            // Only annotations tagged by this method are removed, so annotations supplied through
            // the Annotations property stay on the chart.
            ProfileModel.Annotations.RemoveAll(ProfileModel.Annotations.Where(p => p.Tag?.ToString() == "PROFILEANNOTATION"));

            foreach (SweepProfile sweepProfile in SweepLine.Profiles)
            {
                double distance = sweepProfile.Distance;
                // The profile distance goes to the converter unchanged. With no converter it is
                // converted to the chosen length unit.
                double convertedDistance = DistanceConverter == null ? Units.Meters2ChosenLengthUnits(distance) : DistanceConverter(distance, InputContour);

                // Adds one vertical gold line per sweep profile, labelled with the profile's name.
                // The tag lets the next redraw find and replace these lines.
                ProfileModel.Annotations.Add(new LineAnnotation()
                {
                    X = convertedDistance,
                    Type = LineAnnotationType.Vertical,
                    Text = sweepProfile.Name,
                    Color = OxyColors.Gold,
                    Tag = "PROFILEANNOTATION"
                });
            }

            ProfileModel.InvalidatePlot(true);
        }
    }
}
