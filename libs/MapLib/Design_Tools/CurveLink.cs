namespace MapLib.Design_Tools
{
    /// <summary>
    /// Which of a node's curve handles move together when one is dragged.
    /// </summary>
    public enum CurveLink
    {
        Right,
        Both,
    }
}
