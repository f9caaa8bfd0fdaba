// Part of the stand-in for the WPF Toolkit charting: draws a chart's series and axes.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// Fills the chart's plot area and draws, within it: grid lines, each series (a line, or
    /// columns from zero) scaled to its X and Y axes, and the first, middle and last values of each
    /// shown axis along the edge the axis is placed at. An axis without Minimum or Maximum takes
    /// the range of the data drawn on it.
    /// </summary>
    internal class ChartPlot : FrameworkElement
    {
        /// <summary>
        /// Grid lines here split the plot into five equal parts whatever the values, whereas the
        /// toolkit draws them at each axis' tick interval.
        /// </summary>
        private const int GridDivisions = 5;
        private const double LabelSize = 10;

        /// <summary>
        /// Series colors come from this fixed six-color cycle, whereas the toolkit's Chart takes
        /// them from its Palette property, which this stub does not have.
        /// </summary>
        private static readonly Color[] _palette =
        {
            Colors.Blue, Colors.Green, Colors.Red, Colors.Orange, Colors.Purple, Colors.Brown,
        };

        private readonly Chart _chart;

        public ChartPlot(Chart chart)
        {
            _chart = chart;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(0, 0);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var plotRect = new Rect(0, 0, width, height);
            dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Gray, 1), plotRect);
            dc.PushClip(new RectangleGeometry(plotRect));

            // Each series with its data and the axes it is drawn on (its own, else the chart's).
            var drawn = new List<(DataPointSeries series, List<Point> points, Axis x, Axis y)>();
            foreach (var series in _chart.Series.Where(s => s.Visibility == Visibility.Visible))
            {
                var x = series.OwnIndependentAxis ?? _chart.Axes.FirstOrDefault(a => a.Orientation == AxisOrientation.X);
                var y = series.OwnDependentAxis ?? _chart.Axes.FirstOrDefault(a => a.Orientation == AxisOrientation.Y);
                drawn.Add((series, series.GetDataPoints(), x, y));
            }

            // The range of each axis, or of each series without one.
            var ranges = new Dictionary<object, (double min, double max)>();
            (double min, double max) rangeOf(object key, Axis axis, IEnumerable<double> values)
            {
                if (key != null && ranges.TryGetValue(key, out var known))
                {
                    return known;
                }
                var range = resolveRange(axis as LinearAxis, values);
                if (key != null)
                {
                    ranges[key] = range;
                }
                return range;
            }

            for (int i = 0; i < drawn.Count; i++)
            {
                var (series, points, xAxis, yAxis) = drawn[i];
                var xRange = rangeOf(xAxis, xAxis, drawn.Where(d => d.x == xAxis && xAxis != null || d.series == series).SelectMany(d => d.points.Select(p => p.X)));
                var yRange = rangeOf(yAxis, yAxis, drawn.Where(d => d.y == yAxis && yAxis != null || d.series == series)
                    .SelectMany(d => d.points.Select(p => p.Y).Concat(d.series is ColumnSeries ? new[] { 0.0 } : new double[0])));
                storeRange(xAxis, xRange, width);
                storeRange(yAxis, yRange, height);

                if (i == 0)
                {
                    drawGridLines(dc, xAxis, yAxis, width, height);
                }

                var color = _palette[i % _palette.Length];
                // Columns of several ColumnSeries are drawn over one another at full width here,
                // whereas the toolkit sets them side by side in each category.
                if (series is ColumnSeries)
                {
                    drawColumns(dc, points, xRange, yRange, width, height, color);
                }
                else
                {
                    drawLine(dc, points, xRange, yRange, width, height, color);
                }
            }

            dc.Pop();

            var labelled = new HashSet<Axis>();
            foreach (var (_, _, xAxis, yAxis) in drawn)
            {
                if (xAxis != null && xAxis.IsShown && labelled.Add(xAxis))
                {
                    drawLabels(dc, xAxis as LinearAxis, true, width, height);
                }
                if (yAxis != null && yAxis.IsShown && labelled.Add(yAxis))
                {
                    drawLabels(dc, yAxis as LinearAxis, false, width, height);
                }
            }
        }

        private static (double min, double max) resolveRange(LinearAxis axis, IEnumerable<double> values)
        {
            var list = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            double min = list.Count > 0 ? list.Min() : 0;
            double max = list.Count > 0 ? list.Max() : 1;
            if (axis?.Minimum is double setMin && isUsable(setMin))
            {
                min = setMin;
            }
            if (axis?.Maximum is double setMax && isUsable(setMax))
            {
                max = setMax;
            }
            if (max < min)
            {
                (min, max) = (max, min);
            }
            if (max - min <= 0)
            {
                min -= 0.5;
                max += 0.5;
            }
            return (min, max);
        }

        /// <summary>
        /// A set limit of double.MaxValue or MinValue (a range of no values) is not used.
        /// </summary>
        private static bool isUsable(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) < double.MaxValue / 4;
        }

        private static void storeRange(Axis axis, (double min, double max) range, double length)
        {
            if (axis == null)
            {
                return;
            }
            axis.ActualLength = length;
            if (axis is LinearAxis linear)
            {
                linear.ActualMinimum = range.min;
                linear.ActualMaximum = range.max;
            }
        }

        private static double toX(double x, (double min, double max) range, double width)
        {
            return (x - range.min) / (range.max - range.min) * width;
        }

        private static double toY(double y, (double min, double max) range, double height)
        {
            return height - (y - range.min) / (range.max - range.min) * height;
        }

        private static void drawLine(DrawingContext dc, List<Point> points, (double, double) xRange, (double, double) yRange, double width, double height, Color color)
        {
            if (points.Count == 0)
            {
                return;
            }
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(toX(points[0].X, xRange, width), toY(points[0].Y, yRange, height)), false, false);
                context.PolyLineTo(points.Skip(1).Select(p => new Point(toX(p.X, xRange, width), toY(p.Y, yRange, height))).ToList(), true, true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(color), 1.5), geometry);
        }

        private static void drawColumns(DrawingContext dc, List<Point> points, (double, double) xRange, (double, double) yRange, double width, double height, Color color)
        {
            if (points.Count == 0)
            {
                return;
            }
            var brush = new SolidColorBrush(color);
            double columnWidth = Math.Max(1, width / points.Count * 0.8);
            double baseline = toY(0, yRange, height);
            foreach (var p in points)
            {
                double x = toX(p.X, xRange, width);
                double top = toY(p.Y, yRange, height);
                dc.DrawRectangle(brush, null, new Rect(x - columnWidth / 2, Math.Min(top, baseline), columnWidth, Math.Abs(baseline - top)));
            }
        }

        private static void drawGridLines(DrawingContext dc, Axis xAxis, Axis yAxis, double width, double height)
        {
            var pen = new Pen(Brushes.LightGray, 0.5);
            if (yAxis != null && yAxis.ShowGridLines)
            {
                for (int i = 1; i < GridDivisions; i++)
                {
                    double y = height * i / GridDivisions;
                    dc.DrawLine(pen, new Point(0, y), new Point(width, y));
                }
            }
            if (xAxis != null && xAxis.ShowGridLines)
            {
                for (int i = 1; i < GridDivisions; i++)
                {
                    double x = width * i / GridDivisions;
                    dc.DrawLine(pen, new Point(x, 0), new Point(x, height));
                }
            }
        }

        private void drawLabels(DrawingContext dc, LinearAxis axis, bool isX, double width, double height)
        {
            if (axis == null)
            {
                return;
            }
            var location = axis.Location;
            if (location == AxisLocation.Auto)
            {
                location = isX ? AxisLocation.Bottom : AxisLocation.Left;
            }
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Only three labels (minimum, middle and maximum) are drawn, inside the plot area. The
            // toolkit's LinearAxis labels each interval step on an axis placed outside the plot
            // area.
            for (int i = 0; i <= 2; i++)
            {
                double fraction = i / 2.0;
                double value = axis.ActualMinimum + fraction * (axis.ActualMaximum - axis.ActualMinimum);
                var text = new FormattedText(value.ToString("G4", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), LabelSize, Brushes.Black, pixelsPerDip);
                Point at;
                if (isX)
                {
                    double x = Math.Min(Math.Max(0, fraction * width - text.Width / 2), Math.Max(0, width - text.Width));
                    at = new Point(x, location == AxisLocation.Top ? 2 : height - text.Height - 2);
                }
                else
                {
                    double y = Math.Min(Math.Max(0, height - fraction * height - text.Height / 2), Math.Max(0, height - text.Height));
                    at = new Point(location == AxisLocation.Right ? width - text.Width - 2 : 2, y);
                }
                dc.DrawText(text, at);
            }
        }
    }
}
