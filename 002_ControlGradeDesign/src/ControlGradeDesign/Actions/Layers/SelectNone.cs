using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record that sets no layer to be selected.
  /// </summary>
  public class SelectNone : SelectAction
  {
    /// <summary>
    /// Initializes a new instance of the SelectNone class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to deselect all of</param>
    /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
    public SelectNone(LayerVariablesCollection layersCollection) : base(layersCollection)
    {
    }

    /// <summary>
    /// Deselect all layers in the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // don't bother if there aren't any layers
      if (_layersCollection.Count == 0)
        return false;
      // save the current state
      _state = Utility.GetSelectionStates(_layersCollection);
      // The result of ClearSelection is returned as is, so it decides whether the action counts as
      // having done work.
      return _layersCollection.ClearSelection();
    }
  }
}
