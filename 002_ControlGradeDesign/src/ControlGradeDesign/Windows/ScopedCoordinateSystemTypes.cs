namespace ControlGradeDesign.Windows
{
  /// <summary>
  /// This enumeration indicates which of the three coordinate system types best represents
  /// the current CoordinateContext.
  /// </summary>
  public enum ScopedCoordinateSystemTypes
  {
    /// <summary>
    /// Indicate that the CoordinateContext preferes Latitude-Longitude values.
    /// </summary>
    LatLon = 0,

    /// <summary>
    /// Indicates that the CoordinateContext preferes UTM values.
    /// </summary>
    Utm = 1,

    /// <summary>
    /// Indicates that the CoordinateContext preferes defined values.
    /// </summary>
    NamedSystem = 2,
  }
}
