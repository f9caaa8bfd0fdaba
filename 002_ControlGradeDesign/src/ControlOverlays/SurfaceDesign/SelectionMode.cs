namespace ControlOverlays.SurfaceDesign
{
  /// <summary>
  /// This enumeration dictates what sub-types of polygons that the design
  /// panel can alter.
  /// </summary>
  public enum SelectionMode
  {
    /// <summary>
    /// Indicates that no polygon is selected.
    /// </summary>
    None = 0,

    /// <summary>
    /// Indicates that the polygon is a boundary polygon.
    /// </summary>
    Boundary = 1,

    /// <summary>
    /// Indicates that the polygon is a selection polygon.
    /// </summary>
    Region = 2,

    /// <summary>
    /// Indicates that the polygon is a selection polygon part.
    /// </summary>
    RegionPart = 3,

    /// <summary>
    /// Another name for <see cref="None"/>: nothing is being selected.
    /// </summary>
    Off = None,
  }
}
