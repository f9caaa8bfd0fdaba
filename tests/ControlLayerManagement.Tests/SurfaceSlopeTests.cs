using CommonLib.MatrixMath;
using TopoLib;
using Xunit;

namespace ControlLayerManagement.Tests
{
    /// <summary>
    /// The slope statistics of a design surface: ElevationLayerVariables.FitPlane fits a plane through the
    /// grid and turns its per-cell coefficients into [-a/cell, b/cell, c]; the statistics then report the
    /// direction and percent of the steepest slope.
    /// </summary>
    public class SurfaceSlopeTests
    {
        [Fact]
        public void APlaneFittedToAGridFallingEastReportsItsSlopeTowardsTheEast()
        {
            const double cell = 2.0, nullValue = -9999;
            // grid[col, row], row 0 north: 1 % fall to the east, level north-south.
            var grid = new double[5, 4];
            for (int col = 0; col < 5; col++)
                for (int row = 0; row < 4; row++)
                    grid[col, row] = 100 - 0.01 * col * cell;
            grid[2, 1] = nullValue;

            var fitted = FitPlaneToGrid.GetPlaneOfBestFit(grid, out var coeffs, nullValue);

            Assert.Equal(nullValue, fitted[2, 1]);
            Assert.Equal(grid[4, 3], fitted[4, 3], 9);
            var plane = new[] { -1 * coeffs[0] / cell, coeffs[1] / cell, coeffs[2] };
            double direction = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(plane);
            Assert.Equal(90, direction, 6);
            Assert.Equal(-1, PlaneCalcs.CalculatePercentSlopeAlongBearing(plane, direction), 6);
            Assert.Equal(0, PlaneCalcs.CalculatePercentSlopeAlongBearing(plane, 0), 6);
        }

        [Fact]
        public void CellsThatFixNoPlaneAreSingular()
        {
            // Three cells on one line leave the plane undetermined.
            var grid = new double[3, 3];
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 3; row++)
                    grid[col, row] = row == 0 ? 5 + col : -1;

            Assert.Throws<SingularMatrixException>(() => FitPlaneToGrid.GetPlaneOfBestFit(grid, out _, -1));
        }
    }
}
