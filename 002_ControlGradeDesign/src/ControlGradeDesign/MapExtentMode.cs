namespace ControlGradeDesign
{
  /// <summary>
  /// Indicates whether the jump-to-extent should jump to the full extent of the
  /// map or just the view extent.
  /// </summary>
  public enum MapExtentMode
  {
    /// <summary>
    /// Indicates the Map should extend to the Image's extent.
    /// </summary>
    ViewExtent = 0,

    /// <summary>
    /// Indicates the Map should extend to the full extent of the map.
    /// </summary>
    FullExtent = 1,

    /// <summary>
    /// Indicates the Map should sit at a zoom level equal to the Map's scale.
    /// </summary>
    Scale = 2,
  }
}
