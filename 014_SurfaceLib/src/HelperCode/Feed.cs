/*
 * Pairs two AccumulationOrigin<T> endpoints: the constructor's first argument becomes Upstream,
 * the second Receiving.
 */
namespace SurfaceLib.HelperCode
{
    class Feed<T>
    {
        public AccumulationOrigin<T> Receiving;
        public AccumulationOrigin<T> Upstream;
        public Feed(AccumulationOrigin<T> from, AccumulationOrigin<T> to)
        {
            Upstream = from;
            Receiving = to;
        }
    }
}
