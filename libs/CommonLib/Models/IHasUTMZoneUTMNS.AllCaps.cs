namespace CommonLib.Models
{
    /// <summary>
    /// An object located in a UTM zone and hemisphere (the all-capitals spelling; the other
    /// spellings are separate interfaces).
    /// </summary>
    public interface IHasUTMZoneUTMNS
    {
        int UTMZone { get; }

        /// <summary>
        /// "N" or "S"
        /// </summary>
        string UTMNS { get; }
    }
}
