// Stand-in for clipper_library's ClipperLib.IntPoint: a point in whole (scaled) units.
namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        /// <summary>
        /// The coordinates are taken as whole numbers (the fraction is dropped); callers round and
        /// scale them first.
        /// </summary>
        public IntPoint(double x, double y)
        {
            X = (long)x;
            Y = (long)y;
        }
    }
}
