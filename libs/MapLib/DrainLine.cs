using CommonLib.HelperCode;
using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// A drain as a 3-D polyline in UTM; automatic drains also keep their unsmoothed points.
    /// </summary>
    public class DrainLine : NotifyPropertyChanged
    {
        private List<XYZPoint> _points = new List<XYZPoint>();
        private List<XYZPoint> _autoDrainRawPoints;

        public List<XYZPoint> Points
        {
            get { return _points; }
            set { setValue(ref _points, value); }
        }

        /// <summary>
        /// The drain's cell-by-cell points before smoothing, kept for drains made automatically.
        /// </summary>
        public List<XYZPoint> AutoDrainRawPoints
        {
            get { return _autoDrainRawPoints; }
            set { setValue(ref _autoDrainRawPoints, value); }
        }
    }
}
