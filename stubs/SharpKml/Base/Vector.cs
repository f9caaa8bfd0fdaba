// Stand-in for SharpKml.Base.Vector (SharpKml package, not served): a geographic position with an optional altitude.
namespace SharpKml.Base
{
    public class Vector
    {
        public Vector()
        {
        }

        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Vector(double latitude, double longitude, double altitude) : this(latitude, longitude)
        {
            Altitude = altitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }

        /// <summary>
        /// The KML coordinate tuple: "longitude,latitude[,altitude]".
        /// </summary>
        public override string ToString()
        {
            string text = Element.FormatDouble(Longitude) + "," + Element.FormatDouble(Latitude);
            if (Altitude.HasValue)
                text += "," + Element.FormatDouble(Altitude.Value);
            return text;
        }
    }
}
