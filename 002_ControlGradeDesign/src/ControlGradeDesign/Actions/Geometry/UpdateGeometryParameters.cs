using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record that changes a layer's (baseline) geometry parameters.
  /// </summary>
  public class UpdateGeometryParameters : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer and the two states passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layer", "oldState", "newState" };

    private IGeometryLayer _layer;
    private GeometryState _geometryStateOld;
    private GeometryState _geometryStateNew;

    /// <summary>
    /// Initializes a new instance of hte UpdateGeometryParameters class.
    /// </summary>
    /// <param name="layer">The layer to change the geometry of</param>
    /// <param name="oldState">The old geometry state to apply on undo</param>
    /// <param name="newState">The new geometry state to apply on execute</param>
    /// <exception cref="ArgumentNullException">If the given layer is null</exception>
    public UpdateGeometryParameters(LayerVariables layer, GeometryState oldState, GeometryState newState)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      // This cast gives null for a layer that is not an IGeometryLayer, and then Execute and Undo
      // throw NullReferenceException.
      _layer = layer as IGeometryLayer;
      _geometryStateOld = oldState;
      _geometryStateNew = newState;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, _geometryStateOld, _geometryStateNew });
      // A null TargetCollection marks this as an edit to a single layer rather than to a
      // collection.
      TargetCollection = null;
      TargetItem = _layer;
    }

    /// <summary>
    /// Set the geometry parameters of the given layer.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The new state is applied only when it differs from the current one, yet Execute reports
      // work either way.
      if (_geometryStateNew != _layer.GetGeometryState())
      {
        _layer.ApplyGeometryState(_geometryStateNew);
      }
      return true;
    }

    /// <summary>
    /// Set the geometry parameters of the given layer.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // The old state comes from the caller, not from a snapshot, so Undo restores exactly what
      // was passed in.
      _layer.ApplyGeometryState(_geometryStateOld);
      return true;
    }
  }
}
