// Stand-in for the display maker's RallaRia.EIC SDK (not served): one logged shape.
namespace RallaRia.EIC.SpatialTools.Interfaces
{
    public interface ISpatialShape
    {
    }
}
