/*
 * Runs Clean with a threshold on a set of region layers and keeps each change only where the
 * result passes the geometry validity check, as one undoable action. Execute snapshots each
 * layer's geometry before calling Clean. It records the snapshot for layers that changed and
 * stayed valid, and it restores the snapshot for layers that changed but failed the check. Undo
 * reapplies the recorded snapshots.
 */
using System;
using System.Collections.Generic;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    public class CleanRegions : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected RegionLayerVariables[] _layers;
        protected double _threshold;
        protected Dictionary<RegionLayerVariables, GeometryState> _stateLayers = new Dictionary<RegionLayerVariables, GeometryState>();

        public CleanRegions(LayerVariablesCollection layersCollection, RegionLayerVariables[] layers, double threshold)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (layers == null) { throw new ArgumentNullException(nameof(layers)); }
            // At least one layer is required, and the first one becomes the action's target item.
            if (layers.Length < 1) { throw new ArgumentException(nameof(layers)); }

            _layersCollection = layersCollection;
            _layers = layers;
            _threshold = threshold;
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, layers, threshold);
            base.TargetCollection = _layersCollection;
            base.TargetItem = _layers[0];
        }

        public override bool Execute()
        {
            // Cleared so that a redo records only the layers changed by this run.
            _stateLayers.Clear();
            for (int i = 0; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                var geometryState = layer.GetGeometryState();
                // Layers for which Clean returns false are left as they are and get no entry, so
                // Undo does not touch them.
                if (layer.Clean(_threshold))
                {
                    if (layer.IsGeometryValidAndTryFix() == GeometryValidityErrors.None)
                    {
                        _stateLayers.Add(layer, geometryState);
                    }
                    else
                    {
                        // A changed layer that stays invalid is put back to its earlier geometry
                        // right away, so it needs no Undo entry either.
                        layer.ApplyGeometryState(geometryState);
                    }
                }
            }

            return true;
        }

        public override bool Undo()
        {
            foreach (var stateLayerPair in _stateLayers)
            {
                var layer = stateLayerPair.Key;
                var geometry = stateLayerPair.Value;
                layer.ApplyGeometryState(geometry);
            }

            return true;
        }

        private static string[] ARGUMENT_NAMES = { "layersCollection", "cleanLayers", "threshold" };
    }
}
