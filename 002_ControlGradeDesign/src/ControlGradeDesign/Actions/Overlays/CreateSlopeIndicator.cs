/*
 * Creates a slope-indicator layer as an undoable edit. The indicator is built from an elevations
 * collection, a base point, a heading, an area size and a UTM zone with its north/south marker.
 * Execute builds the indicator once, or uses one supplied through NewLayer, activates it, makes it
 * the only selected layer and inserts it at the front of the layer collection. Undo removes it
 * again. The same instance is reused on redo because the reference is kept.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateSlopeIndicator : UndoableAction
    {
        /// <summary>
        /// Script argument names, in the same order as the values passed to FormatScript below.
        /// </summary>
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "heading", "areaSize", "utmZone", "utmZoneNs" };

        protected LayerVariablesCollection _layersCollection;

        protected LayerVariablesCollection _elevationsCollection;

        protected Point _basePoint;

        protected double _areaSize;

        protected double _heading;

        protected int _utmZone;

        /// <summary>
        /// The north/south marker that goes with _utmZone. Both are passed unchanged to the
        /// SlopeIndicator constructor.
        /// </summary>
        protected string _utmZoneNs;
        
        protected SlopeIndicator _newLayer;

        public CreateSlopeIndicator(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double heading, double areaSize, int utmZone, string utmZoneNs)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            if (elevationsCollection == null)
                throw new ArgumentNullException("elevationsCollection");

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;
            _basePoint = new Point(x,y) ;
            _areaSize = areaSize;
            _heading = heading;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, elevationsCollection, x, y, heading, areaSize, utmZone, utmZoneNs);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The indicator is built only on the first Execute, or not at all when NewLayer was
            // set beforehand.
            if (_newLayer == null)
            {
                _newLayer = new SlopeIndicator(_elevationsCollection, _basePoint, _heading, _areaSize, _utmZone, _utmZoneNs);
            }

            _newLayer.IsActive = true;

            // The existing selection is cleared before the new layer is marked selected, so it
            // ends up as the only selected layer in the collection.
            _layersCollection.ClearSelection();

            _newLayer.IsSelected = true;

            // The layer goes in at index 0, after its selection flag is already set.
            _layersCollection.Insert(0, _newLayer);

            // The target item is set to the new indicator once it exists.
            TargetItem = _newLayer;

            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                // Undo removes the indicator but does not restore the selection that Execute
                // cleared.
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }

        /// <summary>
        /// Assigning this before Execute makes Execute insert the given indicator instead of
        /// constructing one.
        /// </summary>
        public SlopeIndicator NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }
    }
}
