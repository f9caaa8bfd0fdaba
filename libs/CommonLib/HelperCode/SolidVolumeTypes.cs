namespace CommonLib.HelperCode
{
    /// <summary>
    /// Units an earthworks volume can be shown in.
    /// </summary>
    public enum SolidVolumeTypes
    {
        CubicMeters,
        CubicYards
    }
}
