namespace ControlWetnessIndex
{
  /// <summary>
  /// This enumeration lists the values that the wetness index operation can read/write to the surface.
  /// </summary>
  public enum WetnessOutputs
  {
    /// <summary>
    /// Indicates that the computed WetnessIndex should be displayed.
    /// </summary>
    WetnessIndex = 0,

    /// <summary>
    /// Indicates that the ComputedSlope should be displayed.
    /// </summary>
    Slope = 1,

    /// <summary>
    /// Indicates that the ComputedMaxSlopeAzimuth should be displayed.
    /// </summary>
    MaxSlopeDirection = 2,

    /// <summary>
    /// Indicates that the ComputedCatchmentArea should be displayed.
    /// </summary>
    CatchmentArea = 3,
  }
}
