namespace ControlProfile
{
  /// <summary>
  /// This enumeration indicates the way the Profile's supa-sampling function should find values form the surface.
  /// </summary>
  public enum ProfileWeightingMethods
  {
    /// <summary>
    /// Indicates that the profile supa-sampling function should use no weighting in finding its values.
    /// </summary>
    None = 0,
    /// <summary>
    /// Indicates that the profile supa-sampling function should use bilinear interpolation in finding it values.
    /// </summary>
    Bilinear = 1,

    /// <summary>
    /// Indicates that the profile supa-sampling function should use inline regression in finding it values.
    /// </summary>
    InlineRegression = 2,

    /// <summary>
    /// Indicates that the profile supra-sampling function should use the closest triangle in finding it values.
    /// </summary>
    ClosestTriangle = 3,
  }
}
