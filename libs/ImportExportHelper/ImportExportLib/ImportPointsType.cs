using System.ComponentModel;

namespace ImportExportLib
{
    /// <summary>
    /// What imported points or lines are taken as. The quality-test kinds carry elevations that
    /// are surfaced on import.
    /// </summary>
    public enum ImportPointsType
    {
        [Description("Drain line")]
        DrainLine,

        [Description("Boundary")]
        Boundary,

        [Description("Irrigation")]
        Irrigation,

        [Description("Safety locations")]
        SafetyLocations,

        [Description("Elevation points")]
        ElevationPointsQualityTestOnly,

        [Description("Elevation points (simplified)")]
        ElevationPointsQualityTestOnlySimplified,

        [Description("Drain line with elevations")]
        DrainLineQualityTestOnly,
    }
}
