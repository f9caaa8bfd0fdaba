using ControlLayerManagement.Models;
using ScriptableActions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ControlGradeDesign.Actions.Surfaces
{
    /// <summary>
    /// An UndoableAction record that changes the selected areas of the surfaces of a collection
    /// (ElevationLayerVariables.Selection). For example SelectAll, SelectInvert, SelectionExpand.
    /// A subclass calls SaveState before it changes the selections; Undo puts them back.
    /// </summary>
    public abstract class SelectAction : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layersCollection" };

        protected LayerVariablesCollection _layersCollection;

        /// <summary>
        /// Each surface's selection (a copy, or null for none) before the last Execute.
        /// </summary>
        private Dictionary<ElevationLayerVariables, BitArray> _state;

        /// <summary>
        /// Initializes a new instance of the SelectAction class.
        /// </summary>
        /// <param name="layersCollection">The surfaces whose selections change</param>
        /// <exception cref="ArgumentNullException">If the layersCollection is null</exception>
        protected SelectAction(LayerVariablesCollection layersCollection)
        {
            _layersCollection = layersCollection ?? throw new ArgumentNullException(nameof(layersCollection));
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection);
            TargetCollection = layersCollection;
        }

        /// <summary>
        /// Takes a copy of the selection of every surface in the collection.
        /// </summary>
        protected void SaveState()
        {
            _state = _layersCollection.OfType<ElevationLayerVariables>()
                .ToDictionary(layer => layer, layer => layer.GetSelectionState());
        }

        /// <summary>
        /// Gives the surfaces the selections saved before the action was executed.
        /// </summary>
        /// <returns>True if the action executed work, False if it performed no work</returns>
        public override bool Undo()
        {
            if (_state == null || _state.Count == 0)
                return false;

            foreach (var entry in _state)
            {
                // A copy again, so a redo and another undo start from the saved state.
                entry.Key.Selection = entry.Value == null ? null : new BitArray(entry.Value);
            }
            return true;
        }
    }
}
