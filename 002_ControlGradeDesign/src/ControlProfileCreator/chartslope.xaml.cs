/*
 * Hosts a two-series chart and exposes its data and axis ranges as properties that the control's
 * own markup binds to. Assignments go through the base class setValue. The second Y range falls
 * back to the first unless SeparateYAxes is true, so the setters of MinimumY, MaximumY and
 * SeparateYAxes also announce MinimumY2 and MaximumY2, making bindings re-read them. SeparateYAxes
 * additionally moves, shows or hides, and resizes the second axis. SetProfilePosition slides a
 * vertical marker line across the plot by reaching into the chart's template through protected
 * lookup properties, which yield null until the template has built its visual children.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.DataVisualization.Charting;

using CommonWindows.HelperCode;

namespace ControlProfileCreator
{
    /// <summary>
    /// Interaction logic for ChartSlope.xaml
    /// </summary>
    public partial class ChartSlope : NotifyableUserControl
    {
        #region Constructor

        public ChartSlope ()
            {
            InitializeComponent();
            // Making the control its own DataContext lets the markup bind to DistancesAndValues1,
            // MinimumY and the other properties by name.
            DataContext = this;
            }

        #endregion

        #region Public Properties

        /// <summary>
        /// Property DistancesAndValues1
        /// </summary>
        ObservableCollection<Point> _distancesAndValues1;
        public ObservableCollection<Point> DistancesAndValues1
            {
            get { return _distancesAndValues1; }
            set { setValue<ObservableCollection<Point>>(ref _distancesAndValues1, value); }
            }

        /// <summary>
        /// Property DistancesAndValues2
        /// </summary>
        ObservableCollection<Point> _distancesAndValues2;
        public ObservableCollection<Point> DistancesAndValues2
            {
            get { return _distancesAndValues2; }
            set { setValue<ObservableCollection<Point>>(ref _distancesAndValues2, value); }
            }

        /// <summary>
        /// Property MinimumY
        /// </summary>
        double _minimumY;
        public double MinimumY
            {
            get { return _minimumY; }
            // MinimumY2 reads this value whenever SeparateYAxes is false, so its binding is told
            // to refresh as well.
            set { setValue<double>(ref _minimumY, value); this.onPropertyChanged("MinimumY2"); }
            }

        /// <summary>
        /// Property MaximumY
        /// </summary>
        double _maximumY;
        public double MaximumY
            {
            get { return _maximumY; }
            set { setValue<double>(ref _maximumY, value); this.onPropertyChanged("MaximumY2"); }
            }

        /// <summary>
        /// Property MinimumY2
        /// </summary>
        double _minimumY2;
        public double MinimumY2
            {
            // With a shared axis the stored _minimumY2 is ignored: for example, MinimumY 0 and
            // _minimumY2 5 read back as 0 until SeparateYAxes becomes true.
            get { return SeparateYAxes ? _minimumY2 : MinimumY; }
            set { setValue<double>(ref _minimumY2, value); }
            }

        /// <summary>
        /// Property MaximumY2
        /// </summary>
        double _maximumY2;
        public double MaximumY2
            {
            get { return SeparateYAxes ? _maximumY2 : MaximumY; }
            set
                {
                setValue<double>(ref _maximumY2, value);
                this.onPropertyChanged("MaximumY2");
                }
            }

        /// <summary>
        /// Property MinimumX
        /// </summary>
        double _minimumX;
        public double MinimumX
            {
            get { return _minimumX; }
            set
                {
                setValue<double>(ref _minimumX, value);
                }
            }

        /// <summary>
        /// Property MaximumX
        /// </summary>
        double _maximumX;
        public double MaximumX
            {
            get { return _maximumX; }
            set
                {
                setValue<double>(ref _maximumX, value);
                }
            }

        /// <summary>
        /// When true the two data sets plotted on the chart will each have their own YAxis. Only used when 
        /// creating the profile of two layers. Otherwise only one data set plotted on the chart:
        /// the profile of the one layer
        /// </summary>
        bool _separateYAxes;
        /// <summary>
        /// When true the two data sets plotted on the chart will each have their own YAxis. Only used when 
        /// creating the profile of two layers. Otherwise only one data set plotted on the chart:
        /// the profile of the one layer
        /// </summary>
        public bool SeparateYAxes
            {
            get { return _separateYAxes; }
            set
                {
                setValue<bool>(ref _separateYAxes, value);

                // With separate axes, the second axis moves to the right and a NaN width lets it
                // size itself to its labels. Otherwise it is hidden and given zero width, because
                // Hidden alone would still reserve its layout space beside the first axis on the
                // left.
                if (_separateYAxes)
                    {
                    slopeAxis2.Location = AxisLocation.Right;
                    slopeAxis2.Visibility = Visibility.Visible;
                    slopeAxis2.Width = double.NaN;
                    }
                else
                    {
                    slopeAxis2.Location = AxisLocation.Left;
                    slopeAxis2.Visibility = Visibility.Hidden;
                    slopeAxis2.Width = 0.0;
                    }

                // Both Y2 getters switch their source on this flag, so their bindings must re-read
                // them after every change.
                this.onPropertyChanged("MinimumY2");
                this.onPropertyChanged("MaximumY2");
                this.onPropertyChanged("SeparateYAxes");
                }
            }


        /// <summary>
        /// Maps a distance to a pixel column by scaling the plot area's width. With ActualWidth
        /// 400, MaximumX 200 and distance 50, x = 400 * 50 / 200 = 100. MinimumX is not part of the
        /// formula, so distance 0 lands on the left edge. Nothing happens before the chart template
        /// exists, and a MaximumX of 0 gives an infinite or NaN x rather than an exception.
        /// </summary>
        public void SetProfilePosition(double distance)
            {
            if (PlotArea != null)
                {
                var x = PlotArea.ActualWidth * distance / MaximumX;
                // Giving both ends the same x keeps the line vertical; its Y ends are left
                // untouched.
                VerticalLine.X1 = x;
                VerticalLine.X2 = x;
                }
            }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Looks up the element named PlotArea from the chart's template root. It returns null if
        /// the root is not built yet, or if no element of that name is a Grid.
        /// </summary>
        protected Grid PlotArea
            {
            get
                {
                if (ChartRoot != null)
                    {
                    var plotArea = ChartRoot.FindName("PlotArea");
                    if (plotArea != null)
                        {
                        return plotArea as Grid;
                        }
                    else
                        {
                        return null;
                        }
                    }
                else
                    {
                    return null;
                    }
                }
            }
        /// <summary>
        /// Dereferences ChartRoot without a null check. SetProfilePosition reads it only after
        /// PlotArea came back non-null, which means ChartRoot existed.
        /// </summary>
        protected System.Windows.Shapes.Line VerticalLine
            {
            get
                {
                var myLine = ChartRoot.FindName("verticalLine");

                if (myLine != null)
                    {
                    return myLine as System.Windows.Shapes.Line;
                    }
                else
                    return null;
                }
            }
        protected Grid ProfilePosition
            {
            get
                {
                return ChartRoot.FindName("ProfilePosition") as Grid;
                }
            }
        /// <summary>
        /// Takes the chart's first visual child as the root Grid of its template. The chart has no
        /// visual children until its template is applied, and this returns null in that case.
        /// </summary>
        protected Grid ChartRoot
            {
            get
                {
                if (System.Windows.Media.VisualTreeHelper.GetChildrenCount((DependencyObject)chart) > 0)
                    {
                    return System.Windows.Media.VisualTreeHelper.GetChild((DependencyObject)chart, 0) as Grid;
                    }
                else
                    return null;
                }
            }

        /// <summary>
        /// Exposes the named axes from the markup to subclasses.
        /// </summary>
        protected LinearAxis YAxis
            {
            get { return slopeAxis1; }
            }

        protected LinearAxis XAxis
            {
            get { return distanceAxis1; }
            }


        #endregion
        }
    }
