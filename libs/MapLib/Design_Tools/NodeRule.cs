namespace MapLib.Design_Tools
{
    /// <summary>
    /// How a profile node keeps its height: Object holds it relative to the sweep line, Float
    /// holds it relative to the ground under it.
    /// </summary>
    public enum NodeRule
    {
        Object,
        Float,
    }
}
