/*
 * Holds one elevation layer, set at construction and read-only from outside afterwards.
 */
using ControlLayerManagement.Models;

namespace ControlCombineSurfaces
{
  public class InternalDragInfo
  {
    public ElevationLayerVariables Layer { get; private set; }

    public InternalDragInfo(ElevationLayerVariables layer)
    {
      Layer = layer;
    }
  }
}
