namespace CommonLib.Models
{
    /// <summary>
    /// An object with a UTM zone (1 to 60).
    /// </summary>
    public interface IHasUtmZone
    {
        int UtmZone { get; set; }
    }
}
