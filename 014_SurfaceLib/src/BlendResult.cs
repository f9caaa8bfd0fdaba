/*
 * Result codes for blending, numbered implicitly from 0 (MoreToGo) to 6.
 */
namespace SurfaceLib
{
    public enum BlendResult
    {
        MoreToGo,
        MaxSlopeNotPresent,
        MaxedIterations,
        Stalled,
        Completed,
        CantSmoothIsConvex,
        CouldntAttainSlope,
    }
}
