// Stand-in for DotSpatial.Projections.LinearUnit (DotSpatial is not served): a length unit and its size in metres.
namespace DotSpatial.Projections
{
    public class LinearUnit
    {
        public LinearUnit(string name, double meters)
        {
            Name = name;
            Meters = meters;
        }

        public string Name { get; set; }

        public double Meters { get; set; }
    }
}
