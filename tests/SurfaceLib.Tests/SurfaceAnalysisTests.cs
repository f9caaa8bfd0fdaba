using System;
using SurfaceLib.HelperCode;
using Xunit;

namespace SurfaceLib.Tests
{
    /// <summary>
    /// The computations of the flow, directional slope and region blending tools on grids indexed
    /// [column, row], row 0 at the north edge.
    /// </summary>
    public class SurfaceAnalysisTests
    {
        private const double NULL = -9999;

        /// <summary>
        /// A plane falling 0.1 m per 2 m cell to the east and 0.02 m per cell to the south.
        /// </summary>
        private static double[,] tiltedPlane(int columns, int rows)
        {
            var grid = new double[columns, rows];
            for (int x = 0; x < columns; x++)
                for (int y = 0; y < rows; y++)
                    grid[x, y] = 10 - 0.1 * x - 0.02 * y;
            return grid;
        }

        [Fact]
        public void AccumulatedFlowOnATiltedPlaneGrowsDownhill()
        {
            var flow = AccumulatedFlow.Accumulate(tiltedPlane(6, 4), NULL, 4.0);

            // Every cell drains east, so a row gathers one more cell's area with each column; the
            // east edge column then carries the rows south.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 5; x++)
                    Assert.Equal(4.0 * (x + 1), flow[x, y], 9);
            for (int y = 0; y < 4; y++)
                Assert.Equal(24.0 * (y + 1), flow[5, y], 9);
            Assert.Equal(90, AccumulatedFlow.GetLowestNeighborAngle(2, 1, tiltedPlane(6, 4), NULL, 6, 4));
        }

        [Fact]
        public void DirectionalSlopeOfAPlaneIsItsGradientAlongTheBearing()
        {
            var slope = new ElevationGridToDirectionalSlope(tiltedPlane(5, 5), NULL, 2.0);
            double[,] result = null;
            slope.ProcessingCompletededEvent += (s, e) => result = slope.DirectionalSlopeGrid;

            slope.CreateSlopeSurface(90, "m", backSlopesNegative: true);

            // Falling 0.1 m per 2 m eastwards is 5 %; looking west it rises, a back slope.
            Assert.Equal(5.0, result[2, 2], 9);
            slope.CreateSlopeSurface(270, "m", backSlopesNegative: true);
            Assert.Equal(-5.0, result[2, 2], 9);
            slope.CreateSlopeSurface(180, "m", backSlopesNegative: false);
            Assert.Equal(1.0, result[0, 4], 9);
        }

        [Fact]
        public void RegionBlendingBringsAStepUnderTheSlopeLimit()
        {
            // Two level halves 1 m apart on 1 m cells: a 100 % step between columns 9 and 10.
            var grid = new double[20, 10];
            for (int x = 0; x < 20; x++)
                for (int y = 0; y < 10; y++)
                    grid[x, y] = x < 10 ? 100 : 101;

            var (outcome, maxSlope, blended) = PlanarSmoothing.KillSlopes(grid, NULL, 1.0,
                new SmoothingKernel(1.0, minimumRadiusInMeters: 0, maximumRadiusInMeters: 8, minimumDistanceFromBoundaryMeters: 0),
                maxSlopePerCent: 20, steps: 1000);

            Assert.Equal(BlendResult.Completed, outcome);
            Assert.True(maxSlope <= 20);
            Assert.Equal(100, blended[0, 5], 6);
            Assert.Equal(101, blended[19, 5], 6);
            Assert.Equal(BlendResult.CantSmoothIsConvex, PlanarSmoothing.KillSlopes(blended, NULL, 1.0,
                new SmoothingKernel(1.0, 0, 8, 0), 20, 1000).outcome);
        }
    }
}
