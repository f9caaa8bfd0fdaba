namespace ThreeD
{
    /// <summary>
    /// Colour themes of the 3-D view: by day, at night, and one even (dark) ground for both.
    /// </summary>
    public enum DisplayThemes
    {
        Day,
        Night,
        Uniform
    }
}
