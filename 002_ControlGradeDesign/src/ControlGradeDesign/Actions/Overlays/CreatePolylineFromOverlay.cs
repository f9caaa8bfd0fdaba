/*
 * Turns an existing overlay into a new polyline overlay, as an undoable edit. Execute picks the
 * layer at the stored index and, when that layer can export linework and carries UTM information,
 * converts each exported path into a list of points. From these it builds a polyline overlay with
 * angle and distance display turned off and the source layer's UTM zone. The new layer gets the
 * display name, is made active and is inserted at the front of the collection. Undo removes it.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreatePolylineFromOverlay : UndoableAction
    {
        /// <summary>
        /// Script argument names, in the same order as the values passed to FormatScript below.
        /// </summary>
        static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "displayName" };

        protected LayerVariablesCollection _layersCollection;

        /// <summary>
        /// The index is resolved when Execute runs, so it refers to whichever layer holds that
        /// position at that time.
        /// </summary>
        protected int _layerIndex;

        protected string _displayName;

        /// <summary>
        /// Stays null until an Execute produces a polyline. Execute treats null as failure.
        /// </summary>
        protected LayerVariables _newLayer;

        public CreatePolylineFromOverlay(LayerVariablesCollection layersCollection, int layerIndex, string displayName)
        {
            if (layersCollection == null)
                throw new ArgumentNullException("layersCollection");

            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _displayName = displayName;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, displayName);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // An index outside the collection makes Execute report failure without changing
            // anything.
            if (_layerIndex < 0 || _layerIndex >= _layersCollection.Count) return false;

            var layer = _layersCollection[_layerIndex];

            // Create polylines for overlays that export to linework with UTM info
            if (layer is IExportToLineworkWithUtmInfo oLayer && layer is IGeometryLayer gLayer)
            {
                var linework = oLayer.ExportAsLinework();
                if (linework != null)
                {
                    // Each linework item becomes one polyline part, made of the item's Path points
                    // converted with ToPoint.
                    var polylineOverlay = new PolylineOverlay(linework.Select(l => l.Path.Select(p => p.ToPoint()).ToList()).ToList())
                    {
                        ShowAngles = false,
                        ShowDistances = false,
                        UtmZone = gLayer.UtmZone,
                        UtmNs = gLayer.UtmNs
                    };

                    _newLayer = polylineOverlay;
                }
            }

            // Execute fails when the layer could not be exported or the export returned null and
            // no earlier run produced a layer.
            if (_newLayer == null) return false;
            
            _newLayer.DisplayName = _displayName;
            _newLayer.IsActive = true;
            // Index 0 puts the polyline first. The source overlay stays in the collection.
            _layersCollection.Insert(0, _newLayer);

            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                // Undo removes only the created polyline and leaves the source overlay untouched.
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }
    }
}
