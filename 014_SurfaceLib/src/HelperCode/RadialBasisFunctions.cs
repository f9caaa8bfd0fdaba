/*
 * Radial basis kernel choices, pinned to explicit values 0, 1 and 2.
 */
namespace SurfaceLib.HelperCode
{
    public enum RadialBasisFunctions
    {
        r2logr = 0,
        r2logr2 = 1,
        r2logrminus1 = 2,
    }
}
