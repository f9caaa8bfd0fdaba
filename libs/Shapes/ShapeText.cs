using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A text centred on Location, Size pixels high, turned TextAngle degrees counter-clockwise
    /// and moved Offset pixels along OffsetAngle.
    /// </summary>
    public class ShapeText : Shape
    {
        public const double DEFAULT_SIZE = 12;

        public ShapeText(Point location, string text, Color textColor, string name = null, double size = DEFAULT_SIZE, int id = 0)
        {
            Location = location;
            Text = text;
            TextColor = textColor;
            ShapeName = name;
            Size = size;
            Id = id;
        }

        public ShapeText(Point location, string text, Color textColor, double fontSize)
            : this(location, text, textColor, null, fontSize)
        {
        }


        /// <summary>The text's size is in pixels, so the box is only its location.</summary>
        public override Rect BoundingBox => new Rect(Location, Location);

        public Point Location { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double Size { get; set; }
        public double TextAngle { get; set; }
        public double Offset { get; set; }
        public double OffsetAngle { get; set; }

        /// <summary>The text laid out at Size in the system font, for drawing.</summary>
        public FormattedText FormattedText => new FormattedText(Text ?? string.Empty, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            Size, new SolidColorBrush(TextColor), 1.0);
    }
}
