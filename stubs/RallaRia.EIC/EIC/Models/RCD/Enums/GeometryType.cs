// Stand-in for the display maker's RallaRia.EIC SDK (not served): the geometry kinds of guidance shapes called.
namespace RallaRia.EIC.Models.RCD.Enums
{
    public enum GeometryType
    {
        Line
    }
}
