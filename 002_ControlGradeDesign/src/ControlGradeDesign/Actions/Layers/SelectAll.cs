using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record that sets all layers to be selected.
  /// </summary>
  public class SelectAll : SelectAction
  {
    /// <summary>
    /// Initializes a new instance of the SelectAll class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to select all of</param>
    /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
    public SelectAll(LayerVariablesCollection layersCollection) : base(layersCollection)
    {
    }

    /// <summary>
    /// Select all layers in the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // don't bother if there aren't any layers
      if (_layersCollection.Count == 0)
        return false;
      // save the current state
      _state = Utility.GetSelectionStates(_layersCollection);
      // The snapshot has to be taken before SelectAll, otherwise Undo would restore the new
      // selection.
      return _layersCollection.SelectAll();
    }
  }
}
