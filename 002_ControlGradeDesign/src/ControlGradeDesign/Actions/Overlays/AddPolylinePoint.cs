/*
 * Appends one vertex to a single polyline overlay as an undoable edit. Execute snapshots the
 * layer's geometry before adding the vertex and keeps the snapshot only if the edit counts as a
 * change. Undo restores the layer from that snapshot, so Execute must have succeeded first.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class AddPolylinePoint : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "point" };

        protected PolylineOverlay _layer;

        protected Point _point1;

        /// <summary>
        /// Holds at most one entry, keyed by _layer: its geometry from before the last successful
        /// Execute.
        /// </summary>
        Dictionary<LayerVariables, GeometryState> _geometryStates = new Dictionary<LayerVariables, GeometryState>();

        public AddPolylinePoint(PolylineOverlay layer, Point point)
        {
            if (layer == null)
                throw new ArgumentNullException("layersCollection");

            _layer = layer;
            _point1 = point;

            _Script = FormatScript(ARGUMENT_NAMES, layer, point);
            TargetCollection = _layer;
            TargetItem = null;
        }

        public override bool Execute()
        {
            // Any snapshot left over from an earlier run is cleared, so Add below cannot fail on a
            // duplicate key.
            _geometryStates.Clear();
            bool anyChanged = false;

            if (_layer == null)
                return anyChanged;

            var state = _layer.GetGeometryState();
            _geometryStates.Add(_layer, state);

            // C# evaluates left to right, so Vertices.Count is read before AddVertex runs. The
            // edit therefore counts as a change only when AddVertex returns the vertex count from
            // before the call.
            anyChanged = _layer.Vertices.Count == _layer.AddVertex(_point1) | anyChanged;

            // When nothing counts as changed, the snapshot is discarded so that Undo has nothing
            // to restore.
            if (!anyChanged)
                _geometryStates.Remove(_layer);

            return anyChanged;
        }

        public override bool Undo()
        {
            GeometryState geometryState;
            // With no snapshot, either because Execute made no change or never ran, Undo reports
            // failure instead of restoring.
            if (!_geometryStates.TryGetValue(_layer, out geometryState))
                return false;

            _layer.ApplyGeometryState(geometryState);
            return true;
        }
    }
}
