/*
 * Holds the corners of an axis-aligned rectangle and its outline style.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// An axis-aligned rectangle between (MinX, MinY) and (MaxX, MaxY).
    /// </summary>
    public class ShapeRectangle : Shape
    {
        /// <summary>
        /// Rect built from two points orders them, so a MinX above MaxX still gives a valid box.
        /// </summary>
        public override Rect BoundingBox => new Rect(new Point(MinX, MinY), new Point(MaxX, MaxY));

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public Color LineColor { get; set; } = Colors.Black;
        public double LineWidth { get; set; } = 1;
        public DashStyle Dash { get; set; } = DashStyles.Solid;
    }
}
