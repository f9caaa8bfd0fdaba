// Stand-in for the display maker's RallaRia.EIC SDK (not served): a flag placed in a session.
using RallaRia.EIC.Models.RCD.Datagroup;

namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface IFlagSessionLayer
    {
        IMBR MBR { get; }
        INamedObject NamedFlag { get; }
    }
}
