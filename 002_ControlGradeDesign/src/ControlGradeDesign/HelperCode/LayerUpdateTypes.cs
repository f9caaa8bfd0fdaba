namespace ControlGradeDesign.HelperCode
{
  /// <summary>
  /// This enumeration indicates how old imagery should be redrawn during the
  /// periodic MapLoop redraw.
  /// </summary>
  public enum LayerUpdateTypes
  {
    /// <summary>
    /// Indicates that no image/tile redraw should be performed.
    /// </summary>
    UpdateByPanOnly = 0,

    /// <summary>
    /// Indicates that all image/tiles should be re-downloaded.
    /// </summary>
    UpdateByCompleteRedraw = 1,
  }
}
