namespace ControlOverlays.SurfaceSweepTool
{
  /// <summary>
  /// Indicates how the surface sweep data should be displayed in the text box.
  /// </summary>
  public enum SweepSurfaceStatsFormat : ushort
  {
    /// <summary>
    /// Indicate that the data should be written in comma-separated value form.
    /// </summary>
    Comma = 1, //Csv

    /// <summary>
    /// Indicates that the data should be written in tab-delimited form.
    /// </summary>
    Tab = 1 << 2, //Tsv

    /// <summary>
    /// Indicates that the data should be formatted in the style of a  human-readable table.
    /// </summary>
    HumanReadable = 1 << 4, //Text
  }
}
