// Stand-in for the WPF Toolkit charting's LineSeries.
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// A series drawn as a line through its points, optionally on its own X and Y axes.
    /// </summary>
    public class LineSeries : DataPointSeries
    {
        private Axis _independentAxis;
        private IRangeAxis _dependentRangeAxis;

        /// <summary>
        /// The series' X axis; the chart's X axis when not set.
        /// </summary>
        public Axis IndependentAxis
        {
            get => _independentAxis;
            set
            {
                replaceAxis(_independentAxis, value);
                _independentAxis = value;
            }
        }

        /// <summary>
        /// The series' Y axis; the chart's Y axis when not set.
        /// </summary>
        public IRangeAxis DependentRangeAxis
        {
            get => _dependentRangeAxis;
            set
            {
                replaceAxis(_dependentRangeAxis as Axis, value as Axis);
                _dependentRangeAxis = value;
            }
        }

        internal override Axis OwnIndependentAxis => _independentAxis;

        internal override Axis OwnDependentAxis => _dependentRangeAxis as Axis;

        protected override IEnumerator LogicalChildren
        {
            get
            {
                var children = new List<object>();
                if (_independentAxis != null)
                {
                    children.Add(_independentAxis);
                }
                if (_dependentRangeAxis != null)
                {
                    children.Add(_dependentRangeAxis);
                }
                return children.GetEnumerator();
            }
        }

        /// <summary>
        /// The series' axes are its logical children, so they take its DataContext for their
        /// bindings.
        /// </summary>
        private void replaceAxis(Axis previous, Axis axis)
        {
            if (previous != null)
            {
                RemoveLogicalChild(previous);
                previous.OwnerSeries = null;
            }
            if (axis != null)
            {
                AddLogicalChild(axis);
                axis.OwnerSeries = this;
            }
            Owner?.Invalidate();
        }
    }
}
