using ControlLayerManagement.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An UndoableAction record for deleting layers.
  /// </summary>
  public class DeleteLayers : UndoableAction
  {
    /// <summary>
    /// These names line up with the collection and the array passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "layersToDelete" };

    protected LayerVariablesCollection _layersCollection;
    protected LayerVariables[] _layersToDelete;

    /// <summary>
    /// Maps each requested layer to the index it had when it was removed, or to -1 when it was not
    /// in the collection.
    /// </summary>
    protected Dictionary<LayerVariables, int> _state = new Dictionary<LayerVariables, int>();

    /// <summary>
    /// Initializes a new instance of the DeleteLayers class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to delete the layers from</param>
    /// <param name="layersToDelete">The layers to be deleted from the collection</param>
    /// <exception cref="ArgumentNullException">If either of the inputs are null</exception>
    public DeleteLayers(LayerVariablesCollection layersCollection, LayerVariables[] layersToDelete)
    {
      if (layersCollection == null)
        throw new ArgumentNullException("layersCollection");
      if (layersToDelete == null)
        throw new ArgumentNullException("layersToDelete");
      _layersCollection = layersCollection;
      _layersToDelete = layersToDelete;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layersToDelete });
      TargetCollection = _layersCollection;
    }

    /// <summary>
    /// Delete the layers from the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // Clearing first lets a redo run Execute again without Add throwing on keys left from the
      // first run.
      _state.Clear();
      bool newWork = false;
      //store the indices of the variables to delete and then delete the layers
      foreach (LayerVariables variables in _layersToDelete)
      {
        //get the index
        int index = _layersCollection.IndexOf(variables);
        //record state
        _state.Add(variables, index);
        //delete if valid index
        if (index >= 0)
        {
          // Each index is read after the earlier removals, so it is relative to the collection as
          // it shrinks. For example, deleting [A, B] from [A, B, C] records A=0 and then B=0.
          _layersCollection.RemoveAt(index);
          newWork = true;
        }
      }
      // Returns false when none of the requested layers were in the collection.
      return newWork;
    }

    /// <summary>
    /// Insert the layers back into the collection.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // the base class guarantees that Undo won't be called if no work has been done
      // but we still check for certainty
      if (_layersToDelete.Length == 0)
        return false;
      // insert layers back in their appropriate positions
      // we insert them in order from last to first so as to ensure that indices remain valid
      for (int i = _layersToDelete.Length - 1; i >= 0; i--)
      {
        // The array is walked in reverse so each Insert goes back at the index recorded after the
        // earlier removals. With the example above, B goes in at 0 and then A at 0, giving [A, B,
        // C].
        LayerVariables l = _layersToDelete[i];
        // This throws KeyNotFoundException if Execute has not run since _state was last filled.
        int index = _state[l];
        if (index >= 0)
          _layersCollection.Insert(index, l);
      }
      return true;
    }
  }
}
