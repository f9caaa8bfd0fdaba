using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using Shapes;

namespace MapLib
{
    /// <summary>
    /// A labelled marker point, in UTM. Position is the point with its value (an elevation) as Z;
    /// the symbol and text settings are how a point-label guide draws it.
    /// </summary>
    public class PointLabel : INotifyPropertyChanged
    {
        private XYZPoint _position;
        private string _label;
        private PointTypes _symbol = PointTypes.Plus;
        private double _symbolSize = 8;
        private Color _symbolColor = Colors.Red;
        private double _textSize = 10;
        private string _textFont = "Segoe UI";
        private double _textRotation;

        public event PropertyChangedEventHandler PropertyChanged;

        public PointLabel()
        {
        }

        public PointLabel(string label, XYZPoint position)
        {
            _label = label;
            _position = position;
        }

        [XmlIgnore]
        public XYZPoint Position
        {
            get => _position;
            set
            {
                _position = value;
                onPropertyChanged(nameof(Position));
                onPropertyChanged(nameof(Location));
                onPropertyChanged(nameof(Value));
            }
        }

        public string Label
        {
            get => _label;
            set => set(ref _label, value);
        }

        /// <summary>
        /// The point in UTM (Position without its Z).
        /// </summary>
        public Point Location
        {
            get => _position == null ? new Point() : new Point(_position.X, _position.Y);
            set
            {
                if (Location == value && _position != null)
                {
                    return;
                }
                _position = new XYZPoint(value.X, value.Y, Value);
                onPropertyChanged(nameof(Location));
                onPropertyChanged(nameof(Position));
            }
        }

        /// <summary>
        /// The point's value (Position's Z), usually the elevation there.
        /// </summary>
        public double Value
        {
            get => _position?.Z ?? 0;
            set
            {
                if (Value == value && _position != null)
                {
                    return;
                }
                var location = Location;
                _position = new XYZPoint(location.X, location.Y, value);
                onPropertyChanged(nameof(Value));
                onPropertyChanged(nameof(Position));
            }
        }

        public PointTypes Symbol
        {
            get => _symbol;
            set => set(ref _symbol, value);
        }

        /// <summary>
        /// Symbol size in points.
        /// </summary>
        public double SymbolSize
        {
            get => _symbolSize;
            set => set(ref _symbolSize, value);
        }

        public Color SymbolColor
        {
            get => _symbolColor;
            set => set(ref _symbolColor, value);
        }

        /// <summary>
        /// Label size in points.
        /// </summary>
        public double TextSize
        {
            get => _textSize;
            set => set(ref _textSize, value);
        }

        public string TextFont
        {
            get => _textFont;
            set => set(ref _textFont, value);
        }

        /// <summary>
        /// Label angle in degrees.
        /// </summary>
        public double TextRotation
        {
            get => _textRotation;
            set => set(ref _textRotation, value);
        }

        /// <summary>
        /// What the exporting layer attaches to a marker (a point guide: the symbol).
        /// </summary>
        [XmlIgnore]
        public object Tag { get; set; }

        public PointLabel Clone()
        {
            return new PointLabel
            {
                _position = _position == null ? null : new XYZPoint(_position.X, _position.Y, _position.Z),
                _label = _label,
                _symbol = _symbol,
                _symbolSize = _symbolSize,
                _symbolColor = _symbolColor,
                _textSize = _textSize,
                _textFont = _textFont,
                _textRotation = _textRotation,
                Tag = Tag
            };
        }

        /// <summary>
        /// The position, taken to be in the given UTM zone, as longitude (X), latitude (Y) and its
        /// elevation (Z); null without a position.
        /// </summary>
        public XYZPoint ToLatLonXYZ(int utmZone, string utmNs)
        {
            if (_position == null)
            {
                return null;
            }
            var lonLat = CoordsConvert.ConvertUtmToLl(_position.X, _position.Y, utmZone, utmNs);
            return new XYZPoint(lonLat.X, lonLat.Y, _position.Z) { HasZ = _position.HasZ };
        }

        private void set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            onPropertyChanged(propertyName);
        }

        private void onPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
