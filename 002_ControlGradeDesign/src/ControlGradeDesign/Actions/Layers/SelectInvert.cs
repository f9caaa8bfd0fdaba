using System;
using ControlLayerManagement;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record that inverts the selection of each layer in a collection.
  /// </summary>
  public class SelectInvert : SelectAction
  {
    /// <summary>
    /// Initializes a new instance of the SelectInvert class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to invert all of</param>
    /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
    public SelectInvert(LayerVariablesCollection layersCollection) : base(layersCollection)
    {
    }

    /// <summary>
    /// Invert the selection of all layers in the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // don't bother if there aren't any layers
      if (_layersCollection.Count == 0)
        return false;
      // save the current state
      _state = Utility.GetSelectionStates(_layersCollection);
      // The selection has to be captured before inverting, because the inversion cannot be undone
      // by simply reading the state back later.
      return _layersCollection.InvertSelection();
    }
  }
}
