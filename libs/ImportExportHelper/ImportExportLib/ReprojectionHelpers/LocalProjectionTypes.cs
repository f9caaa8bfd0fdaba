namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// The projection of a local coordinate system set up around a benchmark.
    /// </summary>
    public enum LocalProjectionTypes
    {
        TransverseMercator,
        Orthogonal,
        LambertAzimuthalEqualArea,
    }
}
