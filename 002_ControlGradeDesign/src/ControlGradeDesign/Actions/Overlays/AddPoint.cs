/*
 * Records and applies one undoable edit that adds a single labelled point, carrying a numeric
 * value, to a given point overlay. The constructor stores the coordinates, value and label, builds
 * the script text and sets the target collection and layer. Execute builds the point from the
 * stored coordinates and keeps a reference to the new item, which Undo later removes.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class AddPoint : UndoableAction
    {
        /// <summary>
        /// Script argument names, in the same order as the values passed to FormatScript below.
        /// </summary>
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "x", "y", "value", "label" };

        protected LayerVariablesCollection _layersCollection;

        protected PointOverlay _layer;

        double _centerX;

        double _centerY;

        double _value;

        string _label;

        /// <summary>
        /// Set by Execute and used by Undo to remove exactly the item that was added.
        /// </summary>
        protected PointLabel _newItem;

        public AddPoint(LayerVariablesCollection layersCollection, PointOverlay layer, double x, double y, double value, string label)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (layer == null)
                throw new ArgumentNullException("layer");

            _layersCollection = layersCollection;
            _layer = layer;
            _centerX = x;
            _centerY = y;
            _value = value;
            _label = label;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, x, y, value, label);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // The point is rebuilt from the stored centre coordinates on every Execute, so a redo
            // adds a new item with the same data.
            _newItem = _layer.AddItem(new Point(_centerX, _centerY), _value, _label);

            return true;
        }

        public override bool Undo()
        {
            // Undo before any Execute does nothing and still returns true.
            if (_newItem != null)
            {
                _layer.RemoveItem(_newItem);
            }

            return true;
        }
    }
}
