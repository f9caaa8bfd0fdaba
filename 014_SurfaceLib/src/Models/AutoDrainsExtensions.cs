using CommonLib.HelperCode;
using MapLib;
using System.Collections.Generic;

namespace SurfaceLib.Models
{
    /// <summary>
    /// AutoDrains' flow tracing called on a raster.
    /// </summary>
    public static class AutoDrainsExtensions
    {
        /// <summary>
        /// The cells from currentPoint down to the edge of the surface; the flag is false when the
        /// descent came back to a cell it had passed.
        /// </summary>
        public static (List<Point<int>>, bool add) TryFlowDownhillToEdge(this RasterStoreFast raster, Point<int> currentPoint)
        {
            return AutoDrains.TryFlowDownhillToEdge(raster, currentPoint);
        }
    }
}
