namespace CommonLib.HelperCode
{
    /// <summary>
    /// Marks a class whose [Cache] properties CacheUtil saves and restores.
    /// </summary>
    public interface ICacheable
    {
    }
}
