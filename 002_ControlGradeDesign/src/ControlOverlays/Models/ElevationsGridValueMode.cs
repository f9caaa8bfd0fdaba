namespace ControlOverlays.Models
{
  /// <summary>
  /// Indicates what the values shown on an elevations grid are measured from.
  /// </summary>
  public enum ElevationsGridValueMode
  {
    /// <summary>
    /// Indicates that the elevations are shown as they are.
    /// </summary>
    Absolute = 0,

    /// <summary>
    /// Indicates that the values are offsets from the mean elevation of the grid.
    /// </summary>
    RelativeToMean = 1,

    /// <summary>
    /// Indicates that the values are offsets from the elevation at the grid's centre.
    /// </summary>
    RelativeToCenter = 2,

    /// <summary>
    /// The older name of <see cref="RelativeToMean"/>.
    /// </summary>
    Offset = RelativeToMean,
  }
}
