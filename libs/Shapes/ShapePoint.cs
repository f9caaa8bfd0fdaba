/*
 * Describes a point symbol by its type, pixel size, fill colour and outline. GetGeometry turns it
 * into a WPF outline around a pixel centre chosen by the caller, not around Center. Each
 * PointTypes case goes to one of three helpers: polygon for closed filled outlines, lines for
 * stroked segments, or arc for a half circle. Circle, Square and Rectangle use WPF's own
 * geometries instead.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A point symbol at a UTM Center, Size pixels across.
    /// </summary>
    public class ShapePoint : Shape
    {
        /// <summary>
        /// Center stays at (0, 0) until it is set.
        /// </summary>
        public ShapePoint(PointTypes pointType, double size, Color fillColor, int id = 0)
        {
            PointType = pointType;
            Size = size;
            FillColor = fillColor;
            Id = id;
        }


        /// <summary>The size is in pixels, so the box is only the centre.</summary>
        public override Rect BoundingBox => new Rect(Center, Center);

        public PointTypes PointType { get; set; }
        public Point Center { get; set; }

        /// <summary>
        /// Point is a struct and Center returns a copy, so X and Y rebuild the whole point rather
        /// than change one coordinate.
        /// </summary>
        public double X
        {
            get => Center.X;
            set => Center = new Point(value, Center.Y);
        }

        public double Y
        {
            get => Center.Y;
            set => Center = new Point(Center.X, value);
        }

        public double Size { get; set; }
        public Color FillColor { get; set; }
        /// <summary>
        /// A new brush is made from FillColor on every read, so it follows FillColor; changes made
        /// to a returned brush are not kept.
        /// </summary>
        public Brush FillBrush => new SolidColorBrush(FillColor);
        public Brush LineBrush { get; set; } = Brushes.Black;
        public double LineThickness { get; set; } = 0.5;

        /// <summary>
        /// The symbol's outline around a centre in pixels (y grows downward).
        /// </summary>
        public Geometry GetGeometry(Point center)
        {
            // h is half the size: for Size 12, h is 6 and most symbols reach from x - 6 to x + 6.
            double h = Size / 2;
            double x = center.X;
            double y = center.Y;
            switch (PointType)
            {
                case PointTypes.Circle:
                    return new EllipseGeometry(center, h, h);
                case PointTypes.Square:
                    return new RectangleGeometry(new Rect(x - h, y - h, Size, Size));
                case PointTypes.Rectangle:
                    // The rectangle is Size wide and h high, centred on the point: Size 12 gives a
                    // 12 by 6 box from y - 3 to y + 3.
                    return new RectangleGeometry(new Rect(x - h, y - h / 2, Size, h));
                case PointTypes.Diamond:
                    return polygon(new Point(x, y - h), new Point(x + h, y), new Point(x, y + h), new Point(x - h, y));
                case PointTypes.UpTriangle:
                    // Screen y grows downward, so y - h puts the apex at the top and the base at
                    // the bottom.
                    return polygon(new Point(x, y - h), new Point(x + h, y + h), new Point(x - h, y + h));
                case PointTypes.DownTriangle:
                    return polygon(new Point(x - h, y - h), new Point(x + h, y - h), new Point(x, y + h));
                case PointTypes.LeftTriangle:
                    return polygon(new Point(x - h, y), new Point(x + h, y - h), new Point(x + h, y + h));
                case PointTypes.RightTriangle:
                    return polygon(new Point(x + h, y), new Point(x - h, y + h), new Point(x - h, y - h));
                case PointTypes.DownRightTriangle:
                    // The right angle sits at the bottom-right corner.
                    return polygon(new Point(x + h, y - h), new Point(x + h, y + h), new Point(x - h, y + h));
                case PointTypes.Star:
                    var star = new Point[10];
                    for (int i = 0; i < 10; i++)
                    {
                        // Five outer tips, the first straight up, with inner corners between them.
                        double r = i % 2 == 0 ? h : h * 0.4;
                        // Starting at -90 degrees points straight up on screen. Each step of 36
                        // degrees alternates between an outer tip at radius h and an inner corner
                        // at 0.4 h.
                        double a = -Math.PI / 2 + i * Math.PI / 5;
                        star[i] = new Point(x + r * Math.Cos(a), y + r * Math.Sin(a));
                    }
                    return polygon(star);
                case PointTypes.PlusOT:
                    // Two separate strokes, horizontal then vertical, with no fill.
                    return lines(new Point(x - h, y), new Point(x + h, y), new Point(x, y - h), new Point(x, y + h));
                case PointTypes.MinusOT:
                    return lines(new Point(x - h, y), new Point(x + h, y));
                case PointTypes.SemiCircle:
                    // Going clockwise on screen from the west point to the east point bulges
                    // upward. The vertical case runs from top to bottom through the east side.
                    return arc(new Point(x - h, y), new Point(x + h, y), h);
                case PointTypes.SemiCircle_Vertical:
                    return arc(new Point(x, y - h), new Point(x, y + h), h);
                default:
                    // Plus: a cross whose arms are a third of the size wide.
                    double t = Size / 6;
                    return polygon(
                        new Point(x - t, y - h), new Point(x + t, y - h), new Point(x + t, y - t), new Point(x + h, y - t),
                        new Point(x + h, y + t), new Point(x + t, y + t), new Point(x + t, y + h), new Point(x - t, y + h),
                        new Point(x - t, y + t), new Point(x - h, y + t), new Point(x - h, y - t), new Point(x - t, y - t));
            }
        }

        private static Geometry polygon(params Point[] points)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Filled and closed, so the last point joins back to the first.
                ctx.BeginFigure(points[0], true, true);
                // points[1..] copies the rest of the array into a new one. A single point gives an
                // empty figure.
                ctx.PolyLineTo(points[1..], true, false);
            }
            return geometry;
        }

        /// <summary>Unfilled segments, each from an even-indexed point to the next one.</summary>
        private static Geometry lines(params Point[] points)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Points are taken in pairs: four points give segments 0 to 1 and 2 to 3, and an
                // odd last point is dropped.
                for (int i = 0; i + 1 < points.Length; i += 2)
                {
                    // Each segment is its own figure, unfilled and open, so only its stroke shows.
                    ctx.BeginFigure(points[i], false, false);
                    ctx.LineTo(points[i + 1], true, false);
                }
            }
            return geometry;
        }

        /// <summary>The half circle clockwise from start to end.</summary>
        private static Geometry arc(Point start, Point end, double radius)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(start, false, false);
                // Rotation 0 and the small arc. Start and end lie 2 * radius apart, so the arc is
                // exactly half a circle.
                ctx.ArcTo(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            return geometry;
        }
    }
}
