/*
 * Merges several region layers into the first one and removes the rest from the collection, as one
 * undoable action. Execute snapshots the first layer's geometry and merges all layers into it. It
 * then removes layers 1 onward, noting each one's collection index at the moment it is removed.
 * Undo restores the snapshot and reinserts the removed layers in reverse order, so they return to
 * their former positions.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    /// <summary>
    /// Merges multiple regions into one
    /// </summary>
    /// <seealso cref="ScriptableActions.UndoableAction" />
    public class MergeRegions : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected RegionLayerVariables[] _layers;
        protected RegionLayerVariables _resultLayer;
        protected bool _ignoreGeometryValidity;
        private GeometryState _geometryState;
        protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

        public MergeRegions(LayerVariablesCollection layersCollection, RegionLayerVariables[] layers, bool ignoreGeometryValidity)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (layers == null) { throw new ArgumentNullException(nameof(layers)); }
            // At least two layers are needed, and the first is the one that receives the merge.
            if (layers.Length < 2) { throw new ArgumentException(nameof(layers)); }

            _layersCollection = layersCollection;
            _layers = layers;
            _ignoreGeometryValidity = ignoreGeometryValidity;
            // The validity flag is recorded in the script, so a replay carries it.
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, layers, ignoreGeometryValidity);
            base.TargetCollection = _layersCollection;
            base.TargetItem = _layers[0];
        }

        public override bool Execute()
        {
            _resultLayer = _layers[0];
            _geometryState = _resultLayer.GetGeometryState();
            // If the merge fails, nothing is removed and the action reports failure.
            if (!_resultLayer.Merge(_layers, _ignoreGeometryValidity))
            {
                return false;
            }

            _stateLayers.Clear();
            _stateIndices.Clear();
            for (int i = 1; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                _stateLayers.Add(i, layer);
                // The index is read after the earlier layers in this loop have already been
                // removed, which is why Undo must reinsert in reverse order.
                _stateIndices.Add(i, _layersCollection.IndexOf(layer));
                _layersCollection.Remove(_layers[i]);
            }

            return true;
        }

        public override bool Undo()
        {
            _resultLayer.ApplyGeometryState(_geometryState);
            // Example: merging A, C and D in a collection A, B, C, D records C at 2, then D at 2
            // of A, B, D. Undo inserts D at 2, giving A, B, D, then C at 2, giving A, B, C, D.
            for (int i = _layers.Length - 1; i >= 1; i--)
            {
                var layer = _stateLayers[i];
                var index = _stateIndices[i];
                _layersCollection.Insert(index, layer);
            }

            return true;
        }

        private static string[] ARGUMENT_NAMES = { "layersCollection", "mergeLayers", "ignoreGeometryValidity" };
    }
}
