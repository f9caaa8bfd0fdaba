using System.Linq;

namespace ControlOverlays.Models
{
  /// <summary>
  /// This enumeration indicates how the station values for intermediate point in a sweep line should be named.
  /// </summary>
  public enum SwathDistanceFormat
  {
    /// <summary>
    /// Indicate that the intermediate values are not recognized and should be named "Intermediate".
    /// </summary>
    None = 0,

    /// <summary>
    /// Indicates that the named values should just be the distance (in current units) from the line's control point.
    /// </summary>
    Distance = 1,

    /// <summary>
    /// Indicates that the named values should be the plus or minus number of points from the line's control point.
    /// </summary>
    PlusMinusIndex = 2,

    /// <summary>
    /// Indicated that the named values should be the Left or Right number of points from the line's control point.
    /// </summary>
    LeftRightIndex = 3,
  }
}
