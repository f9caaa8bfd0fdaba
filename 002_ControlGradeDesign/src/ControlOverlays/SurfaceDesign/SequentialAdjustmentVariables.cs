using CommonLib.HelperCode;

namespace ControlOverlays.SurfaceDesign
{
    /// <summary>
    /// Settings of the multi-fit's sequential adjustment: the fit is run Count times on its own
    /// output, each run turned by Interval degrees from StartDirection. CountCurrent is the run
    /// in progress.
    /// </summary>
    public class SequentialAdjustmentVariables : NotifyPropertyChanged
    {
        public bool IsEnabled { get { return _isEnabled; } set { setValue(ref _isEnabled, value); } }
        public int Count { get { return _count; } set { setValue(ref _count, value); } }
        public int CountCurrent { get { return _countCurrent; } set { setValue(ref _countCurrent, value); } }
        public double Interval { get { return _interval; } set { setValue(ref _interval, value); } }
        public double StartDirection { get { return _startDirection; } set { setValue(ref _startDirection, value); } }

        private bool _isEnabled;
        private int _count = 1;
        private int _countCurrent;
        private double _interval;
        private double _startDirection;
    }
}
