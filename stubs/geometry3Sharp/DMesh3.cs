// Stands in for geometry3Sharp's g3.DMesh3 (the package is not served): a triangle mesh whose
// vertices and triangles keep their ids when others are removed, so ids may have gaps.
using System;
using System.Collections.Generic;

namespace g3
{
    public class DMesh3
    {
        private readonly List<Vector3d> _vertices = new List<Vector3d>();
        private readonly List<bool> _vertexAlive = new List<bool>();
        private readonly List<int> _vertexTriangleCount = new List<int>();
        private readonly List<Index3i> _triangles = new List<Index3i>();
        private readonly List<bool> _triangleAlive = new List<bool>();

        public DMesh3()
        {
        }

        /// <summary>
        /// Copies the vertices and triangles of copy. With bCompact the ids are renumbered without
        /// gaps; otherwise they stay as in copy. The stand-in holds no normals, colours or UVs, so
        /// the other flags have nothing to copy.
        /// </summary>
        public DMesh3(DMesh3 copy, bool bCompact = false, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
        {
            if (copy == null)
                throw new ArgumentNullException(nameof(copy));

            if (!bCompact)
            {
                _vertices.AddRange(copy._vertices);
                _vertexAlive.AddRange(copy._vertexAlive);
                _vertexTriangleCount.AddRange(copy._vertexTriangleCount);
                _triangles.AddRange(copy._triangles);
                _triangleAlive.AddRange(copy._triangleAlive);
                VertexCount = copy.VertexCount;
                TriangleCount = copy.TriangleCount;
                return;
            }

            var newIds = new int[copy._vertices.Count];
            foreach (var vID in copy.VertexIndices())
                newIds[vID] = AppendVertex(copy._vertices[vID]);
            foreach (var t in copy.Triangles())
                AppendTriangle(newIds[t.a], newIds[t.b], newIds[t.c]);
        }

        public int VertexCount { get; private set; }

        public int TriangleCount { get; private set; }

        /// <summary>
        /// One more than the highest vertex id handed out.
        /// </summary>
        public int MaxVertexID => _vertices.Count;

        public int AppendVertex(Vector3d v)
        {
            _vertices.Add(v);
            _vertexAlive.Add(true);
            _vertexTriangleCount.Add(0);
            VertexCount++;
            return _vertices.Count - 1;
        }

        /// <summary>
        /// Adds the triangle v0, v1, v2 and returns its id. Throws when a vertex id is not in the
        /// mesh.
        /// </summary>
        public int AppendTriangle(int v0, int v1, int v2)
        {
            if (!IsVertex(v0) || !IsVertex(v1) || !IsVertex(v2))
                throw new ArgumentException("A vertex of the triangle is not in the mesh.");

            _triangles.Add(new Index3i(v0, v1, v2));
            _triangleAlive.Add(true);
            _vertexTriangleCount[v0]++;
            _vertexTriangleCount[v1]++;
            _vertexTriangleCount[v2]++;
            TriangleCount++;
            return _triangles.Count - 1;
        }

        public bool IsVertex(int vID) => vID >= 0 && vID < _vertices.Count && _vertexAlive[vID];

        public bool IsTriangle(int tID) => tID >= 0 && tID < _triangles.Count && _triangleAlive[tID];

        public Vector3d GetVertex(int vID)
        {
            if (!IsVertex(vID))
                throw new ArgumentOutOfRangeException(nameof(vID), "Not a vertex of the mesh.");
            return _vertices[vID];
        }

        /// <summary>
        /// Moves the vertex to a new position.
        /// </summary>
        public void SetVertex(int vID, Vector3d vNewPos)
        {
            if (!IsVertex(vID))
                throw new ArgumentOutOfRangeException(nameof(vID), "Not a vertex of the mesh.");
            _vertices[vID] = vNewPos;
        }

        /// <summary>
        /// Removes the vertex; with bRemoveAllTriangles the triangles using it go first (their
        /// other vertices stay). Fails when triangles still use it.
        /// </summary>
        public MeshResult RemoveVertex(int vID, bool bRemoveAllTriangles = true, bool bPreserveManifold = false)
        {
            if (!IsVertex(vID))
                return MeshResult.Failed_NotAVertex;

            if (bRemoveAllTriangles && _vertexTriangleCount[vID] > 0)
            {
                for (var tID = 0; tID < _triangles.Count; tID++)
                {
                    var t = _triangles[tID];
                    if (_triangleAlive[tID] && (t.a == vID || t.b == vID || t.c == vID))
                        RemoveTriangle(tID, false);
                }
            }
            if (_vertexTriangleCount[vID] > 0)
                return MeshResult.Failed_VertexStillReferenced;

            _vertexAlive[vID] = false;
            VertexCount--;
            return MeshResult.Ok;
        }

        public Index3i GetTriangle(int tID)
        {
            if (!IsTriangle(tID))
                throw new ArgumentOutOfRangeException(nameof(tID), "Not a triangle of the mesh.");
            return _triangles[tID];
        }

        /// <summary>
        /// Removes the triangle; with bRemoveIsolatedVertices its vertices that no other triangle
        /// uses go too.
        /// </summary>
        public MeshResult RemoveTriangle(int tID, bool bRemoveIsolatedVertices = true)
        {
            if (!IsTriangle(tID))
                return MeshResult.Failed_NotATriangle;

            var t = _triangles[tID];
            _triangleAlive[tID] = false;
            TriangleCount--;
            foreach (var vID in new[] { t.a, t.b, t.c })
            {
                _vertexTriangleCount[vID]--;
                if (bRemoveIsolatedVertices && _vertexTriangleCount[vID] == 0 && _vertexAlive[vID])
                {
                    _vertexAlive[vID] = false;
                    VertexCount--;
                }
            }

            return MeshResult.Ok;
        }

        public IEnumerable<int> VertexIndices()
        {
            for (var i = 0; i < _vertices.Count; i++)
            {
                if (_vertexAlive[i])
                    yield return i;
            }
        }

        public IEnumerable<int> TriangleIndices()
        {
            for (var i = 0; i < _triangles.Count; i++)
            {
                if (_triangleAlive[i])
                    yield return i;
            }
        }

        public IEnumerable<Index3i> Triangles()
        {
            for (var i = 0; i < _triangles.Count; i++)
            {
                if (_triangleAlive[i])
                    yield return _triangles[i];
            }
        }
    }
}
