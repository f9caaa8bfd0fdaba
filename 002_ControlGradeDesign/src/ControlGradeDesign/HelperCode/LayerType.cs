namespace ControlGradeDesign.HelperCode
{
  /// <summary>
  /// This indicates the type of alyer that should be added to the red line map.
  /// </summary>
  public enum LayerType
  {
    /// <summary>
    /// Indicates that the gradeable surface should be clipped to the interior of the boundary.
    /// </summary>
    Boundary = 0,

    /// <summary>
    /// Indicates that all of the layer data should be retained.
    /// </summary>
    Region = 1,

    /// <summary>
    /// Indicates that th layer is not related to design, but is used for latter mapping.
    /// </summary>
    Overlay = 2,
  }
}
