namespace ControlGradeDesign.Actions.Surfaces
{
  /// <summary>
  /// Indicates the length units of a value.
  /// </summary>
  public enum Units
  {
    /// <summary>
    /// Indicates that the value is in meters.
    /// </summary>
    Meters = 0,

    /// <summary>
    /// Indicates that the value is in feet.
    /// </summary>
    Feet = 1,
  }
}
