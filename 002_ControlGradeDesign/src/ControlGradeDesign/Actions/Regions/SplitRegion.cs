/*
 * Splits the active region layers of a collection along the line between two points, applying the
 * cut to a layer only after trying it on a copy that passes the geometry validity check. Execute
 * first snapshots every active region. For each one it then copies the polygons and vertices into
 * a scratch layer, cuts and checks the copy, and repeats the cut and fix on the real layer when
 * the copy is valid. Undo reapplies the snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    public class SplitRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;

        protected Point _point1;
        protected Point _point2;
        protected bool _simplify;
        private readonly Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public SplitRegion(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2,
            bool simplify)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }

            _layersCollection = layersCollection;
            _point1 = new Point(x1, y1);
            _point2 = new Point(x2, y2);
            _simplify = simplify;
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2, simplify);
            base.TargetCollection = _layersCollection;
            base.TargetItem = null;
        }

        public override bool Execute()
        {
            _geometryStates.Clear();
            // The null-conditional test skips null items as well as inactive layers.
            foreach (var layer in _layersCollection.OfType<RegionLayerVariables>().Where(R => R?.IsActive == true))
            {
                var geometryState = layer.GetGeometryState();
                _geometryStates.Add(layer, geometryState);
            }

            bool result = false;

            // All snapshots are taken in the pass above, before any layer is cut, so Undo restores
            // the state from before this Execute.
            foreach (var layer in _layersCollection.OfType<RegionLayerVariables>().Where(R => R?.IsActive == true))
            {
                // The copy gets new polygon and point objects, so a cut or fix on it leaves the
                // real layer untouched.
                var newLayer = new RegionLayerVariables();

                foreach (var polygon in layer.Polygons)
                {
                    newLayer.Polygons.Add(new RegionPolygon(polygon));
                }

                foreach (var vertex in layer.Vertices)
                {
                    newLayer.Vertices.Add(new Point(vertex.X, vertex.Y));
                }

                var splitResult = newLayer.CutPolygons(_point1, _point2, _simplify);
                if (splitResult)
                {
                    var validityErrors = newLayer.IsGeometryValidAndTryFix();
                    // On a validity error the user is told and the loop stops; later layers are
                    // not processed, and layers already cut keep their cuts until Undo.
                    if (validityErrors != GeometryValidityErrors.None)
                    {
                        MessageBoxHelper.Show($"{validityErrors.getValidationErrorMessage()}{Environment.NewLine}" +
                                              $"Please check region data.{Environment.NewLine}{Environment.NewLine}" +
                                              RegionLayerVariables.RegionValidSolutionMessage,
                            "Failed to split region.", MessageBoxButton.OK,
                            MessageBoxImage.None, MessageBoxResult.None, null);
                        break;
                    }

                    // The copy was valid, so the same cut and the same geometry fix are applied to the real layer.
                    layer.CutPolygons(_point1, _point2, _simplify);
                    layer.IsGeometryValidAndTryFix();
                }

                // True if the cut changed at least one layer before the loop ended.
                result |= splitResult;
            }

            return result;
        }

        public override bool Undo()
        {
            // Every region layer is checked, active or not, and only those snapshotted in Execute
            // are restored.
            foreach (var layer in _layersCollection.OfType<RegionLayerVariables>())
            {
                if (_geometryStates.TryGetValue(layer, out var geometryState))
                {
                    layer.ApplyGeometryState(geometryState);
                }
            }

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "x1", "y1", "x2", "y2", "simplify" };
    }
}
