namespace CommonLib.HelperCode
{
    /// <summary>
    /// Side of a line, seen when walking along it.
    /// </summary>
    public enum Handedness
    {
        Left,
        Right,
        Both
    }
}
