/*
 * Adds a polygon from a flat coordinate array either to an existing region layer or to a new
 * region layer that is then appended to the collection. When an existing layer is given, its
 * geometry is snapshotted before the polygon is added so that Undo can restore it. When none is
 * given, Execute creates a layer with the given UTM zone and hemisphere, and Undo removes that
 * layer again.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    /// <summary>
    /// Creates a new region from coordinates
    /// </summary>
    /// <seealso cref="ScriptableActions.UndoableAction" />
    public class CreateRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected RegionLayerVariables _layer;
        private double[] _coordinates;
        private int _utmZone;
        private string _utmNs;
        protected RegionLayerVariables _newLayer;
        protected RegionPolygon _newPolygon;
        private GeometryState _geometryState;

        public CreateRegion(LayerVariablesCollection layersCollection, RegionLayerVariables layer, int utmZone,
            string utmNs, double[] coordinates)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (coordinates == null) { throw new ArgumentNullException(nameof(coordinates)); }
            // Six values, three x, y points, is the smallest polygon accepted.
            if (coordinates.Length < 6) { throw new ArgumentNullException(nameof(coordinates)); }
            // A null or empty hemisphere falls back to "S".
            if (string.IsNullOrEmpty(utmNs)) { utmNs = "S"; }

            _layersCollection = layersCollection;
            _layer = layer;
            _coordinates = coordinates;
            _utmZone = utmZone;
            _utmNs = utmNs;

            // A null target layer is written to the script as "-1".
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, layer != null ? (object)layer : "-1",
                utmZone, utmNs, coordinates);
            base.TargetCollection = _layersCollection;
            base.TargetItem = _layer;
        }

        public override bool Execute()
        {
            RegionLayerVariables regionLayer;
            if (_layer != null)
            {
                _geometryState = _layer.GetGeometryState();
                regionLayer = _layer;
            }
            else
            {
                regionLayer = new RegionLayerVariables();
                _newLayer = regionLayer;
                regionLayer.UtmZone = _utmZone;
                regionLayer.UtmNs = _utmNs;
                regionLayer.IsActive = true;
            }

            // If AddRegion fails, the new layer is not added to the collection and the action
            // reports failure.
            if (!regionLayer.AddRegion(_coordinates))
            {
                return false;
            }

            // Only a newly created layer is added, at the end of the collection; an existing layer
            // is already there.
            if (_newLayer != null)
            {
                _layersCollection.Add(_newLayer);
            }

            return true;
        }

        public override bool Undo()
        {
            // Undo chooses its path by which field Execute filled: a created layer is removed, and
            // otherwise the existing layer gets its snapshot back.
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }
            else
            {
                _layer.ApplyGeometryState(_geometryState);
            }

            return true;
        }

        private static string[] ARGUMENT_NAMES = { "layers", "layer", "utmZone", "utmNs", "coordinates" };
    }
}
