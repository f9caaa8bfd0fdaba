using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// An open polyline through Points.
    /// </summary>
    public class ShapePolyLine : Shape
    {
        public ShapePolyLine()
        {
        }

        /// <summary>
        /// index and labelIndex are older names of id: the first of id, index and labelIndex that
        /// is not 0 becomes the Id.
        /// </summary>
        public ShapePolyLine(Point[] points, Color lineColor, double lineWidth, DashStyle dash, PenLineCap lineCap,
            string name = null, int id = 0, int index = 0, int labelIndex = 0)
        {
            Points = points;
            LineColor = lineColor;
            LineWidth = lineWidth;
            Dash = dash;
            EndCap = lineCap;
            ShapeName = name;
            Id = id != 0 ? id : index != 0 ? index : labelIndex;
        }

        public override Rect BoundingBox => Bounds(Points);

        public Point[] Points { get; set; } = new Point[0];
        public Color LineColor { get; set; } = Colors.Black;
        public double LineWidth { get; set; } = 1;
        public DashStyle Dash { get; set; } = DashStyles.Solid;
        public PenLineCap EndCap { get; set; } = PenLineCap.Flat;
    }
}
