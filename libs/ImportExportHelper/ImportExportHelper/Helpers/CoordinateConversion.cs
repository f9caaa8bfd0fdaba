namespace ImportExportHelper.Helpers
{
    /// <summary>
    /// A coordinate conversion helper for exports. The one caller (a region's CSV export) only creates
    /// it and converts through CoordsConvert, so it holds nothing.
    /// </summary>
    public class CoordinateConversion
    {
    }
}
