namespace MapLib.Design_Tools
{
    /// <summary>
    /// How a drain's long section is made: from the heights of its points as given, or worked out
    /// from the surface.
    /// </summary>
    public enum DrainCreateMethod
    {
        ExplicitPoints,
        FromSurface,
    }
}
