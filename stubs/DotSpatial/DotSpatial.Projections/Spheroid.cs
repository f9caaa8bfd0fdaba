// Stand-in for DotSpatial.Projections.Spheroid (DotSpatial is not served): the ellipsoid of a datum.
namespace DotSpatial.Projections
{
    public class Spheroid
    {
        /// <summary>
        /// Only WGS 1984 can be made here, through Wgs84; DotSpatial's Spheroid has public
        /// constructors for other ellipsoids.
        /// </summary>
        private Spheroid(Proj4Ellipsoid knownEllipsoid, string name, double equatorialRadius, double inverseFlattening)
        {
            KnownEllipsoid = knownEllipsoid;
            Name = name;
            EquatorialRadius = equatorialRadius;
            InverseFlattening = inverseFlattening;
        }

        public Proj4Ellipsoid KnownEllipsoid { get; }

        public string Name { get; }

        internal double EquatorialRadius { get; }

        internal double InverseFlattening { get; }

        internal static Spheroid Wgs84()
        {
            return new Spheroid(Proj4Ellipsoid.WGS_1984, "WGS_1984", 6378137, 298.257223563);
        }
    }
}
