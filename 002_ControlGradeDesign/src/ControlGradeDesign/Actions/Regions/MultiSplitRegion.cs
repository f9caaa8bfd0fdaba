/*
 * Cuts every active region layer in a collection along one or more lines given as a flat
 * coordinate array, undoably. Execute first snapshots the geometry of every layer. Then, for each
 * group of four values, it makes two points and cuts each active region with them. Undo reapplies
 * the snapshots to the layers still in the collection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    /// <summary>
    /// Split multiple regions in multiple locations
    /// </summary>
    /// <seealso cref="ScriptableActions.UndoableAction" />
    public class MultiSplitRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        private double[] _coordinates;
        private readonly Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public MultiSplitRegion(LayerVariablesCollection layersCollection, double[] coordinates)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (coordinates == null) { throw new ArgumentNullException(nameof(coordinates)); }

            _layersCollection = layersCollection;
            _coordinates = coordinates;
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, coordinates);
            base.TargetCollection = _layersCollection;
            // There is no single target item, because the action can touch every region in the
            // collection.
            base.TargetItem = null;
        }

        public override bool Execute()
        {
            // Fewer than four values cannot describe a line, so the action fails before taking any
            // snapshots.
            if (_coordinates.Length < 4)
            {
                return false;
            }

            _geometryStates.Clear();
            // The foreach casts every item to a region layer, so the collection is expected to
            // hold only region layers.
            foreach (RegionLayerVariables layer in _layersCollection)
            {
                var geometryState = layer.GetGeometryState();
                _geometryStates.Add(layer, geometryState);
            }

            bool result = false;
            // Each line takes four values and any leftovers are ignored; for example, ten values
            // give two lines and the last two values are unused.
            var numberOfLines = _coordinates.Length / 4;
            var coordinateIndex = 0;
            for (int i = 0; i < numberOfLines; i++)
            {
                var topLeft = new Point(_coordinates[coordinateIndex++], _coordinates[coordinateIndex++]);
                var bottomRight = new Point(_coordinates[coordinateIndex++], _coordinates[coordinateIndex++]);
                foreach (RegionLayerVariables region in _layersCollection)
                {
                    if (region == null || !region.IsActive)
                        continue;
                    // The cut is called before the OR, so every region is cut even after an
                    // earlier cut succeeded; the result is true if any cut changed something.
                    result = region.CutPolygons(topLeft, bottomRight, true) || result;
                }
            }

            return result;
        }

        public override bool Undo()
        {
            foreach (RegionLayerVariables region in _layersCollection)
            {
                if (_geometryStates.TryGetValue(region, out var geometryState))
                {
                    region.ApplyGeometryState(geometryState);
                }
            }

            return true;
        }

        private static string[] ARGUMENT_NAMES = { "layers", "coordinates" };
    }
}
