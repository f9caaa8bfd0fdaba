namespace ControlOverlays
{
  /// <summary>
  /// Indicates to what extent an overlay is editable.
  /// </summary>
  public enum OverlayEditMode
  {
    /// <summary>
    /// Indicates the overlay is uneditable.
    /// </summary>
    None = 0,

    /// <summary>
    /// Indicates the existing overlay is editable, but that new ones cannot be created.
    /// </summary>
    Edit = 1,

    /// <summary>
    /// Indicates that both the existing overlay is editable and new ones can be created.
    /// </summary>
    Create = 2,

    /// <summary>
    /// Another name for <see cref="None"/>: editing is off.
    /// </summary>
    Off = None,
  }
}
