namespace CommonLib.Models
{
    /// <summary>
    /// An object located in a UTM zone.
    /// </summary>
    public interface IHasUtmZone
    {
    }
}
