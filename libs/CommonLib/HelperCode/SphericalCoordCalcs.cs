using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Great-circle calculations on longitude/latitude in degrees.
    /// </summary>
    public static class SphericalCoordCalcs
    {
        /// <summary>
        /// True for a latitude in [-90, 90] and a longitude in [-180, 180].
        /// </summary>
        public static bool IsValidLatLon(double lat, double lon)
        {
            return lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180;
        }

        /// <summary>
        /// Initial bearing in degrees clockwise from north (0 to 360) on the great circle from the
        /// first position to the second. X is the longitude and Y the latitude, as in the points
        /// CoordsConvert.ConvertUtmToLl returns.
        /// </summary>
        public static double HaversineBearing(double x1, double y1, double x2, double y2)
        {
            double lat1 = y1 * Math.PI / 180;
            double lat2 = y2 * Math.PI / 180;
            double dLon = (x2 - x1) * Math.PI / 180;
            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            double bearing = Math.Atan2(y, x) * 180 / Math.PI;
            return (bearing + 360) % 360;
        }

        /// <summary>
        /// The same bearing between two positions given as points (X longitude, Y latitude).
        /// </summary>
        public static double HaversineBearing(Point from, Point to)
        {
            return HaversineBearing(from.X, from.Y, to.X, to.Y);
        }
    }
}
