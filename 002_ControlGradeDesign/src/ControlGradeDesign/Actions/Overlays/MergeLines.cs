/*
 * Merges several line overlays into the first one in the given array, as an undoable edit. Execute
 * copies every item from each of the other overlays into the first and removes those overlays from
 * the layer collection. It records each removed overlay's position and the added items. Undo
 * removes the added items and reinserts the removed overlays in reverse order, so they land at
 * their recorded positions.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class MergeLines : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layersCollection", "mergeLayers" };

        protected LayerVariablesCollection _layersCollection;

        /// <summary>
        /// The overlays to merge. Element 0 receives the items, and the constructor requires at
        /// least two elements.
        /// </summary>
        protected LineOverlay[] _layers;

        protected LineOverlay _layer;

        protected LineOverlay _resultLayer;

        /// <summary>
        /// The items created in the first overlay by the last Execute. Undo removes exactly these.
        /// </summary>
        protected List<LineLabel> _addedItems = new List<LineLabel>();

        /// <summary>
        /// The overlay removed at each array position, keyed by that position (1 and up).
        /// </summary>
        protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();

        /// <summary>
        /// The collection index each overlay had at the moment it was removed, after the earlier
        /// removals in the same run.
        /// </summary>
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

        public MergeLines(LayerVariablesCollection layersCollection, LineOverlay[] layers)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (layers == null)
                throw new ArgumentNullException("layers");

            if (layers.Length < 2)
                throw new ArgumentException("layers");

            _layersCollection = layersCollection;
            _layers = layers;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layers);
            TargetCollection = _layersCollection;
            TargetItem = _layers[0];
        }

        public override bool Execute()
        {
            _resultLayer = _layers[0];

            // Clearing the records makes a repeated Execute start fresh and keeps the
            // Dictionary.Add calls from failing on keys left by an earlier run.
            _addedItems.Clear();
            _stateLayers.Clear();
            _stateIndices.Clear();
            for (int i = 1; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                foreach (var item in layer.Items)
                {
                    var addedItem = _resultLayer.AddItem(item);
                    _addedItems.Add(addedItem);
                }

                _stateLayers.Add(i, layer);
                // The index is read just before removal, so it reflects the removals already made
                // in this loop.
                _stateIndices.Add(i, _layersCollection.IndexOf(layer));
                _layersCollection.Remove(layer);

            }
            return true;
        }

        public override bool Undo()
        {
            foreach (var item in _addedItems)
            {
                _resultLayer.RemoveItem(item);
            }

            // Reinserting in reverse order undoes the removals in the opposite order. For example,
            // with [A,B,C,D] and merge array [A,C,D], C is removed at 2, giving [A,B,D], then D at
            // 2, giving [A,B]. Undo inserts D at 2 and then C at 2, giving [A,B,C,D].
            for (int i = _layers.Length - 1; i >= 1; i--)
            {
                var layer = _stateLayers[i];
                var index = _stateIndices[i];

                _layersCollection.Insert(index, layer);
            }
            return true;
        }
    }
}
