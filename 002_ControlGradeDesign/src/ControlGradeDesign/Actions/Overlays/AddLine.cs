/*
 * Records and applies one undoable edit that adds a single line item, with a label and optional
 * end arrows, to a given line overlay. The constructor stores the endpoints and options, builds
 * the action's script text and sets the target collection and layer. Execute adds the item and
 * keeps a reference to it, and Undo removes that same item.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class AddLine : UndoableAction
    {
        /// <summary>
        /// Script argument names, listed in the same order as the values passed to FormatScript in
        /// the constructor; keep the two in step when adding a parameter.
        /// </summary>
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "x1", "y1", "x2", "y2", "label", "arrowAtStart", "arrowAtEnd" };

        protected LayerVariablesCollection _layersCollection;

        protected LineOverlay _layer;

        protected Point _startPoint;

        protected Point _endPoint;

        protected string _label;

        protected bool _arrowAtStart;

        protected bool _arrowAtEnd;

        /// <summary>
        /// The item created by the last Execute. Undo removes it, and it stays null until Execute
        /// has run.
        /// </summary>
        protected LineLabel _newItem;

        public AddLine(LayerVariablesCollection layersCollection, LineOverlay layer, double x1, double y1, double x2, double y2, string label, bool arrowAtStart, bool arrowAtEnd)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (layer == null)
                throw new ArgumentNullException("layer");

            _layersCollection = layersCollection;
            _layer = layer;
            _startPoint = new Point(x1, y1);
            _endPoint = new Point(x2, y2);
            _label = label;
            _arrowAtStart = arrowAtStart;
            _arrowAtEnd = arrowAtEnd;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, x1, y1, x2, y2, label, arrowAtStart, arrowAtEnd);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // Every Execute adds a fresh item and overwrites the stored reference, so each Undo
            // removes only the item from the latest Execute.
            _newItem = _layer.AddItem(_startPoint, _endPoint, _label, _arrowAtStart, _arrowAtEnd);
            return true;
        }

        public override bool Undo()
        {
            // If Execute never ran there is nothing to remove, and Undo still reports success.
            if (_newItem != null)
            {
                _layer.RemoveItem(_newItem);
            }

            return true;
        }
    }
}
