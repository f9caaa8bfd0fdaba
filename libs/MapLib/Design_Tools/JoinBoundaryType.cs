namespace MapLib.Design_Tools
{
    /// <summary>
    /// How corners are joined when a polygon is offset.
    /// </summary>
    public enum JoinBoundaryType
    {
        Square,
        Round,
        Miter,
    }
}
