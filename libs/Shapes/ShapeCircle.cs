using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A circle around Center. Radius is in pixels, or in UTM metres when RadiusIsUtm is set.
    /// </summary>
    public class ShapeCircle : Shape
    {
        public ShapeCircle(Point center, double radius, SolidColorBrush fillBrush, SolidColorBrush boundaryBrush = null,
            double boundaryWidth = 1, string name = null, int id = 0)
        {
            Center = center;
            Radius = radius;
            FillBrush = fillBrush;
            BoundaryBrush = boundaryBrush ?? Brushes.Black;
            BoundaryWidth = boundaryWidth;
            ShapeName = name;
            Id = id;
        }

        public ShapeCircle(Point center, double radius, SolidColorBrush fillBrush, string name)
            : this(center, radius, fillBrush, null, 1, name)
        {
        }


        /// <summary>With a radius in pixels the box is only the centre.</summary>
        public override Rect BoundingBox => RadiusIsUtm
            ? new Rect(Center.X - Radius, Center.Y - Radius, 2 * Radius, 2 * Radius)
            : new Rect(Center, Center);

        public Point Center { get; set; }
        public double Radius { get; set; }
        public bool RadiusIsUtm { get; set; }
        public SolidColorBrush FillBrush { get; set; }
        public SolidColorBrush BoundaryBrush { get; set; }
        public double BoundaryWidth { get; set; }

        /// <summary>
        /// Points of the circle every stepDegrees, counter-clockwise from east, without repeating
        /// the first point at the end; e.g. a step of 90 gives the east, north, west and south
        /// points.
        /// </summary>
        public static IEnumerable<Point> GetCirclePoints(double stepDegrees, Point center, double radius)
        {
            int count = (int)Math.Ceiling(360.0 / stepDegrees - 1e-9);
            for (int i = 0; i < count; i++)
            {
                double a = i * stepDegrees / 180.0 * Math.PI;
                yield return new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
            }
        }
    }
}
