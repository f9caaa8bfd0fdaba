using System.Linq;

namespace ControlOverlays.SurfaceDesign
{
  /// <summary>
  /// This enumeration dictates whether the Automatic or Manual slope indication method
  /// should be used.
  /// </summary>
  public enum SlopeIndicatorMode
  {
    /// <summary>
    /// Indicates that the design surface will attempt to locate the slopes automatically.
    /// </summary>
    Automatic = 0,

    /// <summary>
    /// Indicates that the design surface will read from the manually defined slopes values.
    /// </summary>
    Manual = 1
  }
}
