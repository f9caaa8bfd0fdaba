// Stand-in for DotSpatial.Projections.GeographicCategories.World (DotSpatial is not served).
namespace DotSpatial.Projections.GeographicCategories
{
    public class World : CoordinateSystemCategory
    {
        public readonly ProjectionInfo WGS1984;

        internal World()
        {
            WGS1984 = ProjectionInfo.FromEpsgCode(4326);
            // Only WGS1984 is listed, whereas DotSpatial's World holds many more systems.
            Add(nameof(WGS1984), () => ProjectionInfo.FromEpsgCode(4326));
        }
    }
}
