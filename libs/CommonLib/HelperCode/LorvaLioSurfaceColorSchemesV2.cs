namespace CommonLib.HelperCode
{
    /// <summary>
    /// Colour ramps a surface can be drawn with.
    /// </summary>
    public enum LorvaLioSurfaceColorSchemesV2
    {
        Default
    }
}
