/*
 * Runs three watershed segmentation classes, each built by its parameterless constructor and
 * called through IWatershedSegmentation, over one two-valley grid. It checks that the null cell
 * stays null, that the cells west and east of the ridge column each share one zone, and that
 * exactly two zone values appear.
 */
using System;
using System.Linq;
using SurfaceLib.Watersheds;
using Xunit;

namespace SurfaceLib.Tests
{
    public class WatershedTests
    {
        private const double NULL = -9999;

        /// <summary>
        /// Two valleys along x = 2 and x = 6 with a ridge at x = 4; the corner cell is empty.
        /// </summary>
        private static double[,] twoBasins()
        {
            var grid = new double[9, 5];
            for (int x = 0; x < 9; x++)
                for (int y = 0; y < 5; y++)
                    grid[x, y] = (x <= 4 ? Math.Abs(x - 2) : Math.Abs(x - 6)) + 0.1 * Math.Abs(y - 2);
            grid[8, 4] = NULL;
            return grid;
        }

        [Theory]
        [InlineData(typeof(WatershedsImmersion))]
        [InlineData(typeof(WatershedsRainfall))]
        [InlineData(typeof(WatershedsSolneto))]
        public void EachMethodSplitsTwoBasinsIntoTwoZones(Type method)
        {
            var segmentation = (IWatershedSegmentation)Activator.CreateInstance(method);

            var (zones, _) = segmentation.GetWatersheds(twoBasins(), NULL);

            Assert.Equal(NULL, zones[8, 4]);
            var west = zones[2, 2];
            var east = zones[6, 2];
            Assert.NotEqual(west, east);
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 4; x++)
                    Assert.Equal(west, zones[x, y]);
                for (int x = 5; x < 9; x++)
                    if (!(x == 8 && y == 4))
                        Assert.Equal(east, zones[x, y]);
            }
            Assert.Equal(2, zones.Cast<double>().Where(z => z != NULL).Distinct().Count());
        }
    }
}
