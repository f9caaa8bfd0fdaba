namespace ThreeD
{
    /// <summary>
    /// Quality of the terrain model. Each value is the largest number of grid cells per side the
    /// terrain mesh is built from. With Dead no finer mesh is worked out after the coarse one.
    /// </summary>
    public enum Quality
    {
        Dead = 128,
        Low = 256,
        Medium = 512,
        High = 1024
    }
}
