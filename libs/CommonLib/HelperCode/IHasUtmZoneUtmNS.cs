namespace CommonLib.HelperCode
{
    /// <summary>
    /// An object located in a UTM zone and hemisphere (the spelling with a capital "NS"; the
    /// other spellings are separate interfaces).
    /// </summary>
    public interface IHasUtmZoneUtmNS
    {
    }
}
