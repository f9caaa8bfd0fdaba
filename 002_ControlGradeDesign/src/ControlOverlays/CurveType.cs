using System.ComponentModel;

namespace ControlOverlays
{
  /// <summary>
  /// Indicates whether the curve shape should be interpreted as a straight-line or Bezier Curve.
  /// </summary>
  public enum CurveType
  {
    /// <summary>
    /// Indicates that the polyline should be drawn straight between vertices.
    /// </summary>
    Straight = 0,

    /// <summary>
    /// Indicates that the polyline should be drawn using Beizer curves.
    /// </summary>
    [Description("Bezier/Curved")]
    Bezier = 1,
  }
}
