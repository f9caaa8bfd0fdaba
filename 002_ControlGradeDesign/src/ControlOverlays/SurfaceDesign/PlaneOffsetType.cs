namespace ControlOverlays.SurfaceDesign
{
  /// <summary>
  /// This enumeration indicates how the PlaneOfBestFit can be offset
  /// by a polygon object.
  /// </summary>
  public enum PlaneOffsetType
  {
    /// <summary>
    /// Indicates that the plane should be fit exactly as is with no offset.
    /// </summary>
    None = 0,

    /// <summary>
    /// Indicates that the plane should be offset in the vertical direction
    /// by the average elevation of a polygon object.
    /// </summary>
    Vertical = 1,

    /// <summary>
    /// Indicates that the plane should be offset to attempt to achieve
    /// an apparent cut-fill ratio.
    /// </summary>
    CutFillRatio = 2,

    /// <summary>
    /// Indicates that the plane should be offset to attempt to achieve
    /// a preset volume.
    /// </summary>
    Volume = 3,
  }
}
