using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record for the select-a-single-layer action.
  /// </summary>
  public class SelectIndividual : SelectIndividualAt
  {
    /// <summary>
    /// This replaces the script built by the base class so that it records the layer rather than
    /// its index.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "selected", "isolated" };

    /// <summary>
    /// Initializes a new instance of the SelectIndividual class.
    /// </summary>
    /// <param name="layersCollection">The layer collection the layer is in</param>
    /// <param name="layerVariables">The layer to select</param>
    /// <param name="selected">Whether the layer should be selected or not</param>
    /// <param name="isolated">Whether only the selected layer will be displayed or not</param>
    /// <exception cref="ArgumentNullException">If the layersCollection or layerVariables are null</exception>
    public SelectIndividual(LayerVariablesCollection layersCollection, LayerVariables layerVariables, bool selected, bool isolated)
        : base(layersCollection, (layersCollection != null) ? layersCollection.IndexOf(layerVariables) : -1, selected, isolated)
    {
      // The index was looked up once in the base constructor call, and it is -1 if the layer is
      // missing or the collection is null.
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerVariables, selected, isolated });
      // TargetItem is the layer passed in even when it is not in the collection.
      TargetItem = layerVariables;
    }
  }
}
