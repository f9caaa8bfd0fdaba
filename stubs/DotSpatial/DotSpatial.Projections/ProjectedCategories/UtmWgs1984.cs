// Stand-in for DotSpatial.Projections.ProjectedCategories.UtmWgs1984 (DotSpatial is not served): the 120 UTM zones on WGS 1984.
namespace DotSpatial.Projections.ProjectedCategories
{
    public class UtmWgs1984 : CoordinateSystemCategory
    {
        internal UtmWgs1984()
        {
            for (var zone = 1; zone <= 60; zone++)
            {
                var z = zone;
                Add($"WGS1984UTMZone{z}N", () => ProjectionInfo.Utm(z, false));
                Add($"WGS1984UTMZone{z}S", () => ProjectionInfo.Utm(z, true));
            }
        }
    }
}
