// Stand-in for the display maker's RallaRia.EIC SDK (not served): a number in a unit of measure.
using RallaRia.UnitSystem;

namespace RallaRia.RepresentationSystem
{
    public class BaseNumber
    {
        public BaseNumber(double value, UnitOfMeasure unitOfMeasure)
        {
            Value = value;
            UnitOfMeasure = unitOfMeasure;
        }

        public double Value { get; }

        public UnitOfMeasure UnitOfMeasure { get; }
    }
}
