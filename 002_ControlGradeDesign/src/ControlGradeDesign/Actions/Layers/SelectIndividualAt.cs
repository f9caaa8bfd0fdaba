using ControlLayerManagement;
using ControlLayerManagement.Models;
using System;

namespace ControlGradeDesign.Actions.Layers
{
  /// <summary>
  /// An Action record for selecting or unselecting the layer at an index.
  /// </summary>
  public class SelectIndividualAt : SelectAction
  {
    private static string[] ARGUMENT_NAMES = new string[] { "layers", "index", "selected", "isolated" };

    protected int _index;
    protected bool _selected;
    protected bool _isolated;

    /// <summary>
    /// Initializes a new instance of the SelectIndividualAt class.
    /// </summary>
    /// <param name="layersCollection">The layer collection the layer is in</param>
    /// <param name="index">The index of the layer to select</param>
    /// <param name="selected">Whether the layer should be selected or not</param>
    /// <param name="isolated">Whether the layer becomes the only selected one (the others are unselected)</param>
    /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
    public SelectIndividualAt(LayerVariablesCollection layersCollection, int index, bool selected, bool isolated)
        : base(layersCollection)
    {
      _index = index;
      _selected = selected;
      _isolated = isolated;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, index, selected, isolated });
      TargetItem = (index >= 0 && index < layersCollection.Count) ? layersCollection[index] : null;
    }

    /// <summary>
    /// Set the layer's selection, and unselect the others when isolated.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The layer is looked up again, as the collection may have changed since the action was made.
      var layer = TargetItem as LayerVariables;
      if (layer == null || !_layersCollection.Contains(layer))
        return false;

      _state = Utility.GetSelectionStates(_layersCollection);
      bool changed = false;
      foreach (var item in _layersCollection)
      {
        bool value = ReferenceEquals(item, layer) ? _selected : (_isolated ? false : item.IsSelected);
        if (item.IsSelected != value)
        {
          item.IsSelected = value;
          changed = true;
        }
      }
      return changed;
    }
  }
}
