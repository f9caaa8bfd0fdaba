namespace CommonLib.Models
{
    /// <summary>
    /// An object located in a UTM hemisphere.
    /// </summary>
    public interface IHasUtmNs
    {
    }
}
