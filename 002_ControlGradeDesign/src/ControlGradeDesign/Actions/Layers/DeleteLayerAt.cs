using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An UndoableAction record for deleting a layer at a specific position.
  /// </summary>
  public class DeleteLayerAt : UndoableAction
  {
    /// <summary>
    /// These names line up one to one with the values passed to FormatScript below.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex" };

    protected LayerVariablesCollection _layersCollection;
    protected LayerVariables _layer;
    protected int _layerIndex;

    /// <summary>
    /// Initializes a new instance of the DeleteLayerAt class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to delete the layer from</param>
    /// <param name="layerIndex">The index of the layer to be deleted from the collection</param>
    /// <exception cref="ArgumentNullException">If the collection is null</exception>
    public DeleteLayerAt(LayerVariablesCollection layersCollection, int layerIndex)
    {
      if (layersCollection == null)
        throw new ArgumentNullException("layersCollection");
      _layersCollection = layersCollection;
      // The index is fixed here and never looked up again, so a redo acts on whatever layer sits
      // at this position at that moment.
      _layerIndex = layerIndex;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, _layerIndex });
      // TargetItem is left unset until Execute, because the layer at the index is only known once
      // the action runs.
      TargetCollection = _layersCollection;
    }

    /// <summary>
    /// Delete the layer at the given index from the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // check to see if the layerIndex is in bounds
      // if its not then indicate no work was done
      if (_layerIndex < 0 || _layerIndex >= _layersCollection.Count)
        return false;
      // get the LayerVariables instance that we are about to delete
      _layer = _layersCollection[_layerIndex];
      //store the TargetItem
      TargetItem = _layer;
      // delete the layer
      _layersCollection.RemoveAt(_layerIndex);
      // The removed layer is kept in _layer, which Undo needs in order to put the same instance
      // back.
      return true;
    }

    /// <summary>
    /// Insert the layer back into the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // the base class guarantees that Undo won't be called if no work has been done
      // but we still check for certainty
      if (_layer != null && _layerIndex >= 0)
      {
        // insert the layer back into the collection at the specified position
        _layersCollection.Insert(_layerIndex, _layer);
        // The layer goes back at its old index, which holds only if later actions have already
        // been undone and the collection has its earlier shape again.
        return true;
      }
      // Undo reports no work when Execute found the index out of range and so captured no layer.
      return false;
    }
  }
}
