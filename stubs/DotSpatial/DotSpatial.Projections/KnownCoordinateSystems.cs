// Stand-in for DotSpatial.Projections.KnownCoordinateSystems (DotSpatial is not served).
namespace DotSpatial.Projections
{
    public static class KnownCoordinateSystems
    {
        public static GeographicSystems Geographic { get; } = new GeographicSystems();

        public static ProjectedSystems Projected { get; } = new ProjectedSystems();
    }
}
