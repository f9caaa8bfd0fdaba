// Stand-in for the display maker's RallaRia.EIC SDK (not served): the logged shapes of a task region, read with a cursor.
using RallaRia.EIC.SpatialTools.Interfaces;
using System;

namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface ILogTaskRegionSpatialShapeLayer
    {
        ISpatialShape CurrentShape { get; }
        DateTime Time { get; }
        ISpatialColumn Elevation { get; }
        ISpatialColumn Heading { get; }
        ISpatialColumn GPSAccuracy { get; }
        ISpatialColumn GPSVerticalAccuracy { get; }
        ISpatialColumn DeltaTime { get; }
        ISpatialColumn DeltaDistance { get; }
        void ResetShapeCursor();
        bool MoveToNextShape();
    }
}
