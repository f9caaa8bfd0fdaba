namespace CommonLib.HelperCode
{
    /// <summary>
    /// The kind of coordinates a file is written in: UTM or latitude/longitude, and for a feature set
    /// (shapefile) whether they are plain X/Y (Regular, also named Planar) or carry Z values.
    /// </summary>
    public enum CoordinateType
    {
        None,
        Utm,
        LatLon,
        Regular,
        Planar = Regular,
        Z
    }
}
