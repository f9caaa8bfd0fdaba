using System.Linq;

namespace ControlRegionSelection
{
  /// <summary>
  /// Indicates the behavior of the RegionSelection frame when a selection is performed.
  /// </summary>
  public enum SelectionType
  {
    /// <summary>
    /// Indicates that the current selection should be cleared and the new polygon should replace it.
    /// </summary>
    Replace = 0,

    /// <summary>
    /// Indicates that the selected polygon should be added to the prior selection.
    /// </summary>
    Add = 1,

    /// <summary>
    /// Indicates that the selected polygon should be removed from the prior selection.
    /// </summary>
    Subtract = 2,
  }
}
