using CommonLib.HelperCode;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// The batter at one end of a profile: from the end node the design rises at the Cut angle
    /// where the ground is higher, or falls at the Fill angle where it is lower (degrees from
    /// level, their size counts), until it meets the ground, but runs at least MinLength metres.
    /// </summary>
    public class SweepBatter : NotifyPropertyChanged
    {
        private double _cut = 45;
        private double _fill = 45;
        private double _minLength;

        public double Cut
        {
            get { return _cut; }
            set { setValue(ref _cut, value); }
        }

        public double Fill
        {
            get { return _fill; }
            set { setValue(ref _fill, value); }
        }

        public double MinLength
        {
            get { return _minLength; }
            set { setValue(ref _minLength, value); }
        }

        public SweepBatter Clone()
        {
            return new SweepBatter { _cut = _cut, _fill = _fill, _minLength = _minLength };
        }
    }
}
