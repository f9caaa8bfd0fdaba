// Stand-in for the display maker's RallaRia.EIC SDK (not served): the task region of a log block.
using RallaRia.EIC.Models.RCD.Datagroup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.RepresentationSystem;
using System;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Log
{
    public interface ILogTaskRegion
    {
        int CropSeason { get; }
        DateTime LocalTimeStamp { get; }
        DateTime UtcTimeStamp { get; }
        VariableNumber LogInterval { get; }
        INamedObject Operator { get; }
        ILogTaskRegionSpatialShapeLayer SpatialLayer { get; }
        IList<ILogOperation> LogOperations { get; }
        IList<ITaskMeasurement> TaskMeasurements { get; }
    }
}
