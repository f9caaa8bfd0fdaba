/*
 * Holds three indexes into the vertex list, which ProgressiveMesh.AddFaces resolves into a
 * Triangle.
 */
namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    public class TriangleIndexes
    {
        public TriangleIndexes()
        {
        }

        public int[] VertexIndex = new int[3];
    }
}
