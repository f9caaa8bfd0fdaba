namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// A place, of location type T, where flow accumulation starts; Feed links two of them.
    /// </summary>
    class AccumulationOrigin<T>
    {
    }
}
