// Stands in for OxyPlot.Wpf's render context (the package is not served): draws what OxyPlot.Core
// lays out onto a WPF DrawingContext and measures text with WPF's fonts.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws OxyPlot's lines, polygons, rectangles, ellipses, text and images onto a WPF
    /// DrawingContext, turning OxyColor values into WPF brushes and pens and measuring text with
    /// WPF's FormattedText. An invisible color gives no brush or pen, and a thickness of zero or
    /// less gives no pen. Each OxyImage is decoded once and kept for later draws. ClipCount follows
    /// PushClip and PopClip, so those two calls must come in pairs. Built with a null
    /// DrawingContext, the context serves only MeasureText.
    /// </summary>
    internal class WpfRenderContext : RenderContextBase
    {
        private readonly DrawingContext dc;
        private readonly double pixelsPerDip;
        private readonly Dictionary<OxyImage, BitmapSource> images = new Dictionary<OxyImage, BitmapSource>();
        private int clipCount;

        /// <summary>With a null DrawingContext the context only measures text.</summary>
        public WpfRenderContext(DrawingContext dc, double pixelsPerDip = 1.0)
        {
            this.dc = dc;
            this.pixelsPerDip = pixelsPerDip;
            RendersToScreen = dc != null;
        }

        public override int ClipCount => clipCount;

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            DrawFigure(points, OxyColors.Undefined, stroke, thickness, dashArray, lineJoin, false);
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            DrawFigure(points, fill, stroke, thickness, dashArray, lineJoin, true);
        }

        public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            dc.DrawRectangle(ToBrush(fill), ToPen(stroke, thickness, null, LineJoin.Miter), new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
        }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            dc.DrawEllipse(ToBrush(fill), ToPen(stroke, thickness, null, LineJoin.Miter), new Point(rect.Center.X, rect.Center.Y), rect.Width / 2, rect.Height / 2);
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var formatted = Format(text, fontFamily, fontSize, fontWeight, ToBrush(fill) ?? Brushes.Transparent);
            double width = formatted.Width, height = formatted.Height;
            if (maxSize.HasValue)
            {
                // Text larger than maxSize is cut off at it.
                width = System.Math.Min(width, maxSize.Value.Width);
                height = System.Math.Min(height, maxSize.Value.Height);
            }

            double dx = halign == HorizontalAlignment.Center ? -width / 2 : halign == HorizontalAlignment.Right ? -width : 0;
            double dy = valign == VerticalAlignment.Middle ? -height / 2 : valign == VerticalAlignment.Bottom ? -height : 0;
            dc.PushTransform(new TranslateTransform(p.X, p.Y));
            dc.PushTransform(new RotateTransform(rotation));
            dc.PushClip(maxSize.HasValue ? new RectangleGeometry(new Rect(dx, dy, width, height)) : null);
            dc.DrawText(formatted, new Point(dx, dy));
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
            {
                return OxySize.Empty;
            }

            var formatted = Format(text, fontFamily, fontSize, fontWeight, Brushes.Black);
            return new OxySize(formatted.Width, formatted.Height);
        }

        public override void DrawImage(OxyImage source, double srcX, double srcY, double srcWidth, double srcHeight, double destX, double destY, double destWidth, double destHeight, double opacity, bool interpolate)
        {
            if (!images.TryGetValue(source, out var bitmap))
            {
                var decoder = BitmapDecoder.Create(new MemoryStream(source.GetData()), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                bitmap = decoder.Frames[0];
                images[source] = bitmap;
            }

            var part = new CroppedBitmap(bitmap, new Int32Rect((int)srcX, (int)srcY, (int)srcWidth, (int)srcHeight));
            dc.PushOpacity(opacity);
            dc.DrawImage(part, new Rect(destX, destY, destWidth, destHeight));
            dc.Pop();
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
            clipCount++;
        }

        public override void PopClip()
        {
            dc.Pop();
            clipCount--;
        }

        private void DrawFigure(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool closed)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                context.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, true);
            }

            geometry.Freeze();
            dc.DrawGeometry(closed ? ToBrush(fill) : null, ToPen(stroke, thickness, dashArray, lineJoin), geometry);
        }

        private FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
        {
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal,
                FontWeight.FromOpenTypeWeight((int)System.Math.Clamp(fontWeight, 1, 999)), FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, pixelsPerDip);
        }

        private static Brush ToBrush(OxyColor color)
        {
            return color.IsVisible() ? new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)) : null;
        }

        private static Pen ToPen(OxyColor color, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            if (!color.IsVisible() || thickness <= 0)
            {
                return null;
            }

            var pen = new Pen(ToBrush(color), thickness)
            {
                LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter
            };
            if (dashArray != null && dashArray.Length > 0)
            {
                pen.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
            }

            return pen;
        }
    }
}
