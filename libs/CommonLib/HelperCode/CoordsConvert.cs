using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// UTM and latitude/longitude conversion on the WGS84 ellipsoid. Zones are written as the zone
    /// number followed by the hemisphere letter "N" or "S", e.g. "55S".
    /// </summary>
    public class CoordsConvert
    {
        private const double a = 6378137.0;
        private const double f = 1 / 298.257223563;
        private const double k0 = 0.9996;

        /// <summary>
        /// Converts a UTM position to latitude and longitude in degrees.
        /// </summary>
        public static void IUTM2LatLon(double northing, double easting, int zone, string ns, ref double lat, ref double lon)
        {
            IUTM2LatLon(northing, easting, zone + ns, ref lat, ref lon);
        }

        /// <summary>
        /// Converts a latitude and longitude in degrees to UTM in the zone they lie in.
        /// </summary>
        public static Point ConvertLlToUtm(double lat, double lon)
        {
            return ConvertLlToUtm(new Point(lon, lat), GetUtmZone(lat, lon), GetUtmNS(lat, lon));
        }

        /// <summary>
        /// Converts a UTM position to latitude and longitude in degrees.
        /// </summary>
        public static void IUTM2LatLon(double northing, double easting, string zoneNs, ref double lat, ref double lon)
        {
            if (string.IsNullOrWhiteSpace(zoneNs))
                throw new ArgumentException("A UTM zone is needed, e.g. \"55S\".", nameof(zoneNs));

            string text = zoneNs.Trim();
            int digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits]))
                digits++;
            if (digits == 0 || !int.TryParse(text.Substring(0, digits), out int zone) || zone < 1 || zone > 60)
                throw new ArgumentException("Invalid UTM zone: " + zoneNs, nameof(zoneNs));
            bool south = text.Substring(digits).Trim().StartsWith("S", StringComparison.OrdinalIgnoreCase);

            double e2 = f * (2 - f);
            double ep2 = e2 / (1 - e2);
            double x = easting - 500000.0;
            double y = south ? northing - 10000000.0 : northing;
            double lonOrigin = (zone - 1) * 6 - 180 + 3;

            double m = y / k0;
            double mu = m / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            double phi1 = mu
                + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                + (151 * Math.Pow(e1, 3) / 96) * Math.Sin(6 * mu)
                + (1097 * Math.Pow(e1, 4) / 512) * Math.Sin(8 * mu);

            double sinPhi = Math.Sin(phi1);
            double cosPhi = Math.Cos(phi1);
            double tanPhi = Math.Tan(phi1);
            double n1 = a / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double t1 = tanPhi * tanPhi;
            double c1 = ep2 * cosPhi * cosPhi;
            double r1 = a * (1 - e2) / Math.Pow(1 - e2 * sinPhi * sinPhi, 1.5);
            double d = x / (n1 * k0);

            double latRad = phi1 - (n1 * tanPhi / r1) * (d * d / 2
                - (5 + 3 * t1 + 10 * c1 - 4 * c1 * c1 - 9 * ep2) * Math.Pow(d, 4) / 24
                + (61 + 90 * t1 + 298 * c1 + 45 * t1 * t1 - 252 * ep2 - 3 * c1 * c1) * Math.Pow(d, 6) / 720);
            double lonRad = (d - (1 + 2 * t1 + c1) * Math.Pow(d, 3) / 6
                + (5 - 2 * c1 + 28 * t1 - 3 * c1 * c1 + 8 * ep2 + 24 * t1 * t1) * Math.Pow(d, 5) / 120) / cosPhi;

            lat = latRad * 180 / Math.PI;
            lon = lonOrigin + lonRad * 180 / Math.PI;
        }

        /// <summary>
        /// Converts an easting (X) and northing (Y) in the zone, e.g. "55S", to a longitude (X) and
        /// latitude (Y) in degrees.
        /// </summary>
        public static Point ConvertUtmToLl(Point utm, string zoneNs)
        {
            double lat = 0, lon = 0;
            IUTM2LatLon(utm.Y, utm.X, zoneNs, ref lat, ref lon);
            return new Point(lon, lat);
        }

        /// <summary>
        /// Converts an easting and northing in the zone number and hemisphere ("N" or "S") to a
        /// longitude (X) and latitude (Y) in degrees.
        /// </summary>
        public static Point ConvertUtmToLl(double easting, double northing, int utmZone, string utmNS)
        {
            return ConvertUtmToLl(new Point(easting, northing), utmZone + utmNS);
        }

        /// <summary>
        /// Converts a longitude (X) and latitude (Y) in degrees to easting (X) and northing (Y) in
        /// the given zone. Without a hemisphere ("N" or "S") the latitude's sign decides it.
        /// </summary>
        public static Point ConvertLlToUtm(Point lonLat, int zone, string ns = null)
        {
            double lat = lonLat.Y;
            double e2 = f * (2 - f);
            double ep2 = e2 / (1 - e2);
            double lonOrigin = (zone - 1) * 6 - 180 + 3;
            double dLon = lonLat.X - lonOrigin;
            // A longitude given on the other side of the antimeridian is brought next to the zone.
            dLon = dLon - 360 * Math.Round(dLon / 360);

            double latRad = lat * Math.PI / 180;
            double sinPhi = Math.Sin(latRad);
            double cosPhi = Math.Cos(latRad);
            double tanPhi = Math.Tan(latRad);
            double n = a / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double t = tanPhi * tanPhi;
            double c = ep2 * cosPhi * cosPhi;
            double aa = cosPhi * dLon * Math.PI / 180;
            double m = a * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * latRad
                - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * latRad)
                + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * latRad)
                - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * latRad));

            double easting = 500000.0 + k0 * n * (aa + (1 - t + c) * Math.Pow(aa, 3) / 6
                + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(aa, 5) / 120);
            double northing = k0 * (m + n * tanPhi * (aa * aa / 2
                + (5 - t + 9 * c + 4 * c * c) * Math.Pow(aa, 4) / 24
                + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(aa, 6) / 720));

            bool south = string.IsNullOrWhiteSpace(ns) ? lat < 0 : ns.Trim().StartsWith("S", StringComparison.OrdinalIgnoreCase);
            if (south)
                northing += 10000000.0;
            return new Point(easting, northing);
        }

        /// <summary>
        /// True for the zone numbers 1 to 60.
        /// </summary>
        public static bool IsUtmZone(int zone)
        {
            return zone >= 1 && zone <= 60;
        }

        /// <summary>
        /// The zone a position falls in, with the exceptions for south-west Norway and Svalbard.
        /// </summary>
        public static int GetUtmZone(double lat, double lon)
        {
            lon = lon - 360 * Math.Floor((lon + 180) / 360);
            if (lat >= 56 && lat < 64 && lon >= 3 && lon < 12)
                return 32;
            if (lat >= 72 && lat < 84 && lon >= 0 && lon < 42)
            {
                if (lon < 9) return 31;
                if (lon < 21) return 33;
                if (lon < 33) return 35;
                return 37;
            }
            return Math.Min((int)Math.Floor((lon + 180) / 6) + 1, 60);
        }

        /// <summary>
        /// "S" south of the equator, otherwise "N".
        /// </summary>
        public static string GetUtmNS(double lat, double lon)
        {
            return lat < 0 ? "S" : "N";
        }

        /// <summary>
        /// The zone of a WGS84 UTM grid's EPSG code (32601-32660 north, 32701-32760 south), or 0
        /// for any other code.
        /// </summary>
        public static int GetUtmZoneFromSRID(int srid)
        {
            if (srid >= 32601 && srid <= 32660)
                return srid - 32600;
            if (srid >= 32701 && srid <= 32760)
                return srid - 32700;
            return 0;
        }

        /// <summary>
        /// "N" or "S" for a WGS84 UTM grid's EPSG code, or null for any other code.
        /// </summary>
        public static string GetUtmNSFromSRID(int srid)
        {
            if (srid >= 32601 && srid <= 32660)
                return "N";
            if (srid >= 32701 && srid <= 32760)
                return "S";
            return null;
        }
    }
}
