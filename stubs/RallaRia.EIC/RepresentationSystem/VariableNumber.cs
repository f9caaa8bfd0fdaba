// Stand-in for the display maker's RallaRia.EIC SDK (not served): a number of a numeric representation, in the unit it was given in.
using RallaRia.UnitSystem;

namespace RallaRia.RepresentationSystem
{
    public class VariableNumber
    {
        public VariableNumber(int representation, BaseNumber value)
        {
            Representation = RepresentationManager.Instance.Representations[representation];
            SourceValue = value.Value;
            SourceUnitOfMeasure = value.UnitOfMeasure;
        }

        public Representation Representation { get; }

        public double SourceValue { get; }

        public UnitOfMeasure SourceUnitOfMeasure { get; }
    }
}
