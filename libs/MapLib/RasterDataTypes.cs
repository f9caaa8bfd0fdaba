namespace MapLib
{
    /// <summary>
    /// What a raster's cell values hold. ARGBBYTE cells hold a packed colour (alpha, red, green,
    /// blue bytes, alpha highest); the others hold measurements.
    /// </summary>
    public enum RasterDataTypes
    {
        DOUBLE,
        Double,
        Float,
        Float32,
        Float64,
        GridFloat,
        IntNC,
        Depressions,
        RGB_595,
        ARGBBYTE,
    }
}
