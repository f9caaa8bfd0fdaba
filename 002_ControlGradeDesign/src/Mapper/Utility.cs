using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using CommonLib.HelperCode;

namespace Mapper
{
    /// <summary>
    /// Geometry and label helpers for the map's overlays. Points are UTM with Y growing north;
    /// angles are in degrees, counter-clockwise from east (a compass heading h is 90 - h).
    /// </summary>
    public static class Utility
    {
        #region points and lines

        /// <summary>The point distance away from point in the direction angle.</summary>
        public static Point MovePoint(Point point, double distance, double angle)
        {
            double a = angle / 180.0 * Math.PI;
            return new Point(point.X + distance * Math.Cos(a), point.Y + distance * Math.Sin(a));
        }

        /// <summary>The same move as MovePoint, used for offsets from a line.</summary>
        public static Point OffsetPoint(Point point, double distance, double angle)
        {
            return MovePoint(point, distance, angle);
        }

        /// <summary>
        /// Moves both ends of the line distance along angle (a negative distance moves them the
        /// other way) and returns the displacement.
        /// </summary>
        public static Vector OffsetLine(Point start, Point end, double distance, double angle, out Point offsetStart, out Point offsetEnd)
        {
            offsetStart = MovePoint(start, distance, angle);
            offsetEnd = MovePoint(end, distance, angle);
            return offsetStart - start;
        }

        public static Point GetCenter(Point p1, Point p2)
        {
            return new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        }

        /// <summary>
        /// The distance from one point to another; angle is the direction from the first to the
        /// second, in [0, 360).
        /// </summary>
        public static double GetDistanceAngle(Point from, Point to, out double angle)
        {
            var v = to - from;
            angle = normalize(Math.Atan2(v.Y, v.X) * 180.0 / Math.PI);
            return v.Length;
        }

        /// <summary>
        /// The angles, in [0, 360), of the two legs at vertex that lead to previous and next,
        /// ordered so that the arc from startAngle clockwise to stopAngle is the angle between
        /// the legs (at most 180 degrees). Returns the mean of the two, which points into that
        /// angle unless the pair wraps through 0 (|startAngle - stopAngle| above 180), when it
        /// points the opposite way.
        /// </summary>
        public static double GetArcAngles(Point previous, Point vertex, Point next, out double startAngle, out double stopAngle)
        {
            GetDistanceAngle(vertex, previous, out double a0);
            GetDistanceAngle(vertex, next, out double a2);
            if (normalize(a0 - a2) <= 180)
            {
                startAngle = a0;
                stopAngle = a2;
            }
            else
            {
                startAngle = a2;
                stopAngle = a0;
            }
            return (startAngle + stopAngle) / 2;
        }

        /// <summary>
        /// The angle at which text along a line of the given direction reads left to right: the
        /// direction turned by 180 degrees where needed to fall in (-90, 90].
        /// </summary>
        public static double GetTextAngle(double angle)
        {
            double a = normalize(angle);
            if (a > 270)
            {
                return a - 360;
            }
            if (a > 90)
            {
                return a - 180;
            }
            return a;
        }

        /// <summary>
        /// The line from start to end followed by the two ends of an arrow head of the given side
        /// length: at end when atEnd is set, otherwise at start. Items 2 and 3 are the head's ends.
        /// </summary>
        public static Point[] GetArrowPoints(Point start, Point end, double headLength, bool atEnd)
        {
            var tip = atEnd ? end : start;
            var tail = atEnd ? start : end;
            var back = tail - tip;
            double a = Math.Atan2(back.Y, back.X);
            double h = Shapes.ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;
            return new[]
            {
                start,
                end,
                new Point(tip.X + headLength * Math.Cos(a + h), tip.Y + headLength * Math.Sin(a + h)),
                new Point(tip.X + headLength * Math.Cos(a - h), tip.Y + headLength * Math.Sin(a - h)),
            };
        }

        #endregion

        #region extents

