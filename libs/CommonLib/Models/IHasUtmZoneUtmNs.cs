namespace CommonLib.Models
{
    /// <summary>
    /// An object located in a UTM zone and hemisphere.
    /// </summary>
    public interface IHasUtmZoneUtmNs
    {
        int UtmZone { get; set; }

        /// <summary>
        /// "N" or "S"
        /// </summary>
        string UtmNs { get; set; }
    }
}
