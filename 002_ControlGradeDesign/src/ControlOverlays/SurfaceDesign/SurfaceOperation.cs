using System.Linq;

namespace ControlOverlays.SurfaceDesign
{
  /// <summary>
  /// This enumeration dictates what type of surface should be created by the PatchDesignPanel.
  /// </summary>
  public enum SurfaceOperation
  {
    /// <summary>
    /// Indicates that the new surface should replace whatever surface currently relsides on the selection page.
    /// </summary>
    Replace = 0,

    /// <summary>
    /// Indicates that the new surface should be merged into whatever surface currently resides on the selection page.
    /// </summary>
    Merge = 1,

    /// <summary>
    /// Indicates that the surface should be removed from the act.
    /// </summary>
    Clear = 2,

    /// <summary>
    /// Another name for <see cref="Replace"/>: the fit makes a new surface in place of the old.
    /// </summary>
    New = Replace
  }
}
