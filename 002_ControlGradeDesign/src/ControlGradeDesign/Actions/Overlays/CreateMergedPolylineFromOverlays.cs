/*
 * Merges the linework of the selected layers in a collection into one new polyline overlay and
 * inserts it at the top, undoably. Execute walks the selected layers and converts each one that
 * can export linework with UTM information into a polyline overlay. The first such overlay becomes
 * the result and later ones are appended to it. Undo removes that result from the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <inheritdoc />
    /// <summary>
    /// Create merged polyline from selected overlays.
    /// </summary>
    public class CreateMergedPolylineFromOverlays : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _displayName;
        protected PolylineOverlay _newLayer;

        public CreateMergedPolylineFromOverlays(LayerVariablesCollection layersCollection, string displayName)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }

            _layersCollection = layersCollection;
            _displayName = displayName;
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, displayName);
            base.TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Merging needs at least two selected layers; with zero or one, the action fails
            // without changing anything.
            var selecteLayers = _layersCollection.GetSelected();
            if (selecteLayers.Count <= 1)
            {
                return false;
            }

            // Reset so that each Execute, including a redo, builds a fresh overlay.
            _newLayer = null;
            foreach (LayerVariables variables in selecteLayers)
            {
                // Layers lacking either interface, or whose export yields null, are skipped and
                // add nothing.
                if (!(variables is IExportToLineworkWithUtmInfo linework) || !(variables is IGeometryLayer geometryLayer))
                    continue;
                var lines = linework.ExportAsLinework();
                if (lines == null)
                    continue;
                var overlay = new PolylineOverlay(lines.Select(l => l.Path.Select(p => p.ToPoint()).ToList()).ToList());
                // The first contributing layer supplies the UTM zone and hemisphere for the whole
                // merged overlay, and the display name given to the constructor is applied here.
                if (_newLayer == null)
                {
                    overlay.UtmZone = geometryLayer.UtmZone;
                    overlay.UtmNs = geometryLayer.UtmNs;
                    overlay.ShowAngles = false;
                    overlay.ShowDistances = false;
                    overlay.ShowDistances = false;
                    overlay.DisplayName = _displayName;
                    _newLayer = overlay;
                }
                else
                {
                    _newLayer.AddPolylines(overlay);
                }
            }

            // Fails if no selected layer contributed linework or if the merged result has no
            // vertices.
            if (_newLayer == null || _newLayer.Vertices.Count == 0)
            {
                return false;
            }

            _newLayer.IsActive = true;
            _layersCollection.Insert(0, _newLayer);
            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "displayName" };
    }
}
