namespace CommonLib.HelperCode
{
    /// <summary>
    /// Units a length can be shown in.
    /// </summary>
    public enum LengthTypes
    {
        Meters,
        Feet,
        Inches,
        Millimeters
    }
}
