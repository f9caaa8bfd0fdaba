/*
 * Turns a boundary layer into a new active region layer placed at the top of a region collection,
 * undoably. Execute builds a fresh region from the boundary each time it runs and remembers it.
 * Undo removes the region remembered by the last Execute.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    /// <summary>
    /// Create a region from topo boundary
    /// </summary>
    /// <seealso cref="ScriptableActions.UndoableAction" />
    public class CreateRegionFromBoundary : UndoableAction
    {
        protected LayerVariablesCollection _regionCollection;
        protected ControlLayerManagement.Models.BoundaryLayerVariables _layer;
        private LayerVariables _layerAdded;

        public CreateRegionFromBoundary(LayerVariablesCollection regionCollection,
            ControlLayerManagement.Models.BoundaryLayerVariables boundaryLayer)
        {
            if (regionCollection == null) { throw new ArgumentNullException(nameof(regionCollection)); }
            if (boundaryLayer == null) { throw new ArgumentNullException(nameof(boundaryLayer)); }

            _regionCollection = regionCollection;
            _layer = boundaryLayer;
            _Script = this.FormatScript(ARGUMENT_NAMES, regionCollection, boundaryLayer);
            base.TargetCollection = _regionCollection;
        }

        public override bool Execute()
        {
            // The region is built from the boundary layer passed to the constructor; that boundary
            // layer itself is neither changed nor removed here.
            var regionVariables = new ControlLayerManagement.Models.RegionLayerVariables(_layer) { IsActive = true };
            _layerAdded = regionVariables;
            _regionCollection.Insert(0, regionVariables);
            return true;
        }

        public override bool Undo()
        {
            // Before any Execute nothing has been added, so Undo does nothing.
            if (_layerAdded != null)
            {
                _regionCollection.Remove(_layerAdded);
            }

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "boundary" };
    }
}
