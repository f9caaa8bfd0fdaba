using System;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A line with optional arrow heads at either end. Offset moves the whole arrow that many
    /// pixels along OffsetAngle (degrees, counter-clockwise from east).
    /// </summary>
    public class ShapeArrow : Shape
    {
        /// <summary>Angle between the shaft and each side of a head, in radians (30 degrees).</summary>
        public const double DEFAULT_ARROW_HEAD_ANGLE = Math.PI / 6;

        public ShapeArrow(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash,
            bool arrowAtStart, bool arrowAtEnd, string name = null, int id = 0)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineColor = lineColor;
            LineWidth = lineWidth;
            Dash = dash;
            ArrowAtStart = arrowAtStart;
            ArrowAtEnd = arrowAtEnd;
            ShapeName = name;
            Id = id;
        }

        public override Rect BoundingBox => new Rect(StartPoint, EndPoint);

        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public Color LineColor { get; set; }
        public double LineWidth { get; set; }
        public DashStyle Dash { get; set; }
        public bool ArrowAtStart { get; set; }
        public bool ArrowAtEnd { get; set; }

        /// <summary>Length of each side of a head, in pixels.</summary>
        public double ArrowHeadSize { get; set; } = 10;

        public double Offset { get; set; }
        public double OffsetAngle { get; set; }
    }
}
