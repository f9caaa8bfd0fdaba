namespace CommonLib.HelperCode
{
    /// <summary>
    /// Colour ramps a cut/fill surface can be drawn with.
    /// </summary>
    public enum LorvaLioCutFillColorSchemesV2
    {
        Default
    }
}
