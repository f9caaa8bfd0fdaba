// Stand-in for the display maker's RallaRia.EIC SDK (not served): a minimum bounding rectangle.
namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface IMBR
    {
        double North { get; }
        double South { get; }
        double East { get; }
        double West { get; }
    }
}
