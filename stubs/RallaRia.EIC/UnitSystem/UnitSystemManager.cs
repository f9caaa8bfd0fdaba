// Stand-in for the display maker's RallaRia.EIC SDK (not served): the registry of units of measure.
namespace RallaRia.UnitSystem
{
    public class UnitSystemManager
    {
        public static UnitSystemManager Instance { get; } = new UnitSystemManager();

        public UnitOfMeasureCollection UnitOfMeasures { get; } = new UnitOfMeasureCollection();
    }
}
