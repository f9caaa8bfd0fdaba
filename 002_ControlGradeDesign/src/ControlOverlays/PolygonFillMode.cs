namespace ControlOverlays
{
  /// <summary>
  /// Indicates how the interior of a polygon should be rendered.
  /// </summary>
  public enum PolygonFillMode
  {
    /// <summary>
    /// Indicates that the polygon should be drawn as solid filled with the polyine color.
    /// </summary>
    Solid = 0,

    /// <summary>
    /// Indicates that the polygon should be drawn with a transparent line hatch pattern.
    /// </summary>
    Hatch = 1,

    /// <summary>
    /// Indicates that the polygon should be drawn with a a pattern of evenly spaced dots.
    /// </summary>
    Dots = 2,
  }
}
