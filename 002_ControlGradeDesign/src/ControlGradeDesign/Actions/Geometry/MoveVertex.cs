using System;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;
using CommonLib;
using CommonLib.HelperCode;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record for moving a given vertex from one position to another.
  /// </summary>
  public class MoveVertex : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer, the vertex and feature indices, x and y passed to
    /// FormatScript.
    /// </summary>
    private static readonly string[] ARGUMENT_NAMES = new string[] { "layer", "vertex", "feature", "x", "y" };

    protected LayerVariables _layer;
    protected IGeometryLayer _geometryLayer;
    protected int _vertexIndex, _featureIndex;
    private Point _newCoordinates;
    private Point _oldCoordinates;

    /// <summary>
    /// Initializes a new instance of the MoveVertex class.
    /// </summary>
    /// <param name="layer">The layer that contains the vertex</param>
    /// <param name="vertexIndex">The index of the vertex to move</param>
    /// <param name="featureIndex">The index of the underlying layer feature the vertex is associated with</param>
    /// <param name="x">The new X coordinate of the vertex</param>
    /// <param name="y">The new Y coordinate of the vertex</param>
    /// <exception cref="ArgumentNullException">If the layer is null or not a geometry layer</exception>
    public MoveVertex(LayerVariables layer, int vertexIndex, int featureIndex, double x, double y)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      _geometryLayer = layer as IGeometryLayer;
      if (_geometryLayer == null)
        throw new ArgumentNullException("layer");
      _layer = layer;
      _vertexIndex = vertexIndex;
      _featureIndex = featureIndex;
      _newCoordinates = new Point(x, y);
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, vertexIndex, featureIndex, x, y });
      TargetCollection = null;
      TargetItem = _layer;
      // TargetData carries the vertex index so that other code can tell which vertex this action
      // moved.
      TargetData = vertexIndex;
    }

    /// <summary>
    /// Move the vertex to the new coordinates.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // An index out of range is logged here, and no work is performed.
      if (_geometryLayer.VertexCount <= _vertexIndex || _vertexIndex < 0)
      {
        // The null-conditional on _geometryLayer adds nothing, because the constructor never lets
        // it be null.
        Telemetry.Info($"_layer={_layer.Editor}/{_layer.DisplayName},_geometryLayer.VertexCount={_geometryLayer?.VertexCount}, _vertexIndex={_vertexIndex}");
        return false;
      }
      // get the old coordinates
      Point oldCoords = _geometryLayer.GetVertex(_vertexIndex);
      // do not let the local data reset if the undo data has already been set
      // i.e., the old coordinates are saved
      if (!_undoDataSet)
        _oldCoordinates = oldCoords;
      // check the geometry's validity before the move occurs
      // if it's already invalid we don't have to do further checks
      // note that an invalid state is any value other than None
      bool geomValidBefore = _geometryLayer.IsGeometryValidAndTryFix() == GeometryValidityErrors.None;
      // make the move
      _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, _newCoordinates);
      // check the new geometry validity
      if (geomValidBefore && (_geometryLayer.IsGeometryValidAndTryFix() != GeometryValidityErrors.None))
      {
        // move the vertex back
        _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, oldCoords);
        // This rollback uses the coordinates read in this call, not _oldCoordinates, which may
        // have been replaced through SetUndoData.
        return false;
      }
      return true;
    }

    /// <summary>
    /// Move the vertex back to its old position.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // This can restore a position set by SetUndoData, for example the point where a drag
      // started, rather than the one read in Execute.
      _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, _oldCoordinates);
      return true;
    }

    /// <summary>
    /// Implement the IOverwriteableUndoData method - allows the MoveVertex Action
    /// to be updated by an calling method.
    /// </summary>
    /// <param name="point">The coordinates to restore the vertex to on undo</param>
    public override void SetUndoData(object point)
    {
      // Arguments that are not a Point are ignored, and the existing undo coordinates are kept.
      if (point is Point)
      {
        _oldCoordinates = (Point)point;
        // This flag stops the next Execute from overwriting the coordinates that were just set.
        UndoDataSet = true;
      }
    }
  }
}
