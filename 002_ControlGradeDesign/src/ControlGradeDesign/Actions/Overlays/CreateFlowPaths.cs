/*
 * Creates a flow-path overlay from an elevations collection as an undoable edit. The overlay is
 * built from a base point and a grid size for seed points. Execute builds it on its first run, or
 * uses one supplied through NewLayer, activates it and inserts it at the front of the layer
 * collection. Undo removes that instance but keeps the reference, so a redo reinserts the same
 * object.
 */
using ControlFlowPath;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateFlowPaths : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "seedPointGridSize" };

        protected LayerVariablesCollection _layersCollection;

        protected LayerVariablesCollection _elevationsCollection;

        protected double _x;

        protected double _y;

        /// <summary>
        /// Passed unchanged to the FlowPathOverlay constructor as its seed-point grid size.
        /// </summary>
        protected double _seedPointGridSize;

        protected FlowPathOverlay _newLayer;

        public CreateFlowPaths(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double seedPointGridSize)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (elevationsCollection == null)
                throw new ArgumentNullException("elevationsCollection");

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;

            _seedPointGridSize = seedPointGridSize;

            _x = x;
            _y = y;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, elevationsCollection, x, y, seedPointGridSize);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The overlay is constructed only when none exists yet, so a repeated Execute after
            // Undo reuses the same instance.
            if (_newLayer == null)
            {
                _newLayer = new FlowPathOverlay(_elevationsCollection, new Point(_x, _y), _seedPointGridSize);
            }

            _newLayer.IsActive = true;

            // The overlay goes to position 0 in the layer collection.
            _layersCollection.Insert(0, _newLayer);

            // The target item is assigned here because the overlay does not exist at construction
            // time.
            TargetItem = _newLayer;

            return true;
        }

        public override bool Undo()
        {
            // Undo removes the overlay but keeps the reference for a later Execute.
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }

            return true;
        }

        /// <summary>
        /// A caller can supply an overlay here before Execute to skip construction.
        /// </summary>
        public FlowPathOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }
    }
}
