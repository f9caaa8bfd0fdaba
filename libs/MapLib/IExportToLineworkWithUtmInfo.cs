namespace MapLib
{
    /// <summary>
    /// A layer that gives its geometry as polylines and tells the UTM zone they are in.
    /// </summary>
    public interface IExportToLineworkWithUtmInfo : IExportToLinework
    {
        int UtmZone { get; }

        string UtmNs { get; }
    }
}
