using ControlDesignSurfaceStats;

namespace ControlOverlays.Models
{
  /// <summary>
  /// This enumeration interfaces with the SurfaceStatisticsExtentType and is
  /// mostly used in the Displayer only.  Because the displayer only has the concept
  /// of a boundary and region polygons, it does not need to consider more-specific types.
  /// However, once other systems have polygons to indicate the excavation, adding,
  /// swaths or swath-sectors it may also need these.
  /// </summary>
  public enum SurfaceStatisticsExtentType
  {
    /// <summary>
    /// Indicates that the set of polygons being statsed are of the Boundary type.
    /// </summary>
    Boundary = 0,

    /// <summary>
    /// Indicates that the set of polygons being statsed are of the Region type.
    /// </summary>
    Region = 1,

    /// <summary>
    /// Indicates that the set of polygons being statsed are of the RegionPart type.
    /// </summary>
    RegionPart = 2,
  }
}
