using System;
using CommonWindows.HelperCode;
using Xunit;

namespace CommonWindows.Tests
{
    public class DirtBalancingOptionsTests
    {
        private const double NULL = -9999;

        private static double[,] original() => new double[,] { { 10, 11, 12 }, { 13, NULL, 15 }, { 9, 10, 14 } };

        private static double[,] design() => new double[,] { { 11, 11, 11 }, { 11, 11, 11 }, { 11, 11, NULL } };

        /// <summary>Compacted fill minus cut over the ratio, for 2 m cells where both grids hold values.</summary>
        private static double importNeeded(double[,] originalGrid, double[,] designGrid, double ratio)
        {
            double fill = 0, cut = 0;
            for (var r = 0; r < 3; r++)
                for (var c = 0; c < 3; c++)
                {
                    if (originalGrid[r, c] == NULL || designGrid[r, c] == NULL)
                        continue;
                    var d = (designGrid[r, c] - originalGrid[r, c]) * 4;
                    if (d > 0) fill += d; else cut -= d;
                }

            return fill - cut / ratio;
        }

        [Theory]
        [InlineData(false, 0, 5)]      // export 5 m³ without compaction
        [InlineData(true, 0, 0)]       // balance with compaction
        [InlineData(false, 500, 0)]    // more import than the whole area holds
        public void BalanceGrid_meets_the_asked_import_or_export(bool compaction, double import, double export)
        {
            var options = new DirtBalancingOptions { CompactionRatio = 1.25, IsCompactionRatioSelected = true };
            options.IsCompactionRatioSelected = compaction;
            options.ImportCubicMeters = import;
            options.ExportCubicMeters = export;
            options.IsImportSelected = import > 0;
            options.IsExportSelected = export > 0;
            var grid = design();

            var result = options.BalanceGrid(original(), ref grid, NULL, 2);

            Assert.Same(grid, result);
            Assert.Equal(import - export, importNeeded(original(), grid, compaction ? 1.25 : 1), 6);
            Assert.Equal(NULL, grid[2, 2]);
            Assert.Equal(grid[0, 0], grid[1, 1]); // one shift for every design cell, the one over a null original too
        }

        [Fact]
        public void BalanceGrid_applies_a_chosen_vertical_shift_and_nothing_when_nothing_is_chosen()
        {
            var options = new DirtBalancingOptions { VerticalShiftMeters = -0.5 };
            var grid = design();
            options.BalanceGrid(original(), ref grid, NULL, 2);
            Assert.Equal(design(), grid);

            options.IsVerticalShiftSelected = true;
            options.BalanceGrid(original(), ref grid, NULL, 2);
            Assert.Equal(10.5, grid[0, 1]);
            Assert.Equal(NULL, grid[2, 2]);
        }

        [Fact]
        public void Choices_exclude_each_other_and_a_forced_compaction_ratio_stays_on_while_shown()
        {
            var options = new DirtBalancingOptions(DirtBalancing.ForceCompactionRatioUncheckCompactionShown, false, true) { IsImportSelected = true };
            options.IsExportSelected = true;
            options.IsCompactionRatioSelected = false;
            Assert.False(options.IsImportSelected);
            Assert.True(options.IsCompactionRatioSelected);
            Assert.Equal(-options.ExportCubicMeters, options.ImportExportCubicMetersEffective);

            options.IsVerticalShiftSelected = true;
            Assert.False(options.IsExportSelected);
            Assert.False(options.IsVolumetric);

            options.CompactionShown = false;
            Assert.Null(options.CompactionRatioEffective);
            Assert.Throws<ArgumentOutOfRangeException>(() => options.CompactionRatio = 0);
        }
    }
}
