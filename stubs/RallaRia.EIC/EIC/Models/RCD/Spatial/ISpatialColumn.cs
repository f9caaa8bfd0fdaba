// Stand-in for the display maker's RallaRia.EIC SDK (not served): a logged value column; Value is the current shape's number.
using RallaRia.RepresentationSystem;
using RallaRia.RepresentationSystem.ValueTypes;
using RallaRia.UnitSystem;

namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface ISpatialColumn
    {
        Representation Representation { get; }
        UnitOfMeasure SourceUnitOfMeasure { get; }
        NumericValue Value { get; }
    }
}
