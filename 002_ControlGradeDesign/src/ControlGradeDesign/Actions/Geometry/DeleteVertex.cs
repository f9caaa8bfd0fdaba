using System;
using ControlLayerManagement.Models;
using ScriptableActions;
using CommonLib;
using CommonLib.HelperCode;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record for deleting a vertex from a layer.
  /// </summary>
  public class DeleteVertex : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer and the vertex index passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layer", "vertex" };

    protected LayerVariables _layer;
    protected IGeometryLayer _geometryLayer;
    protected int _vertexIndex;
    private GeometryState _geometryState;

    /// <summary>
    /// Initializes a new instance of the DeleteVertex class.
    /// </summary>
    /// <param name="layer">The layer to delete the vertex from</param>
    /// <param name="vertexIndex">The index of the vertex to delete</param>
    /// <exception cref="ArgumentNullException">If the layer is null or not a geometry layer</exception>
    public DeleteVertex(LayerVariables layer, int vertexIndex)
    {
      // The null check and the type check below throw the same exception, so callers cannot tell
      // the two cases apart.
      if (layer == null)
        throw new ArgumentNullException("layer");
      _geometryLayer = layer as IGeometryLayer;
      if (_geometryLayer == null)
        throw new ArgumentNullException("layer");
      _layer = layer;
      _vertexIndex = vertexIndex;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, vertexIndex });
      TargetCollection = null;
      TargetItem = _layer;
    }

    ///<summary>
    /// Delete the vertex at the given index from the layer.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // save the state first
      _geometryState = _geometryLayer.GetGeometryState();
      // check geometry validity before the edit occurs
      // if it's already invalid we don't have to do further checks
      bool geomInvalidBefore = _geometryLayer.IsGeometryValidAndTryFix() != GeometryValidityErrors.None;
      // make an alteration
      if (!_geometryLayer.DeleteVertex(_vertexIndex))
        return false;
      // check the new validity
      if (!geomInvalidBefore && (_geometryLayer.IsGeometryValidAndTryFix() != GeometryValidityErrors.None))
      {
        // if it was valid before and now is not valid, undo
        Undo();
        // The rollback happens before false is returned, so the layer is left as it was before
        // Execute.
        return false;
      }
      // The shape is snapshotted even when DeleteVertex fails, which is harmless because Undo is
      // not expected after a false result.
      return true;
    }

    /// <summary>
    /// Reset the layer's geometry.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // This restores the whole geometry state taken before the deletion.
      _geometryLayer.ApplyGeometryState(_geometryState);
      return true;
    }
  }
}
