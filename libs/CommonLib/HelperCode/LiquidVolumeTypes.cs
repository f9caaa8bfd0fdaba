namespace CommonLib.HelperCode
{
    /// <summary>
    /// Units an irrigation volume can be shown in.
    /// </summary>
    public enum LiquidVolumeTypes
    {
        AcreInches
    }
}
