/*
 * Derives a new active region layer from an elevation surface layer and inserts it at the top of a
 * region collection, undoably. The concavity value, 5 by default, is passed with the surface to
 * the region constructor and recorded in the script. Execute builds a new region on each run, and
 * Undo removes the one from the last run.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    /// <summary>
    /// Create a region from surface
    /// </summary>
    /// <seealso cref="ScriptableActions.UndoableAction" />
    public class CreateRegionFromSurface : UndoableAction
    {
        protected LayerVariablesCollection _regionCollection;
        protected ElevationLayerVariables _layer;
        private LayerVariables _layerAdded;
        protected double _concavity = 5;

        public CreateRegionFromSurface(LayerVariablesCollection regionCollection,
            ElevationLayerVariables surfaceLayer, double concavity = 5)
        {
            if (regionCollection == null) { throw new ArgumentNullException(nameof(regionCollection)); }
            if (surfaceLayer == null) { throw new ArgumentNullException(nameof(surfaceLayer)); }

            _regionCollection = regionCollection;
            _layer = surfaceLayer;
            _concavity = concavity;

            _Script = this.FormatScript(ARGUMENT_NAMES, regionCollection, surfaceLayer, concavity);
            base.TargetCollection = _regionCollection;
        }

        public override bool Execute()
        {
            // The surface layer stays where it is; only the derived region is inserted.
            var regionVariables =
                new RegionLayerVariables(_layer, _concavity) { IsActive = true };
            _layerAdded = regionVariables;
            _regionCollection.Insert(0, regionVariables);
            return true;
        }

        public override bool Undo()
        {
            // With no earlier Execute there is nothing to remove.
            if (_layerAdded != null)
            {
                _regionCollection.Remove(_layerAdded);
            }

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "surface", "concavity" };
    }
}
