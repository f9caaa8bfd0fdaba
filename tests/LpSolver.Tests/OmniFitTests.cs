/*
 * Tests lpsolver's Optimise on small fields. In the first case, a region with equal lower and
 * upper directional slope bounds must give exactly that slope and balanced cut and fill; in the
 * second, a lower bound above the upper bound must throw ConstraintClashException naming both
 * slope constraints.
 */
using OptimisationHelpers;
using Xunit;

namespace LpSolver.Tests
{
    /// <summary>
    /// The omni fit's design problem as the surface design tool sets it up: a field with its slope
    /// direction along the columns, a directional slope range and a cut/fill ratio.
    /// </summary>
    public class OmniFitTests
    {
        /// <summary>
        /// Builds limits with 2 m spacing to match the fields and one region whose only set
        /// constraint is the directional slope range; every other limit is null or zero.
        /// </summary>
        private static DesignLimits limits(double lowerSlope, double upperSlope)
        {
            var limits = new DesignLimits(XDistance: 2, YDistance: 2, VolumeChangeAcceptableScalar: 1.0,
                MaxFillVolumeTotal: null, MaxCutVolumeTotal: null, MaxRateOfChangeInSlopePercent: null,
                MaxRateOfChangeInSlopePercentTarget: null, ExistingField: null, EstimatedRequiredFillTotal: 0, EstimatedRequiredCutTotal: 0);
            limits.RegionLims.Add(new RegionLimits(XDistance: 2, YDistance: 2, BustGilgais: false, CrossSlopeLowerPerCent: null, CrossSlopeUpperPerCent: null,
                DirectionalSlopeLowerPerCent: lowerSlope, DirectionalSlopeUpperPerCent: upperSlope, MaxCutVolume: null, MaxFillVolume: null, MinHeight: null, MaxHeight: null));
            return limits;
        }

        [Fact]
        public void DesignTakesTheSlopeRangeAndBalancesCutAndFill()
        {
            // Falls 2.5 % along the columns, with a 0.5 m bump.
            var survey = new double[4, 6];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 6; col++)
                    survey[row, col] = 50 - 0.05 * col + (row == 1 && col == 2 ? 0.5 : 0);
            var field = new Field(survey, 2.0, 2.0, -9999);
            // Equal bounds of 1 % force the design to fall exactly 1 % along every row.
            var designLimits = limits(1.0, 1.0);
            bool best = false;

            var cutFill = new lpsolver().Optimise(field, ref designLimits, ref best, null, (progress, description) => false);

            // Optimise sets best through ref; the test expects true.
            Assert.True(best);
            double cut = 0, fill = 0;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 6; col++)
                {
                    // A negative value is cut and a positive one is fill.
                    if (cutFill[row, col] < 0) cut -= cutFill[row, col]; else fill += cutFill[row, col];
                    if (col < 5)
                        Assert.Equal(1.0, 100 * (survey[row, col] + cutFill[row, col] - survey[row, col + 1] - cutFill[row, col + 1]) / 2, 6);
                }
            }
            // With VolumeChangeAcceptableScalar at 1.0, total cut must equal total fill.
            Assert.Equal(cut, fill, 6);
        }

        [Fact]
        public void ClashingSlopeLimitsStopTheDesignWithTheConstraintTypes()
        {
            var field = new Field(new double[3, 3], 2.0);
            // A lower slope bound of 2 % above an upper bound of 1 % cannot be met.
            var designLimits = limits(2.0, 1.0);
            bool best = false;

            var clash = Assert.Throws<ConstraintClashException>(() => new lpsolver().Optimise(field, ref designLimits, ref best, null, null));

            // Both flags come back combined in one clash.
            Assert.Equal(ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB, clash.ConstraintTypes);
        }
    }
}
