/*
 * Checks that ProgressiveMesh blocks an edge collapse that flips a neighbouring face, even when
 * the flipped face is not exactly reversed.
 */
using System.Collections.Generic;
using ControlGradeDesign.HelperCode.ProgressiveMesh;
using Xunit;

namespace ControlGradeDesign.Tests
{
    public class ProgressiveMeshTests
    {
        private static TriangleIndexes triangle(int a, int b, int c)
        {
            var t = new TriangleIndexes();
            t.VertexIndex[0] = a;
            t.VertexIndex[1] = b;
            t.VertexIndex[2] = c;
            return t;
        }

        [Fact]
        public void CollapseThatTurnsAFaceOverIsBlocked()
        {
            // Moving vertex 0 onto vertex 1 turns the face 0-2-3 over, though not exactly opposite.
            var mesh = new ProgressiveMesh(
                new List<Vec3> { new Vec3(0f, 0f, 0f), new Vec3(1f, 0f, 0f), new Vec3(0.5f, 1f, 0.1f), new Vec3(0.5f, -1f, 0.3f) },
                new List<TriangleIndexes> { triangle(0, 1, 2), triangle(0, 2, 3) });

            // Face 0-2-3 has normal (0.4, -0.1, -1). After the move it becomes face 1-2-3 with
            // normal (0.4, 0.1, 1), and the dot product of the two is -0.85. The face has turned
            // over, so the cost must be double.MaxValue.
            Assert.Equal(double.MaxValue, mesh.ComputeEdgeCollapseCost(mesh.Vertices[0], mesh.Vertices[1]));
        }
    }
}
