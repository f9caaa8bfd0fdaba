namespace CommonLib.HelperCode
{
    /// <summary>
    /// Units an area can be shown in.
    /// </summary>
    public enum AreaTypes
    {
        Acres,
        Hectares
    }
}
