/*
 * Holds a closed ring's points and its style. By default it has no points, a black, solid outline
 * of width 1, and a transparent fill colour.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A closed, filled ring through Points.
    /// </summary>
    public class ShapePolygon : Shape
    {
        public override Rect BoundingBox => Bounds(Points);

        public Point[] Points { get; set; } = new Point[0];
        public Color LineColor { get; set; } = Colors.Black;
        public double LineWidth { get; set; } = 1;
        public DashStyle Dash { get; set; } = DashStyles.Solid;
        public Color FillColor { get; set; } = Colors.Transparent;
        /// <summary>
        /// No default is given, so it is null until set.
        /// </summary>
        public Brush FillBrush { get; set; }
    }
}
