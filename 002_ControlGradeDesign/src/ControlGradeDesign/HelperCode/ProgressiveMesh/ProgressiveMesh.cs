using System;
using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// Simplifies a mesh by repeatedly collapsing the cheapest vertex into a neighbour, recording
    /// the removal order in Generate.
    /// </summary>
    public class ProgressiveMesh
    {
        public List<Vertex> Vertices = new List<Vertex>();
        public List<Vertex> PreCollapseVertices = new List<Vertex>();
        public List<Triangle> Triangles = new List<Triangle>();
        /// <summary>
        /// Keyed by edge midpoint using exact Vec3 equality, so two edges sharing a midpoint share
        /// an entry.
        /// </summary>
        public Dictionary<Vec3, Edge> Edges = new Dictionary<Vec3, Edge>();

        public ProgressiveMesh(List<Vec3> vertexes, List<TriangleIndexes> triangles)
        {
            // Vertices must exist before faces, because AddFaces looks them up by index.
            AddVerticies(vertexes);
            AddFaces(triangles);
        }

        /// <summary>
        /// Create a list of vertexes from a list of points
        /// </summary>
        /// <param name="vert"></param>
        public void AddVerticies(List<Vec3> vert)
        {
            for (int i = 0; i < vert.Count; i++)
            {
                // AddFaces reads vertices from Vertices by position, so vertex i must end up at
                // position i.
                new Vertex(vert[i], i, this);
            }
        }

        /// <summary>
        /// Create a list of faces from a list of triangles
        /// </summary>
        /// <param name="tri"></param>
        public void AddFaces(List<TriangleIndexes> tri)
        {
            for (int i = 0; i < tri.Count; i++)
            {
                // Indexes are positions in the list given to AddVerticies; an out-of-range index
                // throws.
                new Triangle(Vertices[tri[i].VertexIndex[0]], Vertices[tri[i].VertexIndex[1]], Vertices[tri[i].VertexIndex[2]], this);
            }
        }

        /// <summary>
        /// Compute the quadratic error if we remove a vertex
        /// </summary>
        /// <param name="moveFrom"></param>
        /// <param name="moveTo"></param>
        /// <returns></returns>
        public double ComputeEdgeCollapseCost(Vertex moveFrom, Vertex moveTo)
        {
            // Compute the edge length
            double edgeLength = (moveTo.Source - moveFrom.Source).Length();

            // Find the maximum curvature of the triangles surrounding the vertex
            double maxCurvature = 0;

            // Holds all the overlapping faces
            List<Triangle> commonTriangles = new List<Triangle>();

            // Find all the common faces between moveFrom and moveTo
            int n = 0;
            // Faces holding both vertices are the ones lying on the collapsed edge.
            for (; n < moveFrom.Faces.Count; n++)
            {
            	// Keep this face if it is contained within both moveTo and moveFrom's face
            	if (moveFrom.Faces[n].HasVertex(moveTo))
            	{
            		commonTriangles.Add(moveFrom.Faces[n]);
            	}
            }

            // Measure the curvature for the removal of moveFrom
            n = 0;
            for (; n < moveFrom.Faces.Count; n++)
            {
                // Store the max curvature except for the ones who share a face with moveFrom and moveTo
                double coplanarity = 1;
                for (int i = 0; i < commonTriangles.Count; i++)
                {
                    // Store the coplanarity of each face
                    double dot = Vec3.Dot(moveFrom.Faces[n].Normal, commonTriangles[i].Normal);
                    // (1 - dot) / 2 maps a dot of 1 to 0 (same facing), 0 to 0.5 and -1 to 1. Each
                    // face keeps its lowest value, and the cost takes the highest of those.
                    coplanarity = Math.Min(coplanarity, (1.0 - dot) / 2.0);
                }
                // Since we are looking for the highest curvature, take the max of current cost and previous
                maxCurvature = Math.Max(maxCurvature, coplanarity);
            }

            // Actually compute the cost to remove the vertex
            double edgeCollapseCost = edgeLength * maxCurvature;

            // Weight could come from being along a region's border, Hull vertex
            edgeCollapseCost += moveFrom.VertexWeight;

            // Copy over the neighbours
            List<Triangle> neighbours = new List<Triangle>();
            neighbours.AddRange(moveFrom.Faces);

            foreach (Triangle neighbour in neighbours)
            {
                Vec3 original1 = neighbour.Vertexes[0].Source;
                Vec3 original2 = neighbour.Vertexes[1].Source;
                Vec3 original3 = neighbour.Vertexes[2].Source;

                Vec3 collapsed1 = neighbour.Vertexes[0].Source;
                Vec3 collapsed2 = neighbour.Vertexes[1].Source;
                Vec3 collapsed3 = neighbour.Vertexes[2].Source;

                // Vertices are matched by position, not by reference.
                if (original1 == moveFrom.Source) { collapsed1 = moveTo.Source; }

                if (original2 == moveFrom.Source) { collapsed2 = moveTo.Source; }

                if (original3 == moveFrom.Source) { collapsed3 = moveTo.Source; }

                // Only triangles still well formed after the collapse are tested for flipping. The
                // others add their third vertex's weight below.
                if (Triangle.IsWellFormed(collapsed1, collapsed2, collapsed3))
                {
                    Vec3 originalNormal = Triangle.ComputeNormal(original1, original2, original3);
                    Vec3 collapsedNormal = Triangle.ComputeNormal(collapsed1, collapsed2, collapsed3);

                    // Only a face whose normal turns to point away from its original facing blocks the collapse
                    if (Vec3.Dot(originalNormal, collapsedNormal) >= 0)
                        continue;

                    // Marks the collapse as blocked; a cost this high is picked last.
                    edgeCollapseCost = double.MaxValue;
                    break;
                }

                Vertex vertex = null;
                // Find the neighbor that changed
                if (collapsed1 != moveTo.Source && collapsed1 != moveFrom.Source)
                {
                    vertex = neighbour.Vertexes[0];
                }

                if (collapsed2 != moveTo.Source && collapsed2 != moveFrom.Source)
                {
                    vertex = neighbour.Vertexes[1];
                }

                if (collapsed3 != moveTo.Source && collapsed3 != moveFrom.Source)
                {
                    vertex = neighbour.Vertexes[2];
                }

                edgeCollapseCost += vertex.VertexWeight;
            }

            return edgeCollapseCost;
        }

        /// <summary>
        /// Stores on v its cheapest neighbour to collapse into and that cost.
        /// </summary>
        public void ComputeEdgeCostAtVertex(Vertex v)
        {
            // if Neighbors don't exist, the vertex is alone
            if(v.Neighbours.Count == 0)
            {
                v.CollapseToCandidate = null;
                // -0.01 sorts below every non-negative cost, so a vertex with no neighbours is
                // removed first, with no target.
                v.CollapseCost = -.01;
                return;
            }

            v.CollapseCost = double.MaxValue;
            v.CollapseToCandidate = null;

            // Loop through neighbours to find the edge with least collapse cost
            for (int i = 0; i < v.Neighbours.Count; i++)
            {
                double cost = ComputeEdgeCollapseCost(v, v.Neighbours[i]);
                // Strict less-than: if every neighbour costs double.MaxValue, the candidate stays
                // null and Generate deletes the vertex without a target.
                if (cost < v.CollapseCost)
                {
                    v.CollapseToCandidate = v.Neighbours[i];
                    v.CollapseCost = cost;
                }
            }
        }

        /// <summary>
        /// Compute the collapse cost for all vertices
        /// </summary>
        public void ComputeAllEdgeCollapseCosts()
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                ComputeEdgeCostAtVertex(Vertices[i]);
            }
        }

        /// <summary>
        /// Collapse the edge at v1 and v2 together
        /// </summary>
        /// <param name="fromVertex"></param>
        /// <param name="toVertex"></param>
        public void Collapse(Vertex fromVertex, Vertex toVertex)
        {
            // If we collapse to no vertex, just collapse the faces
            if (toVertex == null)
            {
                // Get rid of the entire face and collapse the edge if there is no neighbour
                fromVertex.Delete(this);
                return; // We're done collapsing!
            }

            // Get all the vertexes that are neighbouring the fromVertex
            List<Vertex> vertexNeighbours = new List<Vertex>();
            int i = 0;
            for (; i < fromVertex.Neighbours.Count; i++)
            {
                vertexNeighbours.Add(fromVertex.Neighbours[i]);
            }

            // Delete triangles on edge (fromV, toV) Must iterate in reverse to not affect Faces list
            for (i = fromVertex.Faces.Count - 1; i >= 0; i--)
            {
                if (fromVertex.Faces[i].HasVertex(toVertex))
                {
                    fromVertex.Faces[i].Delete(this);
                }
            }

            //update remaining triangles from fromV to toV
            for (i = fromVertex.Faces.Count - 1; i >= 0; i--)
            {
                fromVertex.Faces[i].ReplaceVertex(fromVertex, toVertex);
            }

            // Lastly, get rid of the vertex since it has collapsed to another point
            fromVertex.Delete(this);

            //recompute the edge collapse costs in neighborhood
            for (i = 0; i < vertexNeighbours.Count; i++)
            {
                ComputeEdgeCostAtVertex(vertexNeighbours[i]);
            }
        }

        /// <summary>
        /// Throws on an empty list. On ties the earliest vertex wins.
        /// </summary>
        public Vertex MinimumCostEdge()
        {
            // Find the edge with the least cost.
            Vertex minVertex = Vertices[0];
            for (int i = 0; i < Vertices.Count; i++)
            {
                if (Vertices[i].CollapseCost < minVertex.CollapseCost)
                {
                    minVertex = Vertices[i];
                }
            }

            // return the location to collapse from
            return minVertex;
        }

        /// <summary>
        /// Fills permutation[ID] with each vertex's slot in removal order, where the last vertex
        /// removed gets slot 0. simplificationMap[slot] becomes the slot of the vertex it collapsed
        /// into, or -1.
        /// </summary>
        public void Generate(List<int> simplificationMap, List<int> permutation)
        {
            // Create a delegate that takes doubles and returns a vertex weight to qualify what
            // vertexes are removed first
            Func<Vertex, double> getVertexWeight = (Vertex v) => { return IsHullVertex(v) ? double.MaxValue : 0.0; };

            // Pass our delegate to get vertex weights, which will be added to collapse cost
            AddVertexWeightings(getVertexWeight);

            // Compute the cost of every potential collapse
            ComputeAllEdgeCollapseCosts();

            // Initialize the simplification map and permutation
            simplificationMap.Clear();
            // Both lists are zero-filled to the vertex count so the loop can write by index.
            simplificationMap.AddRange(new int[Vertices.Count]);

            permutation.Clear();
            permutation.AddRange(new int[Vertices.Count]);

            // Store initial list of Vertices
            PreCollapseVertices.AddRange(Vertices);
            // Collapse all edges in the list starting with least cost
            while (Vertices.Count > 0)
            {
                Vertex v = MinimumCostEdge();
                // With 3 vertices, the first removed gets slot 2 and the last gets slot 0.
                permutation[v.ID] = (Vertices.Count - 1);
                simplificationMap[Vertices.Count - 1] = v.CollapseToCandidate != null ? v.CollapseToCandidate.ID : -1;

                // Collapse
                Collapse(v, v.CollapseToCandidate);
            }

            // Reverse changes for every collapse in simplification list
            for (int i = 0; i < simplificationMap.Count; i++)
            {
                if (simplificationMap[i] > -1)
                {
                    // Converts target IDs to slots. A target is still present when its source is
                    // removed, so its slot is always lower than the entry's own.
                    simplificationMap[i] = permutation[simplificationMap[i]];
                }
            }
        }

        #region Various Functions
        /// <summary>
        /// Add a new edge to our dictionary
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="borderingTriangle"></param>
        /// <returns></returns>
        internal Edge AddEdge(Edge edge, Triangle borderingTriangle)
        {
            // Returns the stored edge, which may differ from the argument; callers must use the
            // result.
            Edge result = null;

            // Check to see if we have one from before
            if (!Edges.TryGetValue(edge.HalfEdgePosition, out result))
            {
                // Put the edge in our dictionary
                Edges.Add(edge.HalfEdgePosition, edge);
                result = edge;
            }
            // Make sure to add the neighbouring triangle to the edge
            result.Faces.Add(borderingTriangle);
            return result;
        }

        /// <summary>
        /// Add a weight to each vertex for use when collapsing them
        /// </summary>
        public void AddVertexWeightings(Func<Vertex, double> getVertexWeight)
        {
            ComputeVertexWeights(getVertexWeight);
        }

        /// <summary>
        /// Loop through all verticies calling a Func to compute the vertex weight.
        /// </summary>
        public void ComputeVertexWeights(Func<Vertex, double> getVertexWeight)
        {
            foreach (var v in Vertices)
            {
                // Adds to the existing weight rather than replacing it, so repeated calls
                // accumulate.
                v.VertexWeight += getVertexWeight.Invoke(v);
            }
        }

        /// <summary>
        /// Check if the vertex is a hull vertex or not
        /// </summary>
        /// <param name="vertex"></param>
        /// <returns></returns>
        public static bool IsHullVertex(Vertex vertex)
        {
            // for each neighboring triangle, get the edge
            foreach (var t in vertex.Faces)
            {
                foreach (var e in t.Edges)
                {
                    // Only check edges that have our vertex
                    if (!e.Contains(vertex))
                        continue;

                    // If an edge on the triangle only contains one triangle, it is edge of mesh.
                    if (e.Faces.Count == 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
