using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using Shapes2DHelper;
using Xunit;

namespace Shapes2DHelper.Tests
{
    // Only the XYZPoint paths of LineSimplifier load no WPF type; System.Windows.Point (Polygon,
    // PolygonMath, PolylineHelpers) cannot load on Linux.
    public class LineSimplifierTests
    {
        private static List<XYZPoint> path(params double[] xyz)
        {
            var points = new List<XYZPoint>();
            for (int i = 0; i < xyz.Length; i += 3)
                points.Add(new XYZPoint(xyz[i], xyz[i + 1], xyz[i + 2]));
            return points;
        }

        private static double[] flat(IEnumerable<XYZPoint> points)
        {
            return points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
        }

        [Fact]
        public void SimplifyingALineKeepsOnlyPointsFartherThanTheTolerance()
        {
            var line = path(0, 0, 0, 1, 0.1, 0, 2, 1, 0, 3, 0.1, 0, 4, 0, 0);

            var reduced = LineSimplifier.DouglasPeuckerReduction2D(line, 0.5);

            Assert.Equal(new double[] { 0, 0, 0, 2, 1, 0, 4, 0, 0 }, flat(reduced));
        }

        [Theory]
        // A point in the middle of the first edge.
        [InlineData(new double[] { 0, 0, 0, 5, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0, 0, 0, 0 })]
        // A point in the middle of the closing edge, at the seam.
        [InlineData(new double[] { 0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0, 0, 5, 0, 0, 0, 0 })]
        public void SimplifyingAClosedRingDropsStraightPointsAndStaysClosed(double[] ring)
        {
            var reduced = LineSimplifier.DouglasPeuckerReduction2DMaybeRing(path(ring), 0.1);

            Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0, 0, 0, 0 }, flat(reduced));
        }

        [Fact]
        public void ALineOfOneRepeatedPointComesBackAsItsTwoEnds()
        {
            var standing = path(3, 4, 5, 3, 4, 5, 3, 4, 5, 3, 4, 5);

            var reduced = LineSimplifier.DouglasPeuckerReduction2D(standing, 1);

            Assert.Equal(new double[] { 3, 4, 5, 3, 4, 5 }, flat(reduced));
        }
    }
}
