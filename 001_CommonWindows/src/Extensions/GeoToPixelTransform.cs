using System.Windows;

namespace CommonWindows.Extensions
{
    /// <summary>
    /// Maps map (UTM) coordinates into an image of PixelSize that shows the map area starting at
    /// GeoOrigin (its lowest X and Y) and GeoSize large. Pixel Y runs downwards, map Y upwards.
    /// </summary>
    public class GeoToPixelTransform
    {
        public Size PixelSize { get; set; }

        public Point GeoOrigin { get; set; }

        public Size GeoSize { get; set; }

        public Point GetPixelCoordinate(Point geo)
        {
            if (GeoSize.Width <= 0 || GeoSize.Height <= 0)
            {
                return new Point();
            }
            var x = (geo.X - GeoOrigin.X) / GeoSize.Width * PixelSize.Width;
            var y = (1 - (geo.Y - GeoOrigin.Y) / GeoSize.Height) * PixelSize.Height;
            return new Point(x, y);
        }

        /// <summary>
        /// A map length in pixels (along X).
        /// </summary>
        public double GetPixelLength(double geoLength)
        {
            return GeoSize.Width <= 0 ? 0 : geoLength / GeoSize.Width * PixelSize.Width;
        }
    }
}
