using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// Undirected edge: V1 and V2 may be in either order. The mesh keys edges by midpoint, so
    /// adjacent triangles share one Edge.
    /// </summary>
    public class Edge
    {
        public Vertex V1;
        public Vertex V2;
        public HashSet<Triangle> Faces = new HashSet<Triangle>();

        /// <summary>
        /// Get the position of the middle of the edge
        /// </summary>
        public Vec3 HalfEdgePosition
        {
            get
            {
                // Midpoint of the two vertex positions, e.g. (0,0,0) and (2,4,6) give (1,2,3).
                return (V1.Source + V2.Source) / 2.0f;
            }
        }

        /// <summary>
        /// Check if a vertex is contained within this edge
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public bool Contains(Vertex v)
        {
            return V1 == v || V2 == v;
        }
    }
}
