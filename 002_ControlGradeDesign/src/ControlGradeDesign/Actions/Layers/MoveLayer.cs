using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An UndoableAction record that represents moving a layer to a new position.
  /// </summary>
  public class MoveLayer : UndoableAction
  {
    /// <summary>
    /// These names line up with the values passed to FormatScript.
    /// </summary>
    private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "position" };

    protected LayerVariablesCollection _layersCollection;
    private readonly LayerVariables _layer;
    protected int _newPosition;
    protected int _oldPosition;

    /// <summary>
    /// Initializes a new instance of the MoveLayer class.
    /// </summary>
    /// <param name="layersCollection">The layer collection the layers are contained in</param>
    /// <param name="layer">The layer whose position needs to be changed</param>
    /// <param name="newPosition">The new position in the list to move the layer to</param>
    /// <exception cref="ArgumentNullException">If the layers collection is null</exception>
    public MoveLayer(LayerVariablesCollection layersCollection, LayerVariables layer, int newPosition)
    {
      if (layersCollection == null)
        throw new ArgumentNullException("layersCollection");
      _layersCollection = layersCollection;
      _layer = layer;
      _newPosition = newPosition;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layer, newPosition });
      TargetCollection = _layersCollection;
      // The layer may be null, and then Execute finds no index and reports no work.
      TargetItem = _layer;
    }

    /// <summary>
    /// Move the given layers from their old positions to the new position.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The old position is looked up each time Execute runs, so a redo records where the layer is
      // at that moment.
      _oldPosition = _layersCollection.IndexOf(_layer);
      if (_oldPosition >= 0)
      {
        // Move shifts the items in between, so _oldPosition is enough for Undo to reverse the
        // move.
        _layersCollection.Move(_oldPosition, _newPosition);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Move the given layers back to their starting positions.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // Undo finds the layer's current place rather than assuming it is still at _newPosition.
      int currentPosition = _layersCollection.IndexOf(_layer);
      if (currentPosition >= 0)
      {
        _layersCollection.Move(currentPosition, _oldPosition);
        return true;
      }
      return false;
    }
  }
}
