using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// A mesh vertex with the faces that use it, the vertices it shares an edge with, and the
    /// cheapest collapse found for it.
    /// </summary>
    public class Vertex
    {
        public Vec3 Source;
        public int ID;
        public List<Triangle> Faces = new List<Triangle>();
        public List<Vertex> Neighbours = new List<Vertex>();
        public double CollapseCost;
        public Vertex CollapseToCandidate;
        /// <summary>
        /// Added to every collapse cost that moves this vertex or a neighbour of it; a large weight
        /// keeps the vertex (hull vertices get double.MaxValue).
        /// </summary>
        public double VertexWeight;

        /// <summary>
        /// Adds the vertex to the mesh, at the end of its Vertices.
        /// </summary>
        public Vertex(Vec3 source, int id, ProgressiveMesh mesh)
        {
            Source = source;
            ID = id;
            mesh.Vertices.Add(this);
        }

        /// <summary>
        /// Takes the vertex out of the mesh, with every face still using it.
        /// </summary>
        public void Delete(ProgressiveMesh mesh)
        {
            for (int i = Faces.Count - 1; i >= 0; i--)
            {
                Faces[i].Delete(mesh);
            }

            // No face is left, so no neighbour shares one with this vertex any more.
            foreach (var neighbour in Neighbours)
            {
                neighbour.Neighbours.Remove(this);
            }
            Neighbours.Clear();

            mesh.Vertices.Remove(this);
        }

        internal void AddNeighbour(Vertex v)
        {
            if (v != this && !Neighbours.Contains(v))
            {
                Neighbours.Add(v);
            }
        }

        /// <summary>
        /// Drops v from the neighbours unless a face still holds both.
        /// </summary>
        internal void RemoveIfNonNeighbour(Vertex v)
        {
            if (!Neighbours.Contains(v))
            {
                return;
            }

            foreach (var face in Faces)
            {
                if (face.HasVertex(v))
                {
                    return;
                }
            }

            Neighbours.Remove(v);
        }
    }
}
