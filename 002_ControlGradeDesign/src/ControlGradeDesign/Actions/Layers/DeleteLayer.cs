using ControlLayerManagement.Models;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record for deleting a layer.
  /// </summary>
  public class DeleteLayer : DeleteLayerAt
  {
    /// <summary>
    /// The argument names are formatted into the script in this order, so they must stay in step
    /// with the constructor's parameter order.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "layer" };

    /// <summary>
    /// Initializes a new instance of the DeleteLayer class.
    /// </summary>
    /// <param name="layersCollection">The layer collection to delete the layer from</param>
    /// <param name="layer">The layer to be deleted from the collection</param>
    /// <exception cref="ArgumentNullException">If the layer or collection are null</exception>
    public DeleteLayer(LayerVariablesCollection layersCollection, LayerVariables layer) : base(layersCollection, (layersCollection != null) ? layersCollection.IndexOf(layer) : -1)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      // This replaces the script built by the base constructor, so the action records the layer
      // itself rather than the index it had when the action was created.
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layer });
    }
  }
}
