/*
 * Converts between real-world coordinates and the pixel coordinates of a view whose real rectangle
 * is rotated about its center by an up heading. The constructor finds the real center, normalizes
 * the heading and then builds the axis-aligned box around the rotated rectangle, which every later
 * conversion scales against. Real-to-pixel point conversion rotates first and then scales,
 * flipping Y because pixel Y grows downward. Pixel-to-real scales first and then rotates back by
 * the negated heading. Size conversions only scale and ignore rotation. LineToScreenPoints thins a
 * line before converting it.
 */
using CommonLib.HelperCode;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mapper.HelperCode
{
    public class CoordConverter
    {
        /// <summary>
        /// Its origin is subtracted only in PixelToReal_Point, while its size scales both
        /// directions.
        /// </summary>
        Rect _rectanglePixel;
        Size _sizePixel;

        /// <summary>
        /// Holds the size of the rotated bounding box, not of the rectangle passed to the
        /// constructor, so it grows for headings that are not multiples of 180.
        /// </summary>
        Size _sizeReal;
        double _upHeading;

        public CoordConverter(
            Rect rectPixel,
            Rect rectReal,
            double upHeading)
        {
            _rectanglePixel = rectPixel;
            _sizePixel = _rectanglePixel.Size;

            // The center has to be set before coordConverterEx runs, because the corners are
            // rotated about it.
            _centerReal = new Point(rectReal.X + (rectReal.Width / 2), rectReal.Y + (rectReal.Height / 2));
            _upHeading = AngleCalcs.NormalizeAngle0To360(upHeading);
            coordConverterEx(rectReal);
        }


        Point _centerReal;
        Point _topRight;
        Point _bottomLeft;
        Point _bottomRight;

        double _realWidth;
        double _realHeight;

        private void coordConverterEx(Rect rectReal)
        {
            // The corners are listed as (X,Y), (X,Y+H), (X+W,Y+H), (X+W,Y), and all four are
            // rotated together about the real center.
            List<Point> ptsRotated = GeoCalcs.RotatePointsAroundPoint(new()
            {
                new Point(rectReal.X,rectReal.Y),
                new Point(rectReal.X,rectReal.Y+rectReal.Height),
                new Point(rectReal.X+rectReal.Width,rectReal.Y+rectReal.Height),
                new Point(rectReal.X+rectReal.Width,rectReal.Y)
            }, _centerReal, _upHeading);

            // These four extremes form the axis-aligned box around the rotated corners. For a 10
            // wide by 20 tall rectangle turned 90 degrees, the box is 20 wide and 10 tall.
            double bottomYOfRotated = Math.Min(Math.Min(ptsRotated[0].Y, ptsRotated[3].Y), Math.Min(ptsRotated[1].Y, ptsRotated[2].Y));
            double topYOfRotated = Math.Max(Math.Max(ptsRotated[1].Y, ptsRotated[2].Y), Math.Max(ptsRotated[0].Y, ptsRotated[3].Y));
            double leftXOfRotated = Math.Min(Math.Min(ptsRotated[0].X, ptsRotated[1].X), Math.Min(ptsRotated[2].X, ptsRotated[3].X));
            double rightXOfRotated = Math.Max(Math.Max(ptsRotated[2].X, ptsRotated[3].X), Math.Max(ptsRotated[0].X, ptsRotated[1].X));

            // Only three box corners are kept. _bottomLeft is the origin that the pixel mapping
            // measures from.
            _bottomLeft = new Point(leftXOfRotated, bottomYOfRotated);
            _bottomRight = new Point(rightXOfRotated, bottomYOfRotated);
            _topRight = new Point(rightXOfRotated, topYOfRotated);

            // The box is axis-aligned, so these distances are just the X and Y extents of the box.
            _realWidth = GeoCalcs.Distance(_bottomLeft, _bottomRight);
            _realHeight = GeoCalcs.Distance(_bottomRight, _topRight);

            _sizeReal = new Size(_realWidth, _realHeight);
        }

        public Rect RealToPixel_Rect(Rect rectReal)
        {
            // Real Y increases upward, so the rectangle's top real corner (Y + Height) becomes the
            // pixel location. The size is scaled without rotation.
            var loc = new Point(rectReal.X, rectReal.Y + rectReal.Height);
            var loc2 = RealToPixel_Point(loc);
            var size = new Size(rectReal.Width, rectReal.Height);
            return new Rect(loc2, RealToPixel_Size(size));
        }


        public Point RealToPixel_Point(Point pointReal)
        {
            // Example with a heading of 0, an 800x600 pixel view and a 400x300 box whose
            // bottom-left is (1000,2000): the point (1200,2150) gives X = 800*200/400 = 400 and Y
            // = 600 - 600*150/300 = 300. Both values are truncated toward zero.
            Point pt = GeoCalcs.RotatePointAroundPoint(pointReal, _centerReal, _upHeading);
            return new Point()
            {
                X = Math.Truncate((_sizePixel.Width * (pt.X - _bottomLeft.X)) / _realWidth),
                Y = Math.Truncate(_sizePixel.Height - ((_sizePixel.Height * (pt.Y - _bottomLeft.Y)) / _realHeight))
            };
        }

        public Size RealToPixel_Size(Size szReal)
        {
            // Sizes are rounded half away from zero, so 2.5 becomes 3, whereas points are
            // truncated.
            return new Size()
            {
                Width = Math.Round((szReal.Width * _sizePixel.Width) / _sizeReal.Width, 0, MidpointRounding.AwayFromZero),
                Height = Math.Round((szReal.Height * _sizePixel.Height) / _sizeReal.Height, 0, MidpointRounding.AwayFromZero)
            };
        }

        public Rect PixelToReal_Rect(Rect rectPixel)
        {
            var loc = rectPixel.Location;
            var loc2 = PixelToReal_Point(loc);
            var size = rectPixel.Size;
            return new Rect(loc2, PixelToReal_Size(size));
        }

        public Point PixelToReal_Point(Point pointPixel)
        {
            // This undoes the scaling in RealToPixel_Point. With the example view at pixel origin
            // 0, the pixel (400,300) maps back to (1200,2150) before the reverse rotation.
            Point pt = new()
            {
                X = _bottomLeft.X + (_realWidth * (pointPixel.X - _rectanglePixel.X)) / _rectanglePixel.Width,
                Y = _bottomLeft.Y + (_realHeight * (_rectanglePixel.Height - pointPixel.Y)) / _rectanglePixel.Height
            };

            // The negated heading undoes the rotation applied in RealToPixel_Point.
            Point ptReal = GeoCalcs.RotatePointAroundPoint(pt, _centerReal, -_upHeading);
            return ptReal;
        }

        public Size PixelToReal_Size(Size szPixel)
        {
            // This is plain proportional scaling with no rounding and no rotation.
            return new Size()
            {
                Width = (szPixel.Width * _sizeReal.Width) / _sizePixel.Width,
                Height = (szPixel.Height * _sizeReal.Height) / _sizePixel.Height
            };
        }

        /// <summary>
        /// The value is cached on first read. _sizeReal and _sizePixel are only set during
        /// construction, so the cache never goes stale. For example, 400 real units over 800 pixels
        /// gives 0.5.
        /// </summary>
        double? _PixelWidthInMeters;
        public double PixelWidthInMeters
        {
            get
            {
                if (_PixelWidthInMeters == null)
                    _PixelWidthInMeters = _sizeReal.Width / _sizePixel.Width;
                return _PixelWidthInMeters.Value;
            }
        }

        /// <summary>
        /// Convert a list of UTM points into points ideal for a path.
        /// </summary>
        /// <param name="pointsUTM"></param>
        /// <returns></returns>
        public IEnumerable<Point> LineToScreenPoints(List<Point> pointsUTM)
        {
            // Points closer than half a pixel in real units are simplified away before conversion.
            // ToList produces the whole result at once.
            return Shapes2DHelper.LineSimplifier.DouglasPeuckerReductionMaybeRing(pointsUTM, (this.PixelWidthInMeters * 0.5)).Select(p => { return RealToPixel_Point(p); }).ToList();
        }

    }
}
