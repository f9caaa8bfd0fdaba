namespace ControlPolylineToMarkers
{
  /// <summary>
  /// Determines what kind of data to display on labels
  /// </summary>
  public enum MarkerLabelTypes
  {
    /// <summary>
    /// Indicate that measurement data should be displayed.
    /// </summary>
    Measurement = 0,

    /// <summary>
    /// Indicates that the numeric index of the marker should be displayed.
    /// </summary>
    Count = 1,

    /// <summary>
    /// Indicates that labels should not be displayed.
    /// </summary>
    None = 2,

    /// <summary>
    /// Indicates that the elevation at the marker should be displayed.
    /// </summary>
    Elevation = 3,
  }
}
