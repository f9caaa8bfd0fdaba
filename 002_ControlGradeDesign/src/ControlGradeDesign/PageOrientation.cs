namespace ControlGradeDesign
{
  /// <summary>
  /// Indicates the orientation of a printed page.
  /// </summary>
  public enum PageOrientation
  {
    /// <summary>
    /// Indicates that the page is taller than it is wide.
    /// </summary>
    Portrait = 0,

    /// <summary>
    /// Indicates that the page is wider than it is tall.
    /// </summary>
    Landscape = 1,
  }
}
