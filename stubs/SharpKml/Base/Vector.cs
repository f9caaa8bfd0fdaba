// Stand-in for SharpKml.Base.Vector (SharpKml package, not served): a geographic position with an optional altitude.
namespace SharpKml.Base
{
    public class Vector
    {
        private readonly double _latitude;
        private readonly double _longitude;

        public Vector(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;
        }

        public double? Altitude { get; set; }

        /// <summary>
        /// The KML coordinate tuple: "longitude,latitude[,altitude]".
        /// </summary>
        public override string ToString()
        {
            string text = Element.FormatDouble(_longitude) + "," + Element.FormatDouble(_latitude);
            if (Altitude.HasValue)
                text += "," + Element.FormatDouble(Altitude.Value);
            return text;
        }
    }
}
