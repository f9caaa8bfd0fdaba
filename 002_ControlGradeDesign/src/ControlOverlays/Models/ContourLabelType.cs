namespace ControlOverlays.Models
{
  /// <summary>
  /// Defines what kind of data is written on contour labels.
  /// </summary>
  public enum ContourLabelType
  {
    /// <summary>
    /// Labels are unwritten.
    /// </summary>
    None = 0,

    /// <summary>
    /// Labels are fixed to the line's Z elevations.
    /// </summary>
    Altitude = 1,

    /// <summary>
    /// Labels are written incrementally along the line.
    /// </summary>
    LineIndex = 2,
  }
}
