// Stand-in for the WPF Toolkit charting's DataPointSeries.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// A series of data points taken from the items of ItemsSource: the independent value (X) and
    /// the dependent value (Y) of each item are read through the given property paths. The chart
    /// draws it (see ChartPlot) and redraws on every change of the items.
    /// </summary>
    public abstract class DataPointSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DataPointSeries),
                new PropertyMetadata(null, onItemsSourceChanged));

        public static readonly DependencyProperty IndependentValuePathProperty =
            DependencyProperty.Register(nameof(IndependentValuePath), typeof(string), typeof(DataPointSeries),
                new PropertyMetadata(null, onPathChanged));

        public static readonly DependencyProperty DependentValuePathProperty =
            DependencyProperty.Register(nameof(DependentValuePath), typeof(string), typeof(DataPointSeries),
                new PropertyMetadata(null, onPathChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string IndependentValuePath
        {
            get => (string)GetValue(IndependentValuePathProperty);
            set => SetValue(IndependentValuePathProperty, value);
        }

        public string DependentValuePath
        {
            get => (string)GetValue(DependentValuePathProperty);
            set => SetValue(DependentValuePathProperty, value);
        }

        /// <summary>
        /// The chart the series is in.
        /// </summary>
        internal Chart Owner { get; set; }

        /// <summary>
        /// The series' own X axis, if it has one.
        /// </summary>
        internal virtual Axis OwnIndependentAxis => null;

        /// <summary>
        /// The series' own Y axis, if it has one.
        /// </summary>
        internal virtual Axis OwnDependentAxis => null;

        /// <summary>
        /// The (X, Y) of each item whose two values are numbers.
        /// </summary>
        internal List<Point> GetDataPoints()
        {
            var points = new List<Point>();
            var items = ItemsSource;
            if (items == null)
            {
                return points;
            }
            foreach (var item in items)
            {
                if (tryRead(item, IndependentValuePath, out double x) && tryRead(item, DependentValuePath, out double y))
                {
                    points.Add(new Point(x, y));
                }
            }
            return points;
        }

        /// <summary>
        /// The number at the property path (e.g. "X" or "Bin.Count") of the item; the item itself
        /// with no path.
        /// </summary>
        private static bool tryRead(object item, string path, out double value)
        {
            value = double.NaN;
            object current = item;
            if (!string.IsNullOrEmpty(path))
            {
                foreach (var name in path.Split('.'))
                {
                    if (current == null)
                    {
                        return false;
                    }
                    var property = current.GetType().GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance);
                    if (property == null)
                    {
                        return false;
                    }
                    current = property.GetValue(current);
                }
            }
            if (current is IConvertible convertible && !(current is string) && !(current is DateTime))
            {
                value = convertible.ToDouble(CultureInfo.InvariantCulture);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            return false;
        }

        private void onItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Owner?.Invalidate();
        }

        private static void onItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (DataPointSeries)d;
            if (e.OldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= series.onItemsChanged;
            }
            if (e.NewValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += series.onItemsChanged;
            }
            series.Owner?.Invalidate();
        }

        private static void onPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataPointSeries)d).Owner?.Invalidate();
        }
    }
}
