// Stand-in for the display maker's RallaRia.EIC SDK (not served): the out-of-box machine types called.
namespace RallaRia.EIC.Models.RCD.Enums
{
    public enum MachineType
    {
        Tractor
    }
}
