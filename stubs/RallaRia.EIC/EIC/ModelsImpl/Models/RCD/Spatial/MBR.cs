// Stand-in for the display maker's RallaRia.EIC SDK (not served): a bounding rectangle; each pair of bounds is taken in either order.
using RallaRia.EIC.Models.RCD.Spatial;
using System;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Spatial
{
    public class MBR : IMBR
    {
        public MBR(string latitudeUnit, string longitudeUnit, double latitude1, double latitude2, double longitude1, double longitude2)
        {
            LatitudeUnit = latitudeUnit;
            LongitudeUnit = longitudeUnit;
            North = Math.Max(latitude1, latitude2);
            South = Math.Min(latitude1, latitude2);
            East = Math.Max(longitude1, longitude2);
            West = Math.Min(longitude1, longitude2);
        }

        public string LatitudeUnit { get; }
        public string LongitudeUnit { get; }
        public double North { get; }
        public double South { get; }
        public double East { get; }
        public double West { get; }
    }
}
