using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using ControlGradeDesign.HelperCode.ProgressiveMesh;
using g3;

namespace ControlGradeDesign
{
    /// <summary>
    /// Thinning of surface meshes for the DXF and Ezigrade exports, with the progressive mesh.
    /// </summary>
    public static class MeshSimplificationExtensions
    {
        /// <summary>
        /// A copy of the mesh thinned to the percentage (1 to 100) of its triangles: the cheapest
        /// vertex (flat ground first) is collapsed into a neighbour, over and over, as
        /// ProgressiveMesh.Generate does, until few enough triangles are left. Vertices on the
        /// mesh's edge stay, so the outline is kept; the thinning stops early when only such
        /// collapses are left. The vertices keep their positions.
        /// </summary>
        public static DMesh3 SimplifyMeshByTrianglePercentage(this DMesh3 mesh, double percentage,
            ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            if (mesh == null)
            {
                return null;
            }

            var target = (int)Math.Ceiling(mesh.TriangleCount * Math.Max(0d, Math.Min(percentage, 100d)) / 100d);
            if (target >= mesh.TriangleCount)
            {
                return new DMesh3(mesh, true, false, false, false);
            }

            // The progressive mesh numbers the vertices from 0; ids maps them back.
            var ids = mesh.VertexIndices().ToList();
            var index = new Dictionary<int, int>(ids.Count);
            var vertexes = new List<Vec3>(ids.Count);
            foreach (var id in ids)
            {
                var v = mesh.GetVertex(id);
                index[id] = vertexes.Count;
                vertexes.Add(new Vec3((float)v.x, (float)v.y, (float)v.z));
            }
            var triangles = new List<TriangleIndexes>(mesh.TriangleCount);
            foreach (var t in mesh.Triangles())
            {
                var triangle = new TriangleIndexes();
                triangle.VertexIndex[0] = index[t.a];
                triangle.VertexIndex[1] = index[t.b];
                triangle.VertexIndex[2] = index[t.c];
                triangles.Add(triangle);
            }

            var progressive = new ProgressiveMesh(vertexes, triangles);
            progressive.AddVertexWeightings(v => ProgressiveMesh.IsHullVertex(v) ? double.MaxValue : 0.0);
            progressive.ComputeAllEdgeCollapseCosts();

            // Cheapest first, the earliest vertex on ties, as MinimumCostEdge picks them.
            var queue = new SortedSet<Vertex>(Comparer<Vertex>.Create((a, b) =>
            {
                var byCost = a.CollapseCost.CompareTo(b.CollapseCost);
                return byCost != 0 ? byCost : a.ID.CompareTo(b.ID);
            }));
            foreach (var v in progressive.Vertices)
            {
                queue.Add(v);
            }

            var start = progressive.Triangles.Count;
            var lastReported = -1;
            while (progressive.Triangles.Count > target && queue.Count > 0)
            {
                canceller.ThrowIfCancellationRequested();
                var v = queue.Min;
                // Edge vertices and collapses that would fold the surface over cost this much.
                if (v.CollapseCost >= double.MaxValue)
                {
                    break;
                }

                // Collapse works out the costs of the vertex's neighbours again, so they leave the
                // queue until it has.
                var neighbours = v.Neighbours.ToList();
                queue.Remove(v);
                foreach (var n in neighbours)
                {
                    queue.Remove(n);
                }
                progressive.Collapse(v, v.CollapseToCandidate);
                foreach (var n in neighbours)
                {
                    queue.Add(n);
                }

                var progress = (int)(100L * (start - progressive.Triangles.Count) / Math.Max(1, start - target));
                if (progress != lastReported)
                {
                    lastReported = progress;
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs(Math.Min(100, progress), null));
                }
            }

            var result = new DMesh3();
            var newIds = new Dictionary<int, int>();
            int vertexOf(Vertex v)
            {
                if (!newIds.TryGetValue(v.ID, out var newId))
                {
                    newId = result.AppendVertex(mesh.GetVertex(ids[v.ID]));
                    newIds[v.ID] = newId;
                }
                return newId;
            }
            foreach (var t in progressive.Triangles)
            {
                var a = vertexOf(t.Vertexes[0]);
                var b = vertexOf(t.Vertexes[1]);
                var c = vertexOf(t.Vertexes[2]);
                if (a != b && b != c && a != c)
                {
                    result.AppendTriangle(a, b, c);
                }
            }
            return result;
        }
    }
}
