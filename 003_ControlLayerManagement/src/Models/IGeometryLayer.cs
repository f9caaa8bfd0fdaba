using System.Windows;
using CommonLib.HelperCode;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// A layer whose vertices the geometry editor and the geometry actions can edit. Vertex indices
    /// count over all of the layer's vertices.
    /// </summary>
    public interface IGeometryLayer
    {
        int UtmZone { get; set; }

        string UtmNs { get; set; }

        int VertexCount { get; }

        Point GetVertex(int vertex);

        bool MoveVertex(int vertex, int feature, Point coordinates);

        bool DeleteVertex(int index);

        bool AddVertex(Point coordinates, int feature);

        bool InsertVertex(int insertAfter, int insertBefore, Point point);

        GeometryState GetGeometryState();

        void ApplyGeometryState(GeometryState state);

        GeometryValidityErrors IsGeometryValidAndTryFix();
    }
}
