// Stand-in for the display maker's RallaRia.EIC SDK (not served): the registry of representations.
namespace RallaRia.RepresentationSystem
{
    public class RepresentationManager
    {
        public static RepresentationManager Instance { get; } = new RepresentationManager();

        public RepresentationCollection Representations { get; } = new RepresentationCollection();
    }
}
