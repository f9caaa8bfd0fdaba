/*
 * Creates a slopes-grid overlay over an elevations collection as an undoable edit. The grid is
 * defined by a centre point, a cell size, an angle and the length and width of the area. Execute
 * constructs the overlay on its first run, unless one was supplied through NewLayer. It then
 * activates the overlay and inserts it at the front of the layer collection. Undo removes it, and
 * the kept reference lets a redo reinsert the very same overlay.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateSlopesGrid : UndoableAction
    {
        /// <summary>
        /// Script argument names, in the same order as the values passed to FormatScript below.
        /// </summary>
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "cellSize", "angle", "areaLength", "areaWidth" };

        protected LayerVariablesCollection _layersCollection;

        protected LayerVariablesCollection _elevationsCollection;

        /// <summary>
        /// The grid centre, built from the x and y constructor arguments.
        /// </summary>
        protected Point _center;

        protected double _cellSize;

        protected double _angle;

        protected double _areaLength;

        protected double _areaWidth;

        protected SlopesGridOverlay _newLayer;

        public CreateSlopesGrid(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double cellSize, double angle, double areaLength, double areaWidth)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (elevationsCollection == null)
                throw new ArgumentNullException("elevationsCollection");

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;
            _center = new Point(x, y);
            _cellSize = cellSize;
            _angle = angle;
            _areaLength = areaLength;
            _areaWidth = areaWidth;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, elevationsCollection, x, y, cellSize, angle, areaLength, areaWidth);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The grid is constructed once. Later Executes reuse the same object, so redo does not
            // rebuild it.
            if (_newLayer == null)
            {
                _newLayer = new SlopesGridOverlay(_elevationsCollection, _center, _cellSize, _angle, _areaLength, _areaWidth);
            }

            _newLayer.IsActive = true;

            // Index 0 places the grid first in the layer collection.
            _layersCollection.Insert(0, _newLayer);

            // The target item is assigned here because the grid only exists after the first
            // Execute.
            TargetItem = _newLayer;

            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                // Undo removes the grid from the collection and keeps the reference for a later
                // redo.
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }

        /// <summary>
        /// A caller may set this before Execute to insert an existing grid instead of building a
        /// new one.
        /// </summary>
        public SlopesGridOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }
    }
}
