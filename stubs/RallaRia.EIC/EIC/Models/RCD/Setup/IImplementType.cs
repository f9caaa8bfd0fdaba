// Stand-in for the display maker's RallaRia.EIC SDK (not served): a ImplementType of a setup.
using RallaRia.EIC.Models.RCD.Datagroup;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface IImplementType : INamedObject
    {
    }
}
