/*
 * Holds a straight line's two end points and its pen settings. The parameterless constructor keeps
 * the defaults (black, width 1, solid, flat cap), while the other constructor sets every one of
 * them.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A straight line from StartPoint to EndPoint.
    /// </summary>
    public class ShapeLine : Shape
    {
        public ShapeLine()
        {
        }

        public ShapeLine(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash,
            PenLineCap lineCap = PenLineCap.Flat, string name = null, int id = 0)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineColor = lineColor;
            LineWidth = lineWidth;
            Dash = dash;
            // The single lineCap argument sets only EndCap.
            EndCap = lineCap;
            ShapeName = name;
            Id = id;
        }

        /// <summary>
        /// Rect built from two points orders their corners, so a line drawn either way gives the
        /// same box; a horizontal line gives a box of height 0.
        /// </summary>
        public override Rect BoundingBox => new Rect(StartPoint, EndPoint);

        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public Color LineColor { get; set; } = Colors.Black;
        public double LineWidth { get; set; } = 1;
        public DashStyle Dash { get; set; } = DashStyles.Solid;
        public PenLineCap EndCap { get; set; } = PenLineCap.Flat;
    }
}
