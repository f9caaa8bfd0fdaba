namespace CommonLib.HelperCode
{
    /// <summary>
    /// A direction on screen or map: north up, east right.
    /// </summary>
    public enum Direction
    {
        North,
        East,
        South,
        West,
    }
}
