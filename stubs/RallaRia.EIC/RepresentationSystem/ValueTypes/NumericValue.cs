// Stand-in for the display maker's RallaRia.EIC SDK (not served): the current number of a logged value column.
namespace RallaRia.RepresentationSystem.ValueTypes
{
    public class NumericValue
    {
        public double SourceValue { get; set; }
    }
}
