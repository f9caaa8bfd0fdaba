/*
 * Splits a single polyline overlay at a given vertex index and point, as an undoable edit. Execute
 * requires the layer to be active. It snapshots the geometry, calls SplitVertex and keeps the
 * snapshot only if the split reports a change. Undo restores the snapshot, so it works only after
 * a successful Execute.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class SplitPolyline : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "index", "point" };

        protected PolylineOverlay _layer;

        protected int _index;

        protected Point _point1;

        /// <summary>
        /// Holds at most one entry, for _layer: its geometry from before the last successful split.
        /// </summary>
        Dictionary<LayerVariables, GeometryState> _geometryStates = new Dictionary<LayerVariables, GeometryState>();

        public SplitPolyline(PolylineOverlay layer, int index, Point point)
        {
            if (layer == null)
                throw new ArgumentNullException("layersCollection");

            _layer = layer;
            _index = index;
            _point1 = point;

            _Script = FormatScript(ARGUMENT_NAMES, layer, index, point);
            TargetCollection = _layer;
            TargetItem = null;
        }

        public override bool Execute()
        {
            // Clearing first keeps Add from failing when Execute runs again.
            _geometryStates.Clear();
            bool anyChanged = false;

            // An inactive layer is left alone, and Execute reports that nothing changed.
            if (_layer == null || !_layer.IsActive)
                return anyChanged;

            var state = _layer.GetGeometryState();
            _geometryStates.Add(_layer, state);

            // The index and point are passed to SplitVertex unchanged, and its boolean result
            // decides whether the snapshot is kept.
            anyChanged = _layer.SplitVertex(_index, _point1) | anyChanged;

            // Without a change the snapshot is dropped, so a following Undo returns false.
            if (!anyChanged)
                _geometryStates.Remove(_layer);

            return anyChanged;
        }

        public override bool Undo()
        {
            GeometryState geometryState;
            // Undo fails when there is no snapshot, whether Execute made no change or never ran.
            if (!_geometryStates.TryGetValue(_layer, out geometryState))
                return false;

            _layer.ApplyGeometryState(geometryState);
            return true;
        }
    }
}
