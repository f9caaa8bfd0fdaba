/*
 * Converts a dam, polygon or circle overlay into one or more active region layers inserted at the
 * top of a region collection, undoably. Execute collects one point ring per shape of the overlay.
 * From each ring with more than two points it builds a boundary and then a region, and it sets the
 * given UTM zone and hemisphere on each region. Undo removes every region added and clears the
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    public class CreateRegionFromOverlay : UndoableAction
    {
        protected LayerVariablesCollection _regionCollection;
        protected LayerVariables _layer;
        private int _utmZone;
        private string _utmNs;
        private LayerVariables _layerAdded;
        private readonly List<LayerVariables> _layersAdded = new List<LayerVariables>();

        public CreateRegionFromOverlay(LayerVariablesCollection regionCollection, LayerVariables overlay,
            int utmZone, string utmNs)
        {
            if (regionCollection == null) { throw new ArgumentNullException(nameof(regionCollection)); }
            if (overlay == null) { throw new ArgumentNullException(nameof(overlay)); }
            // Only these three overlay kinds are accepted; any other layer type is rejected here
            // rather than in Execute.
            if (!(overlay is PolygonOverlay) && !(overlay is DamOverlay) && !(overlay is CircleOverlay))
            {
                throw new ArgumentException("Region can only be created from Polygon or Circle overlays.",
                    nameof(overlay));
            }

            // A null or empty hemisphere falls back to "S".
            if (string.IsNullOrEmpty(utmNs)) { utmNs = "S"; }

            _regionCollection = regionCollection;
            _layer = overlay;
            _utmZone = utmZone;
            _utmNs = utmNs;

            _Script = this.FormatScript(ARGUMENT_NAMES, regionCollection, overlay, utmZone, utmNs);
            base.TargetCollection = _regionCollection;
        }

        public override bool Execute()
        {
            List<List<Point>> pointsList = new List<List<Point>>();
            // A dam gives one ring from its vertices, a polygon overlay gives one ring per entry
            // in its polygon indices, and a circle gives one ring of points sampled around it.
            switch (_layer)
            {
                case DamOverlay damOverlay:
                    pointsList.Add(damOverlay.Vertices);
                    break;

                case PolygonOverlay polygonOverlay:
                {
                    for (int i = 0; i < polygonOverlay.PolygonIndices.Count; i++)
                    {
                        pointsList.Add(polygonOverlay.GetPolygonPoints(i));
                    }

                    break;
                }

                case CircleOverlay circleOverlay:
                    var points = circleOverlay.GetCirclePoints(1d).ToList();
                    pointsList.Add(points);
                    break;
            }

            int addedRegions = 0;
            // Rings of two or fewer points cannot form a region and are skipped.
            foreach (var points in pointsList.Where(p => p.Count > 2))
            {
                // A null boundary also skips the ring.
                var boundaryVariables = BoundaryLayerVariables.Create(points);
                if (boundaryVariables != null)
                {
                    var region = new RegionLayerVariables(boundaryVariables);
                    if (region != null)
                    {
                        region.UtmZone = _utmZone;
                        region.UtmNs = _utmNs;
                        region.IsActive = true;
                        // Every region inserted is recorded, so Undo removes all of them
                        // when a polygon overlay yielded several.
                        _layerAdded = region;
                        _layersAdded.Add(region);
                        _regionCollection.Insert(0, region);
                        addedRegions++;
                    }
                }
            }

            // Returns true only if every collected ring produced a region. For example, a polygon
            // overlay with three rings, one of them only two points long, inserts two regions and
            // returns false, and those two regions stay in the collection.
            return addedRegions == pointsList.Count;
        }

        public override bool Undo()
        {
            if (_layerAdded != null)
            {
                _regionCollection.Remove(_layerAdded);
            }

            foreach (var added in _layersAdded)
            {
                _regionCollection.Remove(added);
            }

            // Cleared so that a later Execute records only its own regions.
            _layersAdded.Clear();

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "overlay", "utmZone", "utmNs" };
    }
}