        /// <summary>
        /// The extent of a circle grown by factor and widened or heightened to the width/height
        /// aspect ratio, both around the centre. Returns its south-west (minimum) corner.
        /// </summary>
        public static Point GetAdjustedExtent(Point center, double radius, double aspectRatio, double factor, out Size adjustedSize)
        {
            var extent = new Rect(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
            return adjustExtent(extent, aspectRatio, factor, out adjustedSize);
        }

        /// <summary>
        /// The extent of the points grown by factor and widened or heightened to the width/height
        /// aspect ratio, both around its centre. Returns its south-west (minimum) corner.
        /// </summary>
        public static Point GetAdjustedExtent(List<Point> points, double aspectRatio, double factor, out Size adjustedSize)
        {
            var extent = Rect.Empty;
            foreach (var p in points)
            {
                extent.Union(p);
            }
            return adjustExtent(extent, aspectRatio, factor, out adjustedSize);
        }

        private static Point adjustExtent(Rect extent, double aspectRatio, double factor, out Size adjustedSize)
        {
            double width = extent.Width * factor;
            double height = extent.Height * factor;
            if (aspectRatio > 0)
            {
                if (height * aspectRatio > width)
                {
                    width = height * aspectRatio;
                }
                else
                {
                    height = width / aspectRatio;
                }
            }
            adjustedSize = new Size(width, height);
            double cx = extent.X + extent.Width / 2;
            double cy = extent.Y + extent.Height / 2;
            return new Point(cx - width / 2, cy - height / 2);
        }

        #endregion

        #region paths

        /// <summary>A stroked line in pixel coordinates.</summary>
        public static Path CreateLinePath(Point p1, Point p2, Color color, double thickness, DashStyle dash = null, bool freeze = false)
        {
            var path = new Path
            {
                Data = new LineGeometry(p1, p2),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness
            };
            setDash(path, dash);
            return freezeParts(path, freeze);
        }

        /// <summary>A stroked line with arrow heads of side headSize, in pixel coordinates.</summary>
        public static Path CreateArrowPath(Point p1, Point p2, bool arrowAtStart, bool arrowAtEnd, double headSize,
            Color color, double thickness, DashStyle dash, bool freeze = false)
        {
            var path = new Path
            {
                Data = CreateArrowGeometry(p1, p2, arrowAtStart, arrowAtEnd, headSize, color, thickness, dash, freeze),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness
            };
            setDash(path, dash);
            return freezeParts(path, freeze);
        }

        /// <summary>
        /// The outline of a line with arrow heads of side headSize. A geometry holds no colour or
        /// pen: color, thickness and dash are for the pen the caller draws it with.
        /// </summary>
        public static Geometry CreateArrowGeometry(Point p1, Point p2, bool arrowAtStart, bool arrowAtEnd, double headSize,
            Color color, double thickness, DashStyle dash, bool freeze = false)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(p1, false, false);
                ctx.LineTo(p2, true, false);
                if (arrowAtStart)
                {
                    var head = GetArrowPoints(p1, p2, headSize, false);
                    ctx.BeginFigure(head[2], false, false);
                    ctx.LineTo(p1, true, false);
                    ctx.LineTo(head[3], true, false);
                }
                if (arrowAtEnd)
                {
                    var head = GetArrowPoints(p1, p2, headSize, true);
                    ctx.BeginFigure(head[2], false, false);
                    ctx.LineTo(p2, true, false);
                    ctx.LineTo(head[3], true, false);
                }
            }
            if (freeze)
            {
                geometry.Freeze();
            }
            return geometry;
        }

        /// <summary>
        /// A text centred on center (pixel coordinates), size pixels high and turned angle degrees
        /// counter-clockwise; a background brush fills the box behind it.
        /// </summary>
        public static FrameworkElement CreateTextPath(Point center, string text, double size, Color color, Brush background, double angle)
        {
            var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                size, new SolidColorBrush(color), 1.0);
            var origin = new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2);
            var textPath = new Path
            {
                Data = formatted.BuildGeometry(origin),
                Fill = new SolidColorBrush(color)
            };
            var rotation = new RotateTransform(-angle, center.X, center.Y);
            if (background == null)
            {
                textPath.RenderTransform = rotation;
                return textPath;
            }
            var box = new Path
            {
                Data = new RectangleGeometry(new Rect(origin, new Size(formatted.Width, formatted.Height))),
                Fill = background
            };
            var canvas = new System.Windows.Controls.Canvas { RenderTransform = rotation };
            canvas.Children.Add(box);
            canvas.Children.Add(textPath);
            return canvas;
        }

        private static void setDash(Path path, DashStyle dash)
        {
            if (dash != null && dash.Dashes != null && dash.Dashes.Count > 0)
            {
                path.StrokeDashArray = new DoubleCollection(dash.Dashes);
                path.StrokeDashOffset = dash.Offset;
            }
        }

        private static Path freezeParts(Path path, bool freeze)
        {
            if (freeze)
            {
                if (path.Data != null && path.Data.CanFreeze) path.Data.Freeze();
                if (path.Stroke != null && path.Stroke.CanFreeze) path.Stroke.Freeze();
            }
            return path;
        }

        #endregion

        #region formatting

        /// <summary>A length in metres in the chosen length unit, e.g. "12.35 m".</summary>
        public static string FormatDistance(double meters)
        {
            return meters.FormatAsChosenLengthUnits("0.##");
        }

        /// <summary>A length in metres in the chosen length unit with fixed decimals, the unit
        /// abbreviation appended when displayUnits is set.</summary>
        public static string FormatDistance(double meters, int decimalPlaces, bool displayUnits)
        {
            var text = meters.Meters2ChosenLengthUnits().ToString("F" + Math.Max(0, decimalPlaces), CultureInfo.CurrentCulture);
            return displayUnits ? text + " " + Units.CurrentLengthUnitAbbreviation() : text;
        }

        /// <summary>An area in square metres in the chosen area unit, e.g. "1.2 ha".</summary>
        public static string FormatArea(double squareMeters, int decimalPlaces)
        {
            return squareMeters.SquareMeters2ChosenAreaUnits().ToString("F" + Math.Max(0, decimalPlaces), CultureInfo.CurrentCulture)
                + " " + Units.CurrentAreaUnitAbbreviation();
        }

        /// <summary>An angle in degrees with one decimal at most, e.g. "45.5°".</summary>
        public static string FormatAngleDeg(double degrees)
        {
            return degrees.ToString("0.#", CultureInfo.CurrentCulture) + "°";
        }

        /// <summary>A value already in percent with up to decimalPlaces decimals, e.g. "1.25%".</summary>
        public static string FormatPercentage(double percent, int decimalPlaces)
        {
            var format = decimalPlaces > 0 ? "0." + new string('#', decimalPlaces) : "0";
            return percent.ToString(format, CultureInfo.CurrentCulture) + "%";
        }

        #endregion

        /// <summary>The angle brought into [0, 360).</summary>
        private static double normalize(double angle)
        {
            angle %= 360;
            return angle < 0 ? angle + 360 : angle;
        }
    }
}
