namespace ControlOverlays
{
  /// <summary>
  /// Indicates to the control which tab should be open when the window loads.
  /// </summary>
  public enum LayerTab
  {
    /// <summary>
    /// Indicates that the Elevation tab should have focus when the control loads.
    /// </summary>
    Elevation = 0,

    /// <summary>
    /// Indicates that the Boundaries tab should have focus when the control loads.
    /// </summary>
    Boundaries = 1,

    /// <summary>
    /// Indicates that the Regions tab should have focus when the control loads.
    /// </summary>
    Regions = 2,

    /// <summary>
    /// Indicates that the Overlays tab should have focus when the control loads.
    /// </summary>
    Overlays = 3,
  }
}
