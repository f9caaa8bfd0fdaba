using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An UndoableAction record that represents an action that changes which layers are selected.
  /// For example SelectAll, SelectIndividual, SelectNone.
  /// </summary>
  public abstract class SelectAction : UndoableAction
  {
    /// <summary>
    /// This is the only script argument shared by all the selection actions.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers" };

    protected LayerVariablesCollection _layersCollection;
    /// <summary>
    /// Maps each layer index to its selection flag, as taken by the subclass before it changes the
    /// selection.
    /// </summary>
    protected Dictionary<int, bool> _state;

    /// <summary>
    /// Initializes a new instance of the SelectAction class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to change the selection of</param>
    /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
    public SelectAction(LayerVariablesCollection layersCollection)
    {
      if (layersCollection == null)
        throw new ArgumentNullException("layersCollection");
      _layersCollection = layersCollection;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection });
      TargetCollection = _layersCollection;
    }

    /// <summary>
    /// Restore the selection states saved before the action was executed.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // The state is null or empty when Execute was never run or when the collection was empty.
      if (_state == null || _state.Count == 0)
        return false;
      // The states are applied by index, so they stay correct only while the collection's order
      // matches the order at the time of the snapshot.
      return Utility.ApplySelectionStates(_layersCollection, _state);
    }
  }
}
