// Stand-in for the display maker's RallaRia.EIC SDK (not served): the out-of-box implement types called.
namespace RallaRia.EIC.Models.RCD.Enums
{
    public enum ImplementType
    {
        Default
    }
}
