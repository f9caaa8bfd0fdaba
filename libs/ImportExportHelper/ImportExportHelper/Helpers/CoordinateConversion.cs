namespace ImportExportHelper.Helpers
{
    /// <summary>
    /// A coordinate conversion helper for exports; conversions go through CoordsConvert, so it holds nothing.
    /// </summary>
    public class CoordinateConversion
    {
    }
}
