/*
 * Creates a contour-lines overlay from an elevations collection as an undoable edit. The
 * constructor stores the base point, starting elevation and vertical interval. Execute builds the
 * overlay on its first run, or uses one supplied through NewLayer, marks it active and puts it at
 * the front of the layer collection. Undo takes that same instance back out, so a redo inserts the
 * same object again.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateContourLines : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "startelevation", "verticalinterval" };

        protected LayerVariablesCollection _layersCollection;

        protected LayerVariablesCollection _elevationsCollection;

        protected double _x;

        protected double _y;

        protected double _startElevation;

        /// <summary>
        /// Initialised to 1, but the constructor always overwrites it with the value it is given.
        /// </summary>
        protected double _verticalInterval = 1;

        protected ContourLinesOverlay _newLayer;

        public CreateContourLines(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double startElevation, double verticalInterval)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (elevationsCollection == null)
                throw new ArgumentNullException("elevationsCollection");

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;

            _startElevation=startElevation;
            _verticalInterval=verticalInterval;

            _x = x;
            _y = y;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, elevationsCollection, x, y, startElevation, verticalInterval);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The overlay is built only once. Later runs reuse the same instance, so a redo
            // restores the object whose removal was undone instead of building a new one.
            if (_newLayer == null)
            {
                _newLayer = new ContourLinesOverlay(_elevationsCollection, new Point(_x, _y), _startElevation, _verticalInterval);
            }

            _newLayer.IsActive = true;

            // Index 0 puts the new overlay first in the layer collection.
            _layersCollection.Insert(0, _newLayer);

            // The target item becomes the new overlay only once it exists, after the first
            // Execute.
            TargetItem = _newLayer;

            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                // Undo does not clear the reference, which is how the next Execute reinserts the
                // same instance.
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }

        /// <summary>
        /// Setting this before Execute makes Execute insert the supplied overlay instead of
        /// constructing one.
        /// </summary>
        public ContourLinesOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }
        
    }
}
