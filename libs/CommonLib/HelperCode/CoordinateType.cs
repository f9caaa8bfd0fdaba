namespace CommonLib.HelperCode
{
    /// <summary>
    /// The kind of coordinates a file is written in.
    /// </summary>
    public enum CoordinateType
    {
        None,
        Utm,
        LatLon
    }
}
