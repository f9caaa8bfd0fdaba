// Stand-in for DotSpatial.Projections.LinearUnit (DotSpatial is not served): a length unit and its size in metres.
namespace DotSpatial.Projections
{
    public class LinearUnit
    {
        internal LinearUnit(string name, double meters)
        {
            Name = name;
            Meters = meters;
        }

        public string Name { get; }

        internal double Meters { get; }
    }
}
