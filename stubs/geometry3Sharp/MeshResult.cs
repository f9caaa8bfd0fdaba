// Stands in for geometry3Sharp's g3.MeshResult (the package is not served): the outcome of a mesh
// edit.
namespace g3
{
    public enum MeshResult
    {
        Ok,
        Failed_NotATriangle,
        Failed_NotAVertex,
        Failed_VertexStillReferenced
    }
}
