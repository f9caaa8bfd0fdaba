// Stand-in for the WPF Toolkit charting's Chart.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// A chart of series over axes. Its template names a panel "PlotArea", into which the chart
    /// puts the element that draws the series, the axes' labels and grid lines (see ChartPlot).
    /// Series and axes are logical children of the chart, so they take its DataContext.
    /// </summary>
    [ContentProperty(nameof(Series))]
    public class Chart : Control
    {
        public static readonly DependencyProperty ChartAreaStyleProperty =
            DependencyProperty.Register(nameof(ChartAreaStyle), typeof(Style), typeof(Chart));

        public static readonly DependencyProperty PlotAreaStyleProperty =
            DependencyProperty.Register(nameof(PlotAreaStyle), typeof(Style), typeof(Chart));

        private readonly ObservableCollection<DataPointSeries> _series = new ObservableCollection<DataPointSeries>();
        private readonly ObservableCollection<Axis> _axes = new ObservableCollection<Axis>();
        private ChartPlot _plot;

        public Chart()
        {
            _series.CollectionChanged += onSeriesChanged;
            _axes.CollectionChanged += onAxesChanged;
        }

        public Style ChartAreaStyle
        {
            get => (Style)GetValue(ChartAreaStyleProperty);
            set => SetValue(ChartAreaStyleProperty, value);
        }

        public Style PlotAreaStyle
        {
            get => (Style)GetValue(PlotAreaStyleProperty);
            set => SetValue(PlotAreaStyleProperty, value);
        }

        /// <summary>
        /// Only DataPointSeries can be added here, whereas the toolkit's Chart takes any ISeries in
        /// Series. This stub also has no legend and no Title.
        /// </summary>
        public Collection<DataPointSeries> Series => _series;

        /// <summary>
        /// Only Axis objects can be added here, whereas the toolkit's Chart takes any IAxis in
        /// Axes.
        /// </summary>
        public Collection<Axis> Axes => _axes;

        protected override IEnumerator LogicalChildren =>
            _series.Cast<object>().Concat(_axes).ToList().GetEnumerator();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_plot?.Parent is Panel previous)
            {
                previous.Children.Remove(_plot);
            }
            _plot = null;
            if (GetTemplateChild("PlotArea") is Panel plotArea)
            {
                _plot = new ChartPlot(this);
                plotArea.Children.Add(_plot);
            }
        }

        /// <summary>
        /// Draws the chart again.
        /// </summary>
        internal void Invalidate()
        {
            _plot?.InvalidateVisual();
        }

        private void onSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DataPointSeries series in e.OldItems)
                {
                    RemoveLogicalChild(series);
                    series.Owner = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (DataPointSeries series in e.NewItems)
                {
                    AddLogicalChild(series);
                    series.Owner = this;
                }
            }
            Invalidate();
        }

        private void onAxesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Axis axis in e.OldItems)
                {
                    RemoveLogicalChild(axis);
                    axis.OwnerChart = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (Axis axis in e.NewItems)
                {
                    AddLogicalChild(axis);
                    axis.OwnerChart = this;
                }
            }
            Invalidate();
        }
    }
}
