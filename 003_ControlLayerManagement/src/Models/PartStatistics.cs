using System;
using VectorStructures.Boundaries;


namespace ControlLayerManagement.Models
{
    /// <summary>
    /// This is used to bind to the data grid. Only objects of this type can be inserted to the DataGrid.
    /// </summary>
    public class PartStatistics : IComparable
    {
        public string Title;
        public string Statistics;
        public GeometryLayerVariables BoundaryLayer;
        public RegionPolygon BoundaryPart;
        public int CompareTo(object obj)
        {
            var p = obj as PartStatistics;
            if (p == null)
                return 0;

            return string.Compare(Title, p.Title);
        }
    }
}
