/*
 * Merges several point overlays into the first one in the given array, as an undoable edit.
 * Execute copies all items from the other overlays into the first, removes those overlays from the
 * layer collection and records where each one sat. Undo deletes the copied items and puts the
 * removed overlays back in reverse removal order, which returns each one to its recorded index.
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
    public class MergePoints : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layersCollection", "mergeLayers" };

        protected LayerVariablesCollection _layersCollection;

        /// <summary>
        /// The overlays to merge. Element 0 is the target, and the constructor rejects arrays with
        /// fewer than two elements.
        /// </summary>
        protected PointOverlay[] _layers;

        protected PointOverlay _layer;

        protected PointOverlay _resultLayer;

        /// <summary>
        /// The items created in the target by the last Execute, so that Undo removes only these.
        /// </summary>
        protected List<PointLabel> _addedItems = new List<PointLabel>();

        /// <summary>
        /// Each removed overlay, keyed by its position in _layers, starting at 1.
        /// </summary>
        protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();

        /// <summary>
        /// The index each overlay held just before its removal, measured after the earlier removals
        /// in the same Execute.
        /// </summary>
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

        public MergePoints(LayerVariablesCollection layersCollection, PointOverlay[] layers)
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

            // Resetting the records lets Execute run again after Undo without duplicate-key
            // failures from Dictionary.Add.
            _addedItems.Clear();
            _stateLayers.Clear();
            _stateIndices.Clear();
            for (int i = 1; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                foreach (var item in layer.Items)
                {                    
                    // Each source item is added to the target through AddItem, and the item it
                    // returns is recorded.
                    var addedItem = _resultLayer.AddItem(item);
                    _addedItems.Add(addedItem);
                }
                
                _stateLayers.Add(i, layer);
                // The index is taken before Remove, so it matches the collection as it stands
                // after the previous iterations.
                _stateIndices.Add(i, _layersCollection.IndexOf(layer));
                _layersCollection.Remove(_layers[i]);

            }
            return true;
        }

        public override bool Undo()
        {
            foreach (var item in _addedItems)
            {
                _resultLayer.RemoveItem(item);
            }

            // Going backwards reverses the removals. For example, removing B at 1 from [A,B,C] and
            // then C at 1 from [A,C] is undone by inserting C at 1 into [A] and then B at 1,
            // giving [A,B,C].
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
