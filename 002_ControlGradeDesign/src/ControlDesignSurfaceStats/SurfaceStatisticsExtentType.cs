namespace ControlDesignSurfaceStats
{
  /// <summary>
  /// This enumeration indicates the same values as the SurfaceStatisticsExtentType.
  /// However, due to the use of the informative-Tag values, this enum was defined separately in case a later refactoring
  /// uses a different set of tags than the DesignSurfaceStats displayer provides.
  /// </summary>
  public enum SurfaceStatisticsExtentType
  {
    /// <summary>
    /// Indicates that the set of polygons being statsed are of the Boundary type.
    /// </summary>
    Boundary = 0,

    /// <summary>
    /// Inticated that the set of polygons being statsed are of the Region type.
    /// </summary>
    Region = 1,

    /// <summary>
    /// Inticated that the set of polygons being statsed are of the RegionPart type.
    /// </summary>
    RegionPart = 2,
  }
}
