using System;
using System.Linq;
using CommonLib.HelperCode;
using CommonLib.MatrixMath;
using MapLib;
using MapLib.Design_Tools;
using Xunit;

namespace SurfaceLib.Tests
{
    /// <summary>
    /// The rules under the warp, contour bank, flow path, dam and surface boundary tools, on the
    /// coordinates of a real field (UTM, X about 500000, Y about 6000000).
    /// </summary>
    public class DesignRulesTests
    {
        /// <summary>
        /// The warp's thin plate system holds UTM coordinates, so a true pivot can be tiny beside
        /// its largest value; only a zero pivot (a repeated point) makes it singular.
        /// </summary>
        [Fact]
        public void MatrixInverseRefusesOnlyAZeroPivot()
        {
            var m = new Matrix(2, 2);
            m[0, 0] = 1; m[0, 1] = 6e6; m[1, 1] = 1e-8;

            var inverse = m.Invert();

            Assert.Equal(-6e14, inverse[0, 1], 1);
            Assert.Equal(1e8, inverse[1, 1], 6);
            var repeated = new Matrix(2, 2);
            repeated[0, 0] = 1; repeated[0, 1] = 2; repeated[1, 0] = 1; repeated[1, 1] = 2;
            Assert.Throws<SingularMatrixException>(() => repeated.Invert());
        }

        /// <summary>
        /// Flow paths and autodrains step to the neighbour with the steepest drop per metre (a
        /// diagonal is sqrt 2 away), not to the lowest one; a level neighbour when none is lower,
        /// none in a pit.
        /// </summary>
        [Fact]
        public void FlowStepsToTheSteepestNeighbourPerDistance()
        {
            // Falling 0.02 per cell to the west and 0.005 to the north: the north-west cell is the
            // lowest, the west one the steepest.
            var plane = new double[3, 3];
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                    plane[x, y] = 100 + 0.02 * x + 0.005 * y;
            var level = new double[3, 3];
            var pit = new double[3, 3];
            pit[1, 1] = -1;

            var step = GridHelpers.GetLowestNeighbor(new Point<int>(1, 1), plane, -9999, 3, 3);

            Assert.Equal((0, 1), (step.X, step.Y));
            Assert.NotNull(GridHelpers.GetLowestNeighbor(new Point<int>(1, 1), level, -9999, 3, 3));
            Assert.Null(GridHelpers.GetLowestNeighbor(new Point<int>(1, 1), pit, -9999, 3, 3));
        }

        /// <summary>
        /// A dam's floor has no height of its own by default (0), so the default cross-section's
        /// inside batter must end there for the walls to meet the floor.
        /// </summary>
        [Fact]
        public void DefaultDamCrossSectionMeetsTheFloor()
        {
            var profile = new SweepProfile();

            new DamCrossSectionByNumbers().ApplyTo(profile);

            Assert.Equal(new[] { (-2.0, 1.0), (2, 1), (5, 0) }, profile.Nodes.Select(n => (n.X, n.Y)));
        }
    }
}
