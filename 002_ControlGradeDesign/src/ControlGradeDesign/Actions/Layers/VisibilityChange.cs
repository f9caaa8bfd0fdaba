using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record that changes a collection of layers' opacity.
  /// </summary>
  public class VisibilityChange : UndoableAction
  {
    /// <summary>
    /// These names line up with the values passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "opacity" };

    protected LayerVariablesCollection _layersCollection;
    protected double _opacity;
    /// <summary>
    /// Holds each layer's opacity from before the last Execute, keyed by the layer instance.
    /// </summary>
    protected Dictionary<LayerVariables, double> _state;

    /// <summary>
    /// Initializes a new instance of the VisibilityChange class.
    /// </summary>
    /// <param name="layersCollection">The layer collection contiaining the layers</param>
    /// <param name="opacity">The target layers' opacity value</param>
    /// <exception cref="ArgumentNullException">If the collection is null</exception>
    public VisibilityChange(LayerVariablesCollection layersCollection, double opacity)
    {
      if (layersCollection == null)
        throw new ArgumentNullException("layersCollection");
      _layersCollection = layersCollection;
      _opacity = opacity;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, opacity });
      TargetCollection = _layersCollection;
    }

    /// <summary>
    /// Set all contained layer's opacity to the target value.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The snapshot covers every layer, including the ones that are already at the target
      // opacity.
      _state = Utility.GetVisibilityStates(_layersCollection);
      // indicate If any work has been performed
      bool newChanges = false;
      // Every layer in the collection is set to the same opacity, and none is left out.
      foreach (LayerVariables layer in _layersCollection)
      {
        // only set the opacity if it is really changing
        if (layer.Opacity != _opacity)
        {
          // This is an exact double comparison, so a value that differs only by rounding still
          // counts as a change.
          layer.Opacity = _opacity;
          newChanges = true;
        }
      }
      // Returns false when every layer already had the target opacity.
      return newChanges;
    }

    /// <summary>
    /// Set all contained layer's opacity back to their original value.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // Undo always reports work, because it rests on the base class calling it only after an
      // Execute that did some.
      Utility.ApplyVisibilityStates(_layersCollection, _state);
      return true;
    }
  }
}
