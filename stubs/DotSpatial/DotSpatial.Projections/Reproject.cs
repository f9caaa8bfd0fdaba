// Stand-in for DotSpatial.Projections.Reproject (DotSpatial is not served): the points are transformed
// in place by ProjNET. Geographic coordinates are longitude, latitude in degrees.
using System;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public static class Reproject
    {
        /// <summary>
        /// xy holds x0, y0, x1, y1, ...; z (may be null) holds one height per point and is kept as it is.
        /// </summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            if (startIndex < 0 || numPoints < 0 || (startIndex + numPoints) * 2 > xy.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(numPoints));
            }

            var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(source.CoordinateSystem, dest.CoordinateSystem).MathTransform;
            for (var i = startIndex; i < startIndex + numPoints; i++)
            {
                var (x, y) = transform.Transform(xy[i * 2], xy[i * 2 + 1]);
                xy[i * 2] = x;
                xy[i * 2 + 1] = y;
            }
        }
    }
}
