namespace ControlOverlays.SurfaceDesign
{
  /// <summary>
  /// This enumeration dictates what type of surface should be created by the PatchDesignPanel.
  /// </summary>
  public enum SurfaceDesignTypeMode
  {
    /// <summary>
    /// Indicates that the new surface should be a planar surface fit to the chosen postion and slopes.
    /// </summary>
    PlaneOfBestFit = 0,

    /// <summary>
    /// Indicates that the new surface should be a planar surface with non-symmetrical slopes.
    /// </summary>
    DirectionalPlaneOfBestFit = 1,

    /// <summary>
    /// Indicates that the new surface should be a deprecated slope surface.
    /// </summary>
    MultiFit = 2,

    /// <summary>
    /// Indicates that the new surface should be an omnidirectional slope surfaue.
    /// </summary>
    OmniFit = 3,

    /// <summary>
    /// Indicates that the new surface should be a smoothed version of the prior surface.
    /// </summary>
    Smooth = 4,

    /// <summary>
    /// Indicates that the new surface should be a duplicate/clone of the prior surface.
    /// </summary>
    Duplicate = 5,

    /// <summary>
    /// Indicates that the new surface should be an omnidirectional deprecated surface.
    /// </summary>
    MultiFit2 = 6,

    /// <summary>
    /// Another name for <see cref="PlaneOfBestFit"/>.
    /// </summary>
    BestFitPlane = PlaneOfBestFit

  }
}
