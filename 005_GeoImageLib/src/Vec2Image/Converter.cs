using GeoImageLib.Vec2Image.DataSources;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace GeoImageLib.Vec2Image
{
    /// <summary>
    /// Draws the shapes of a data source into a bitmap. The data is scaled evenly to fit inside the
    /// margin, centred, with north (larger Y) at the top; the background is transparent.
    /// </summary>
    public class Converter
    {
        private static readonly Color DEFAULTCOLOR = Color.Black;
        private const int DEFAULTSIZE = 1;
        // Polygon interiors are filled with the outline colour at this alpha, so holes and the
        // shapes beneath stay visible.
        private const int POLYGONFILLALPHA = 64;

        private int _margin;

        /// <summary>
        /// Pixels left free on each side of the drawing.
        /// </summary>
        public void SetMargin(int margin)
        {
            if (margin < 0)
                throw new ArgumentOutOfRangeException(nameof(margin));
            _margin = margin;
        }

        /// <summary>
        /// Returns null when the size is not positive or the data source holds no coordinates.
        /// </summary>
        public Bitmap Convert(IDataSource dataSource, int width, int height)
        {
            if (dataSource == null)
                throw new ArgumentNullException(nameof(dataSource));
            if (width <= 0 || height <= 0)
                return null;

            var extent = dataSource.Extent;
            if (extent == null || extent.IsEmpty)
                return null;

            // A margin too big for the bitmap is ignored rather than leaving nothing to draw in.
            var margin = (2 * _margin < width && 2 * _margin < height) ? _margin : 0;
            var drawWidth = width - 2 * margin;
            var drawHeight = height - 2 * margin;

            // A single point or a line along one axis has no size in that direction; the other
            // decides the scale.
            double scale;
            if (extent.Width > 0 && extent.Height > 0)
                scale = Math.Min(drawWidth / extent.Width, drawHeight / extent.Height);
            else if (extent.Width > 0)
                scale = drawWidth / extent.Width;
            else if (extent.Height > 0)
                scale = drawHeight / extent.Height;
            else
                scale = 1;

            var offsetX = margin + (drawWidth - extent.Width * scale) / 2;
            var offsetY = margin + (drawHeight - extent.Height * scale) / 2;

            PointF[] toPixels(double[] part) =>
                Enumerable.Range(0, part.Length / 2)
                    .Select(i => new PointF((float)(offsetX + (part[2 * i] - extent.MinX) * scale),
                                            (float)(offsetY + (extent.MaxY - part[2 * i + 1]) * scale)))
                    .ToArray();

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                dataSource.ResetShapes();
                while (true)
                {
                    var symbol = new SymbolInfo(DEFAULTCOLOR, DEFAULTSIZE);
                    var shape = dataSource.GetNextShape(out var shapeType, ref symbol);
                    if (shape == null)
                        break;

                    var parts = shape.Where(p => p != null).Select(toPixels).ToList();
                    draw(g, parts, shapeType, symbol);
                }
            }

            return bitmap;
        }

        private static void draw(Graphics g, List<PointF[]> parts, ShapeType shapeType, SymbolInfo symbol)
        {
            var size = Math.Max(symbol.Size, 1);
            switch (shapeType)
            {
                case ShapeType.Point:
                    // Markers are never smaller than 2 px, so a size of 1 still shows.
                    var diameter = Math.Max(size, 2);
                    using (var brush = new SolidBrush(symbol.Color))
                        foreach (var p in parts.SelectMany(part => part))
                            g.FillEllipse(brush, p.X - diameter / 2f, p.Y - diameter / 2f, diameter, diameter);
                    break;

                case ShapeType.Polygon:
                case ShapeType.PolygonZ:
                    // The alternate fill rule leaves inner rings as holes.
                    using (var path = new GraphicsPath(FillMode.Alternate))
                    using (var brush = new SolidBrush(Color.FromArgb(POLYGONFILLALPHA, symbol.Color)))
                    using (var pen = new Pen(symbol.Color, size))
                    {
                        foreach (var part in parts.Where(part => part.Length >= 3))
                            path.AddPolygon(part);
                        if (path.PointCount == 0)
                            break;
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                    }
                    break;

                default:
                    using (var pen = new Pen(symbol.Color, size))
                        foreach (var part in parts.Where(part => part.Length >= 2))
                            g.DrawLines(pen, part);
                    break;
            }
        }
    }
}
