/*
 * Removes the line item at a given position in a line overlay, as an undoable edit. Execute checks
 * the index, remembers the item and removes it. Undo re-adds a copy of its data at the end of the
 * overlay and moves the stored index there, so a following redo deletes the restored item.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class DeleteLineAt : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "index" };

        protected LayerVariablesCollection _layersCollection;

        protected LineOverlay _layer;

        /// <summary>
        /// The position to delete. Undo changes it to the last position, where the restored item
        /// ends up.
        /// </summary>
        int _index;

        protected LineLabel _item;

        public DeleteLineAt(LayerVariablesCollection layersCollection, LineOverlay layer, int index)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (layer == null)
                throw new ArgumentNullException("layer");

            _layersCollection = layersCollection;
            _layer = layer;
            _index = index;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, index);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // An index outside the current items makes Execute fail without changing anything.
            if (_index < 0 || _index >= _layer.Items.Count)
            {
                return false;
            }

            // The item is looked up again on every Execute, so after an Undo it is the re-added
            // item at the end.
            _item = _layer.Items[_index];
            _layer.RemoveItem(_item);
            return true;
        }

        public override bool Undo()
        {
            if (_item != null)
            {
                // The item is rebuilt from its endpoints, label and arrow flags and appended, not
                // put back at its old position.
                _layer.AddItem(_item.StartPoint, _item.EndPoint, _item.Label, _item.ArrowAtStart, _item.ArrowAtEnd);
                // For example, deleting index 1 of three items leaves two items. Undo appends the
                // third item and sets the index to 2, where the next Execute will remove it.
                _index = _layer.Items.Count - 1;
            }

            return true;
        }
    }
}
