using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// A mesh face: three vertices, its unit normal and its three edges.
    /// </summary>
    public class Triangle
    {
        public Vertex[] Vertexes = new Vertex[3];
        public Vec3 Normal;
        public List<Edge> Edges = new List<Edge>();

        private readonly ProgressiveMesh _mesh;

        /// <summary>
        /// Adds the face to the mesh, to each vertex's faces and to the mesh's edges, and makes the
        /// three vertices neighbours.
        /// </summary>
        public Triangle(Vertex v0, Vertex v1, Vertex v2, ProgressiveMesh mesh)
        {
            Vertexes[0] = v0;
            Vertexes[1] = v1;
            Vertexes[2] = v2;
            _mesh = mesh;
            ComputeNormal();

            mesh.Triangles.Add(this);
            for (int i = 0; i < 3; i++)
            {
                Vertexes[i].Faces.Add(this);
                for (int j = 0; j < 3; j++)
                {
                    if (i != j)
                    {
                        Vertexes[i].AddNeighbour(Vertexes[j]);
                    }
                }
            }

            addEdges();
        }

        public bool HasVertex(Vertex v)
        {
            return Vertexes[0] == v || Vertexes[1] == v || Vertexes[2] == v;
        }

        public void ComputeNormal()
        {
            Normal = ComputeNormal(Vertexes[0].Source, Vertexes[1].Source, Vertexes[2].Source);
        }

        /// <summary>
        /// The unit normal of the triangle a, b, c (counter-clockwise seen from its side); zero when
        /// the three points are in a line.
        /// </summary>
        public static Vec3 ComputeNormal(Vec3 a, Vec3 b, Vec3 c)
        {
            return Vec3.Cross(b - a, c - a).Normalized();
        }

        /// <summary>
        /// False when two corners fall on the same position, as for a face on an edge being
        /// collapsed.
        /// </summary>
        public static bool IsWellFormed(Vec3 a, Vec3 b, Vec3 c)
        {
            return a != b && b != c && a != c;
        }

        /// <summary>
        /// Takes the face out of the mesh, its vertices and its edges; vertices that no longer share
        /// a face stop being neighbours.
        /// </summary>
        public void Delete(ProgressiveMesh mesh)
        {
            mesh.Triangles.Remove(this);
            removeEdges();

            for (int i = 0; i < 3; i++)
            {
                Vertexes[i]?.Faces.Remove(this);
            }

            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (Vertexes[i] == null || Vertexes[j] == null)
                {
                    continue;
                }

                Vertexes[i].RemoveIfNonNeighbour(Vertexes[j]);
                Vertexes[j].RemoveIfNonNeighbour(Vertexes[i]);
            }
        }

        /// <summary>
        /// Moves the corner at oldVertex to newVertex, updating faces, neighbours, edges and the
        /// normal.
        /// </summary>
        public void ReplaceVertex(Vertex oldVertex, Vertex newVertex)
        {
            removeEdges();

            for (int i = 0; i < 3; i++)
            {
                if (Vertexes[i] == oldVertex)
                {
                    Vertexes[i] = newVertex;
                }
            }

            oldVertex.Faces.Remove(this);
            if (!newVertex.Faces.Contains(this))
            {
                newVertex.Faces.Add(this);
            }

            for (int i = 0; i < 3; i++)
            {
                oldVertex.RemoveIfNonNeighbour(Vertexes[i]);
                Vertexes[i].RemoveIfNonNeighbour(oldVertex);
            }

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (i != j)
                    {
                        Vertexes[i].AddNeighbour(Vertexes[j]);
                    }
                }
            }

            ComputeNormal();
            addEdges();
        }

        private void addEdges()
        {
            Edges.Clear();
            for (int i = 0; i < 3; i++)
            {
                var edge = new Edge { V1 = Vertexes[i], V2 = Vertexes[(i + 1) % 3] };
                Edges.Add(_mesh.AddEdge(edge, this));
            }
        }

        /// <summary>
        /// Leaves this face's edges; an edge left with no face is dropped from the mesh.
        /// </summary>
        private void removeEdges()
        {
            foreach (var edge in Edges)
            {
                edge.Faces.Remove(this);
                if (edge.Faces.Count == 0)
                {
                    var key = edge.HalfEdgePosition;
                    if (_mesh.Edges.TryGetValue(key, out var stored) && stored == edge)
                    {
                        _mesh.Edges.Remove(key);
                    }
                }
            }
            Edges.Clear();
        }
    }
}
