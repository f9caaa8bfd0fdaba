using System.Windows;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A point of a cross-section profile: X is the offset from the sweep line (negative to its
    /// left), EffectiveY the height relative to the line, in metres.
    /// </summary>
    public class SweepNode : NotifyPropertyChanged
    {
        private double _x;
        private double _y;
        private double _longSectionOffset;
        private ISweepCurve _curveLeft;
        private ISweepCurve _curveRight;
        private CurveLink _curveLink = CurveLink.Both;
        private NodeRule _positioning = NodeRule.Object;

        public SweepNode()
        {
        }

        public SweepNode(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public double X
        {
            get { return _x; }
            set { setValue(ref _x, value, nameof(X), nameof(Location)); }
        }

        /// <summary>
        /// The node's own height, without the long-section offset.
        /// </summary>
        public double Y
        {
            get { return _y; }
            set { setValue(ref _y, value, nameof(Y), nameof(EffectiveY), nameof(Location)); }
        }

        /// <summary>
        /// A height added to the node for the whole sweep, e.g. to sweep from a raised line.
        /// </summary>
        public double LongSectionOffset
        {
            get { return _longSectionOffset; }
            set { setValue(ref _longSectionOffset, value, nameof(LongSectionOffset), nameof(EffectiveY), nameof(Location)); }
        }

        /// <summary>
        /// The height used: Y plus the long-section offset.
        /// </summary>
        [JsonIgnore]
        public double EffectiveY
        {
            get { return _y + _longSectionOffset; }
            set { Y = value - _longSectionOffset; }
        }

        [JsonIgnore]
        public Point Location => new Point(X, EffectiveY);

        /// <summary>
        /// The curve to the node on the left.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public ISweepCurve CurveLeft
        {
            get { return _curveLeft; }
            set { setValue(ref _curveLeft, value); }
        }

        /// <summary>
        /// The curve to the node on the right.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public ISweepCurve CurveRight
        {
            get { return _curveRight; }
            set { setValue(ref _curveRight, value); }
        }

        public CurveLink CurveLink
        {
            get { return _curveLink; }
            set { setValue(ref _curveLink, value); }
        }

        public NodeRule Positioning
        {
            get { return _positioning; }
            set { setValue(ref _positioning, value); }
        }

        public SweepNode Clone()
        {
            return new SweepNode(_x, _y) { _longSectionOffset = _longSectionOffset, _curveLink = _curveLink, _positioning = _positioning };
        }
    }
}
