// Stand-in for the display maker's RallaRia.EIC SDK (not served): a section of an equipment configuration.
using RallaRia.RepresentationSystem;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface ISection
    {
        VariableNumber Width { get; }
        VariableNumber LateralOffset { get; }
        VariableNumber InlineOffset { get; }
    }
}
