/*
 * Contract that labels grid cells into zones, skipping nullValue cells, returning the zone grid
 * and maxZone, with optional cancellation.
 */
using System.Threading;

namespace SurfaceLib.Watersheds
{
    #region Interface

    public interface IWatershedSegmentation
    {
        ( double[,] zones, int maxZone) GetWatersheds( double[ , ] grid, double nullValue, int startZone = 0, CancellationToken token = default( CancellationToken ) );
    }

    #endregion

}
