/*
 * Checks that TraditionalMultifit, given four planar ground segments rising at different rates,
 * returns one design segment per input, each with a grade inside the requested limits and each
 * starting at the height where the one before it ends.
 */
using System.Collections.Generic;
using SurfaceLib.HelperCode;
using Xunit;

namespace SurfaceLib.Tests
{
    public class MultiFitTests
    {
        private static StripSegmentParams plane(double from, double to, double slope, double heightAtFrom)
        {
            // The intercept makes the line reach heightAtFrom at from: plane(10, 20, 0.06, 100.1)
            // gives 100.1 - 0.6 = 99.5.
            return new StripSegmentParams(from, to, -5, 10, new LinearBestFitParams(slope, heightAtFrom - slope * from, 0.5 * (from + to)), null);
        }

        [Fact]
        public void TraditionalMultifitKeepsEachSlopeWithinTheLimitsAndTheJointsLevel()
        {
            // Rising ground (one side of a strip, as MultiFitTwoWay fits it): 1, 6, 2 and 9 % up.
            // Grades are negated slopes, so -3..-0.5 allows rises of 0.5 to 3 %.
            var ground = new List<StripSegmentParams>
            {
                plane(0, 10, 0.01, 100), plane(10, 20, 0.06, 100.1), plane(20, 30, 0.02, 100.7), plane(30, 40, 0.09, 100.9),
            };

            var design = MultiFit.TraditionalMultifit(-3, -0.5, false, 1, ground);

            Assert.Equal(ground.Count, design.Count);
            for (int i = 0; i < design.Count; i++)
            {
                var grade = -100 * design[i].PrimaryFitParams.Slope;
                Assert.InRange(grade, -3 - 1e-9, -0.5 + 1e-9);
                if (i > 0)
                    Assert.Equal(design[i - 1].EndValue(), design[i].StartValue(), 9);
            }
        }
    }
}
