using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Rect helpers. A Rect holding map coordinates has X = easting or longitude and Y = northing
    /// or latitude of its south-west corner.
    /// </summary>
    public static class RectExtensions
    {
        // Points taken along each edge when a rectangle is reprojected, because its extreme
        // longitude or latitude need not lie at a corner.
        private const int EDGESAMPLES = 16;

        /// <summary>
        /// The smallest rectangle holding all of them; Rect.Empty when there are none.
        /// </summary>
        public static Rect Union(this IEnumerable<Rect> rects)
        {
            var result = Rect.Empty;
            foreach (var rect in rects)
                result.Union(rect);
            return result;
        }

        /// <summary>
        /// The longitude/latitude rectangle that holds a UTM rectangle of the given zone and
        /// hemisphere.
        /// </summary>
        public static Rect ConvertToLL(this Rect utm, int utmZone, string utmNS)
        {
            if (utm.IsEmpty)
                return Rect.Empty;
            var zoneNs = utmZone + (utmNS ?? string.Empty);
            double minLon = double.MaxValue, minLat = double.MaxValue, maxLon = double.MinValue, maxLat = double.MinValue;
            for (int i = 0; i <= EDGESAMPLES; i++)
            {
                var fraction = (double)i / EDGESAMPLES;
                var x = utm.X + fraction * utm.Width;
                var y = utm.Y + fraction * utm.Height;
                foreach (var (easting, northing) in new[] { (x, utm.Top), (x, utm.Bottom), (utm.Left, y), (utm.Right, y) })
                {
                    double lat = 0, lon = 0;
                    CoordsConvert.IUTM2LatLon(northing, easting, zoneNs, ref lat, ref lon);
                    minLon = Math.Min(minLon, lon);
                    maxLon = Math.Max(maxLon, lon);
                    minLat = Math.Min(minLat, lat);
                    maxLat = Math.Max(maxLat, lat);
                }
            }
            return new Rect(minLon, minLat, maxLon - minLon, maxLat - minLat);
        }

        public static Point GetCenter(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>
        /// The rectangle grown about its centre, in width or in height, to the aspect ratio of a
        /// width x height area; unchanged when it is empty or the area has no size.
        /// </summary>
        public static Rect ExpandToAspectRatio(this Rect rect, double width, double height)
        {
            if (rect.IsEmpty || width <= 0 || height <= 0)
                return rect;
            double aspect = width / height;
            double newWidth = rect.Width;
            double newHeight = rect.Height;
            if (newHeight * aspect > newWidth)
                newWidth = newHeight * aspect;
            else
                newHeight = newWidth / aspect;
            var center = rect.GetCenter();
            return new Rect(center.X - newWidth / 2, center.Y - newHeight / 2, newWidth, newHeight);
        }

        /// <summary>
        /// The rectangle grown to hold the point; the rectangle itself when there is no point.
        /// </summary>
        public static Rect Union(this Rect rect, Point? point)
        {
            if (point.HasValue)
                rect.Union(point.Value);
            return rect;
        }
    }
}
