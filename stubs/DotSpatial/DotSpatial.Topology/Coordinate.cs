// Stand-in for DotSpatial.Topology.Coordinate (DotSpatial package, not served): an X, Y and optional Z position.
namespace DotSpatial.Topology
{
    public class Coordinate
    {
        /// <summary>
        /// Easting or longitude.
        /// </summary>
        public double X;

        /// <summary>
        /// Northing or latitude.
        /// </summary>
        public double Y;

        /// <summary>
        /// Elevation; NaN when the coordinate has none.
        /// </summary>
        public double Z = double.NaN;

        public Coordinate(double x, double y)
        {
            X = x;
            Y = y;
        }

        internal Coordinate(double x, double y, double z) : this(x, y)
        {
            Z = z;
        }
    }
}
