/*
 * Builds a dam overlay from a flat array of interleaved x, y coordinates and inserts it at the top
 * of a layer collection as an undoable, scriptable action. The constructor checks the inputs and
 * records the arguments as a script. Execute turns the coordinates into points once, keeps the
 * resulting overlay and inserts it at index 0. Undo removes that same overlay, so a later Execute
 * re-inserts the identical object rather than building a new one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateDam : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;

        private double[] _coordinates;
        private readonly int _utmZone;
        private readonly string _utmNs;
        protected DamOverlay _newLayer;

        /// <summary>
        /// At least four values, two x, y points, are required; a UTM zone of -1 is used when the
        /// caller gives none.
        /// </summary>
        public CreateDam(LayerVariablesCollection layersCollection, double[] coordinates, int utmZone = -1, string utmNs = "N")
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (coordinates == null) { throw new ArgumentNullException(nameof(coordinates)); }
            if (coordinates.Length < 4) { throw new ArgumentNullException(nameof(coordinates)); }

            _layersCollection = layersCollection;
            _coordinates = coordinates;
            _utmZone = utmZone;
            _utmNs = utmNs;

            // The zone and hemisphere are recorded in the script so a replay keeps the georeferencing.
            _Script = this.FormatScript(ARGUMENT_NAMES, layersCollection, coordinates, utmZone, utmNs);
            base.TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The overlay is built only on the first Execute, or not at all if NewLayer was
            // assigned beforehand, so a redo reuses the object that Undo removed.
            if (_newLayer == null)
            {
                // Values are read in x, y pairs, and an odd count drops the last value; for
                // example, five values give two points.
                int numberOfPoints = _coordinates.Length / 2;
                int coordinatesIndex = 0;
                List<Point> points = new List<Point>();
                for (int i = 0; i < numberOfPoints; i++)
                {
                    var point = new Point(_coordinates[coordinatesIndex++], _coordinates[coordinatesIndex++]);
                    points.Add(point);
                }

                _newLayer = new DamOverlay(points) {UtmZone = _utmZone, UtmNs = _utmNs};
            }

            _newLayer.IsActive = true;
            // Index 0 places the new overlay first in the collection.
            _layersCollection.Insert(0, _newLayer);
            base.TargetItem = _newLayer;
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

        /// <summary>
        /// Assigning this before Execute makes Execute insert the given overlay instead of building
        /// one from the coordinates.
        /// </summary>
        public DamOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        private static readonly string[] ARGUMENT_NAMES = { "layers", "coordinates", "utmZone", "utmNs" };
    }
}
