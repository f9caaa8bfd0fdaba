using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// An arc around Center from StartAngle clockwise to StopAngle (degrees, counter-clockwise
    /// from east), with a radius in pixels.
    /// </summary>
    public class ShapeCircleArc : Shape
    {
        public ShapeCircleArc(Point center, double radius, double startAngle, double stopAngle,
            SolidColorBrush boundaryBrush, double boundaryWidth, string name = null, int id = 0)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            StopAngle = stopAngle;
            BoundaryBrush = boundaryBrush;
            BoundaryWidth = boundaryWidth;
            ShapeName = name;
            Id = id;
        }


        /// <summary>The radius is in pixels, so the box is only the centre.</summary>
        public override Rect BoundingBox => new Rect(Center, Center);

        public Point Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double StopAngle { get; set; }
        public SolidColorBrush BoundaryBrush { get; set; }
        public Brush FillBrush { get; set; }
        public double BoundaryWidth { get; set; }
    }
}
