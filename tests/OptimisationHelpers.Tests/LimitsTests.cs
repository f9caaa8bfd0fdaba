/*
 * Tests Validate on the drain balance and drain optimiser limits. Validate returns the list of
 * clashes, each with its constraint types and message, and throws InvalidModelException when the
 * model itself is unusable. Field tests check applying cut and fill around null cells and building
 * a cut/fill grid from solver values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OptimisationHelpers;
using Xunit;

namespace OptimisationHelpers.Tests
{
    public class LimitsTests
    {
        /// <summary>
        /// Builds drain balance limits for 11 points over a 100 m drain with a default cut/fill
        /// ratio of 1.2.
        /// </summary>
        private static DrainBalanceLimits Limits(double? minStart, double? maxStart, double? minEnd, double? maxEnd, double minSlope, double maxSlope, double ratio = 1.2) =>
            new DrainBalanceLimits
            {
                PointsCount = 11, DrainLengthM = 100, CutFillRatio = ratio,
                MinStartElevationM = minStart, MaxStartElevationM = maxStart, MinEndElevationM = minEnd, MaxEndElevationM = maxEnd,
                MinSlopeFraction = minSlope, MaxSlopeFraction = maxSlope,
            };

        [Fact]
        public void DrainBalanceLimits_ContradictingLimitsComeBackAsClashes()
        {
            // A start of 10 to 11 m and an end of 9 to 10 m allow a 1 m fall over 100 m, which is
            // 1 %, within the 0 to 1 % range, so nothing clashes.
            Assert.Empty(Limits(10, 11, 9, 10, 0.0, 0.01).Validate());

            // A zero ratio, a minimum start above the maximum start, and a minimum slope above the
            // maximum slope each clash, and the endpoints force at least 10 - 5 = 5 m of fall.
            var clashes = Limits(10, 9, 4, 5, 0.02, 0.01, ratio: 0).Validate();

            // The clashes come back in this order: ratio, start bounds, slope bounds, then the
            // upper slope against the forced fall.
            Assert.Equal(new[] { ConstraintType.CutFillRatio, ConstraintType.DrainStartB, ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB, ConstraintType.DirSlopeUB },
                         clashes.Select(c => c.ConstraintTypes));
            // Start at least 10 m, end at most 5 m: a 5 m fall over 100 m needs 5 % where 1 % is allowed.
            Assert.Contains("5.00m", clashes[3].Message);
            // The fall is written in metres with two decimals and the slope as a percentage with
            // one decimal.
            Assert.Contains("5.0%", clashes[3].Message);
        }

        [Fact]
        public void DrainBalanceLimits_MinSlopeForcingMoreFallThanEndpointsAllowClashes()
        {
            // The start is fixed at 10 and the end is at least 9.5, so the fall is at most 0.5 m,
            // or 0.5 %; a 1 % minimum slope needs 1 m, so only the lower bound clashes.
            var clash = Assert.Single(Limits(10, 10, 9.5, 10, 0.01, 0.02).Validate());
            Assert.Equal(ConstraintType.DirSlopeLB, clash.ConstraintTypes);
        }

        [Theory]
        [InlineData(1, 100.0)]
        [InlineData(5, 0.0)]
        public void DrainBalanceLimits_TooFewPointsOrNoLengthIsAnInvalidModel(int points, double length)
        {
            var limits = new DrainBalanceLimits { PointsCount = points, DrainLengthM = length };
            // One point or zero length throws instead of returning clashes.
            Assert.Throws<InvalidModelException>(() => limits.Validate());
        }

        [Theory]
        [InlineData(0.5, 0.3, ConstraintType.MinimumDepth | ConstraintType.OptimumDepth)]
        [InlineData(0.3, 0.5, null)]
        public void DrainOptimizerLimits_OptimumDepthAboveMinimumDepthClashes(double minDepth, double optimumDepth, ConstraintType? expected)
        {
            // A minimum depth deeper than the optimum clashes; the reverse order gives an empty
            // list.
            var clashes = new DrainOptimizerLimits { MinDepthM = minDepth, OptimumDepthM = optimumDepth }.Validate();
            Assert.Equal(expected == null ? new ConstraintType[0] : new[] { expected.Value }, clashes.Select(c => c.ConstraintTypes));
        }
    }

    public class FieldTests
    {
        /// <summary>
        /// double.MinValue marks a null cell in these fields.
        /// </summary>
        private const double Null = double.MinValue;

        [Fact]
        public void CopyAndApplyCutFill_AppliesCutFillAndSumsVolumesSkippingNulls()
        {
            var field = new Field(new[,] { { 10.0, Null }, { 12.0, 13.0 } }, 1.0);

            // The 5.0 over the null cell is ignored and the cell stays null. With unit cells, cut
            // is 1 + 0.5 = 1.5 and fill is 2.
            var result = field.CopyAndApplyCutFill(new[,] { { -1.0, 5.0 }, { 2.0, -0.5 } });

            Assert.Equal(new[,] { { 9.0, Null }, { 14.0, 12.5 } }, result.Elevations);
            // The totals are read from the source field, not from the returned copy.
            Assert.Equal(1.5, field.TotalCut);
            Assert.Equal(2.0, field.TotalFill);
            // A cut/fill grid of different dimensions throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => field.CopyAndApplyCutFill(new double[2, 3]));
        }

        [Fact]
        public void ConstructCutFill_TakesCutsAndFillsFromSolverValuesOnly()
        {
            var field = Field.MakeFlatField(2, 2, 10.0, 1.0, 1.0);
            var vars = new List<(OmniVarType type, int row, int col)> { (OmniVarType.Cut, 0, 0), (OmniVarType.Fill, 1, 1), (OmniVarType.Left, 0, 1) };

            // Solver values pair with vars by index: the cut of 0.5 at (0,0) becomes -0.5, the
            // fill of 0.25 stays positive at (1,1), and the Left value of 9.0 is not placed in the
            // grid.
            var cutFill = Field.ConstructCutFill(new[] { 0.5, 0.25, 9.0 }, vars, null, field);

            Assert.Equal(new[,] { { -0.5, 0.0 }, { 0.0, 0.25 } }, cutFill);
        }
    }
}
