using System.Linq;

namespace ControlOverlays.Models
{
  /// <summary>
  /// Indicates which layers should be iterated to produce the final elevations grid.
  /// </summary>
  public enum ElevationsGridSourceMode
  {
    /// <summary>
    /// Indicate that the data should be drawn from only the topmost Elevation layer
    /// of the Map.  For simple situations this tends to work well, but has the possibility
    /// of missing many visible overlapping layers.
    /// </summary>
    TopLayer = 0,

    /// <summary>
    /// Indicates that the data should be sorted in the order that the layers appear
    /// in the map, then only one data point should be accepted per grid position.
    /// This is just like thinking of the layers as a stack of topographic obstacles.
    /// </summary>
    SelectedLayers = 1,

    /// <summary>
    /// Indicates that the data should be filled from all visible layers in the Map
    /// -and- from all sub-layers of each layer.  WARNING- This will definitely cause
    /// overlapping data values.
    /// </summary>
    AllLayers = 2,

    /// <summary>
    /// The name the elevations grid reads <see cref="TopLayer"/> by: the first layer with a value.
    /// </summary>
    FirstAvailable = TopLayer,

    /// <summary>
    /// The name the slopes grid reads <see cref="TopLayer"/> by: the first active layer with a
    /// value.
    /// </summary>
    ActiveOrSelectedLayer = TopLayer,
  }
}
