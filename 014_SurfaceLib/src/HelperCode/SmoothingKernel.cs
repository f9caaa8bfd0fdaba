using System;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// The neighbourhood a smoothing pass averages over, in metres, on cells of SizeMeters.
    /// </summary>
    public class SmoothingKernel
    {
        /// <summary>
        /// A round kernel that may grow from the minimum to the maximum radius; cells nearer than
        /// minimumDistanceFromBoundaryMeters to the surface's edge are left as they are.
        /// </summary>
        public SmoothingKernel(double sizeMeters, double minimumRadiusInMeters, double maximumRadiusInMeters, double minimumDistanceFromBoundaryMeters)
        {
            SizeMeters = sizeMeters;
            MinimumRadiusInMeters = minimumRadiusInMeters;
            MaximumRadiusInMeters = Math.Max(minimumRadiusInMeters, maximumRadiusInMeters);
            MinimumDistanceFromBoundaryMeters = minimumDistanceFromBoundaryMeters;
            AlongRadiusMeters = MaximumRadiusInMeters;
            AcrossRadiusMeters = MaximumRadiusInMeters;
        }

        /// <summary>
        /// A fixed kernel reaching alongLineDistanceMeters along the smoothing direction and
        /// polylineSmoothingSizeMeters across it.
        /// </summary>
        public SmoothingKernel(double sizeMeters, double polylineSmoothingSizeMeters, double alongLineDistanceMeters)
        {
            SizeMeters = sizeMeters;
            AlongRadiusMeters = alongLineDistanceMeters;
            AcrossRadiusMeters = polylineSmoothingSizeMeters;
            MinimumRadiusInMeters = Math.Min(alongLineDistanceMeters, polylineSmoothingSizeMeters);
            MaximumRadiusInMeters = Math.Max(alongLineDistanceMeters, polylineSmoothingSizeMeters);
        }

        /// <summary>
        /// Cell size of the grids the kernel is used on.
        /// </summary>
        public double SizeMeters { get; }

        public double MinimumRadiusInMeters { get; }

        public double MaximumRadiusInMeters { get; }

        public double MinimumDistanceFromBoundaryMeters { get; }

        public double AlongRadiusMeters { get; }

        public double AcrossRadiusMeters { get; }
    }
}
