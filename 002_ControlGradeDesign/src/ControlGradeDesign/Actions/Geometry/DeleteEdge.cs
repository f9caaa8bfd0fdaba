using System;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib;
using CommonLib.HelperCode;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record for deleting an edge from a layer.
  /// </summary>
  public class DeleteEdge : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer and the two vertex indices passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layer", "vertex1", "vertex2" };

    protected GeometryLayerVariables _layer;
    protected int _vertexIndex1;
    protected int _vertexIndex2;
    private GeometryState _geometryState;

    /// <summary>
    /// Initializes a new instance of the DeleteEdge class.
    /// </summary>
    /// <param name="layer">The layer to delete the edge from</param>
    /// <param name="vertexIndex1">The index of one of the vertices of the edge</param>
    /// <param name="vertexIndex2">The index of the other vertex of the edge</param>
    /// <exception cref="ArgumentNullException">If the layer is null</exception>
    public DeleteEdge(GeometryLayerVariables layer, int vertexIndex1, int vertexIndex2)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      _layer = layer;
      _vertexIndex1 = vertexIndex1;
      _vertexIndex2 = vertexIndex2;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, vertexIndex1, vertexIndex2 });
      TargetCollection = null;
      TargetItem = _layer;
    }

    /// <summary>
    /// Delete the edge between two given vertices from the layer.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // check that both indices are still in range - for when a redo is executed
      if (_vertexIndex1 < 0 || _vertexIndex1 >= _layer.Vertices.Count)
        return false;
      // Both indices are checked against the current count, because a redo can run after the
      // vertex count has changed.
      if (_vertexIndex2 < 0 || _vertexIndex2 >= _layer.Vertices.Count)
        return false;
      // save the state first
      _geometryState = _layer.GetGeometryState();
      // check geometry validity before the command to see if it was valid in the first place
      bool geomInvalidBefore = _layer.IsGeometryValidAndTryFix() != GeometryValidityErrors.None;
      // try to delete the edge
      if (!_layer.DeleteEdge(_vertexIndex1, _vertexIndex2))
        return false;
      // check the new validity
      if (!geomInvalidBefore && (_layer.IsGeometryValidAndTryFix() != GeometryValidityErrors.None))
      {
        // if it was valid before and now is not valid, undo
        Undo();
        // The shape is rolled back and false is returned, so an edit that breaks a valid shape
        // leaves no undoable record.
        return false;
      }
      // An edit is kept when the shape was already invalid beforehand, because only a change from
      // valid to invalid is refused.
      return true;
    }

    /// <summary>
    /// Reset the layers geometry.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // This restores the snapshot taken in Execute, whether Undo is called by the user or by the
      // rollback above.
      _layer.ApplyGeometryState(_geometryState);
      return true;
    }
  }
}
