/*
 * A chart whose two point series, axis limits and optional second Y axis are bindable properties
 * of the control itself, each stored through setValue. SetProfilePosition places a vertical marker
 * line across the plot at a given distance. It finds the marker and the plot area by name inside
 * the chart's template, starting from the chart's first visual child. These lookups return nothing
 * until the chart's template has been applied, so the marker can only be placed after that.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.DataVisualization.Charting;
using CommonWindows.HelperCode;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ControlProfileCreator
{
    public partial class ChartAbsolute
    {
        private ObservableCollection<Point> _distancesAndValues1;
        private ObservableCollection<Point> _distancesAndValues2;
        private double _minimumY;
        private double _maximumY;
        private double _minimumY2;
        private double _maximumY2;
        private double _minimumX;
        private double _maximumX;
        private bool _separateYAxes;
        public ChartAbsolute()
        {
            InitializeComponent();
            // Bindings in the markup resolve against this instance, so the public properties below
            // feed the chart directly.
            DataContext = this;
        }

        public ObservableCollection<Point> DistancesAndValues1
        {
            get => _distancesAndValues1;
            set => setValue(ref _distancesAndValues1, value);
        }

        public ObservableCollection<Point> DistancesAndValues2
        {
            get => _distancesAndValues2;
            set => setValue(ref _distancesAndValues2, value);
        }

        public double MinimumY
        {
            get => _minimumY;
            set => setValue(ref _minimumY, value);
        }

        public double MaximumY
        {
            get => _maximumY;
            set => setValue(ref _maximumY, value);
        }

        public double MinimumY2
        {
            // While SeparateYAxes is false the second series reports the first axis's limits, so
            // both series share one range. A value set on MinimumY2 in the meantime stays in the
            // field and returns once separate axes are turned on.
            get => SeparateYAxes ? _minimumY2 : _minimumY;
            set => setValue(ref _minimumY2, value);
        }

        public double MaximumY2
        {
            get => SeparateYAxes ? _maximumY2 : _maximumY;
            set => setValue(ref _maximumY2, value);
        }

        public double MinimumX
        {
            get => _minimumX;
            set => setValue(ref _minimumX, value);
        }

        public double MaximumX
        {
            get => _maximumX;
            set => setValue(ref _maximumX, value);
        }

        public bool SeparateYAxes
        {
            get => _separateYAxes;
            set
            {
                // The field is stored first so that the branch below and the Y2 getters see the
                // new mode.
                setValue(ref _separateYAxes, value);

                if (_separateYAxes)
                {
                    valueAxis2.Location = AxisLocation.Right;
                    valueAxis2.Visibility = Visibility.Visible;
                    // NaN restores automatic sizing for the second axis.
                    valueAxis2.Width = double.NaN;
                }
                else
                {
                    valueAxis2.Location = AxisLocation.Left;
                    valueAxis2.Visibility = Visibility.Hidden;
                    // The Hidden axis still takes layout space, so its width is forced to 0. It is
                    // set back to automatic when separate axes are turned back on.
                    valueAxis2.Width = 0;
                }

                // The Y2 getters change their source with this flag, so anything bound to them has
                // to re-read them after a toggle.
                onPropertyChanged("MinimumY2");
                onPropertyChanged("MaximumY2");
                onPropertyChanged("SeparateYAxes");
            }
        }

        /// <summary>
        /// Calculates the profiles position on the x-axis, which depends on the actual plot area width and the distance set.
        /// The y-axis does not change.
        /// </summary>
        /// <param name="distance">The current distance in meters.</param>
        public void SetProfilePosition(double distance)
        {
            // Before the template is applied the chart has no visual child, so PlotArea is null
            // and the marker is left where it is.
            if (PlotArea != null)
            {
                // The distance is scaled linearly onto the plot width. With a width of 600, a
                // MaximumX of 200 and a distance of 50, the line goes to x = 150.
                double position = (PlotArea.ActualWidth * distance) / MaximumX;

                VerticalLine.X1 = position;
                VerticalLine.X2 = position;
            }
        }

        protected Grid PlotArea
        {
            get
            {
                if (ChartRoot != null)
                {
                    object area = ChartRoot.FindName("PlotArea");

                    if (area != null)
                    {
                        return area as Grid;
                    }

                    return null;
                }

                return null;
            }
        }

        protected System.Windows.Shapes.Line VerticalLine
        {
            get
            {
                // Unlike PlotArea, this getter does not check ChartRoot, so it expects the
                // template to be applied already.
                return ChartRoot.FindName("verticalLine") as System.Windows.Shapes.Line;
            }
        }

        protected Grid ProfilePosition
        {
            get
            {
                return ChartRoot.FindName("ProfilePosition") as Grid;
            }
        }

        protected Grid ChartRoot
        {
            get
            {
                // The first visual child of the chart is the root of its template. It exists only
                // after the template has been applied.
                if (VisualTreeHelper.GetChildrenCount(chart) > 0)
                {
                    return VisualTreeHelper.GetChild(chart, 0) as Grid; // plotarea
                }

                return null;
            }
        }

        /// <summary>
        /// YAxis and XAxis give derived classes the chart's value axis and distance axis.
        /// </summary>
        protected LinearAxis YAxis
        {
            get
            {
                return valueAxis1;
            }
        }

        protected LinearAxis XAxis
        {
            get
            {
                return distanceAxis1;
            }
        }
    }
}
