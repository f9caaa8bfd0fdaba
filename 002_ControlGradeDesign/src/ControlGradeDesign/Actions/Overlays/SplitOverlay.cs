/*
 * Cuts every active polygon and polyline overlay in a layer collection along the segment between
 * two points, as one undoable edit. Execute snapshots each qualifying layer's geometry before
 * cutting it and then calls its cut method with both points. A snapshot is discarded when no layer
 * so far has changed. Undo walks the collection by overlay type and restores every layer that
 * still has a snapshot. Layers that are inactive, null or neither polygon nor polyline overlays
 * are skipped and left untouched.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ControlGradeDesign.Actions.Overlays
{
    public class SplitOverlay : UndoableAction
    {
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "x1", "y1", "x2", "y2" };

        protected LayerVariablesCollection _layersCollection;

        protected Point _point1;

        protected Point _point2;

        /// <summary>
        /// Geometry from before the last Execute, keyed by layer. Layers without an entry are not
        /// touched by Undo.
        /// </summary>
        Dictionary<LayerVariables, GeometryState> _geometryStates = new Dictionary<LayerVariables, GeometryState>();

        public SplitOverlay(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            _layersCollection = layersCollection;
            _point1 = new Point(x1, y1);
            _point2 = new Point(x2, y2);

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2);
            TargetCollection = _layersCollection;
            TargetItem = null;
        }

        public override bool Execute()
        {
            // Old snapshots are cleared so that Add below cannot fail on a layer already recorded.
            _geometryStates.Clear();
            bool anyChanged = false;

            foreach (var layer in _layersCollection)
            {
                if (layer == null || !layer.IsActive)
                    continue;

                {
                    // Polygon overlays are checked first, so a layer matching both types is cut
                    // only as a polygon overlay.
                    if (layer is PolygonOverlay polygonOverlay)
                    {
                        var state = polygonOverlay.GetGeometryState();
                        _geometryStates.Add(layer, state);

                        // The non-short-circuit | makes the cut run even when anyChanged is
                        // already true, and the result accumulates across layers.
                        anyChanged = polygonOverlay.CutPolygons(_point1, _point2) | anyChanged;
                    }
                    else if (layer is PolylineOverlay polylineOverlay)
                    {
                        var state = polylineOverlay.GetGeometryState();
                        _geometryStates.Add(layer, state);

                        anyChanged = polylineOverlay.CutPolylines(_point1, _point2) | anyChanged;
                    }

                    // The flag is cumulative. Once one layer has changed, later layers keep their
                    // snapshots even if their own cut changed nothing, and restoring those
                    // snapshots leaves their geometry as it was.
                    if (!anyChanged)
                        _geometryStates.Remove(layer);
                }
            }

            // Execute reports success only when at least one layer's cut returned true.
            return anyChanged;
        }

        public override bool Undo()
        {
            // Only layers still in the collection are restored. The Where filter and the cast in
            // the foreach rely on the layer being a PolygonOverlay.
            foreach (PolygonOverlay overlay in _layersCollection.Where(l => l is PolygonOverlay))
            {
                GeometryState geometryState;
                if (_geometryStates.TryGetValue(overlay, out geometryState))
                {
                    overlay.ApplyGeometryState(geometryState);
                }
            }

            foreach (PolylineOverlay overlay in _layersCollection.Where(l => l is PolylineOverlay))
            {
                GeometryState geometryState;
                if (_geometryStates.TryGetValue(overlay, out geometryState))
                {
                    overlay.ApplyGeometryState(geometryState);
                }
            }

            // Undo always reports success, even when no snapshot was found.
            return true;
        }
    }
}
