/*
 * Undoable actions that put layers into a shared layers collection: one inserts a layer it is
 * given, and the others read files and insert the layers built from them. For each file, Execute
 * checks that it exists and how large it is, then picks a reader by extension: PCTI rasters go
 * through loadRasterStoreFromPcti and other images go through GeoImage2ElevationLayerVariables.
 * Every built layer passes through insertLayer, which records it in _layersAdded so that Undo can
 * remove exactly those instances. PCTI data units are normalized to meters. When the units are
 * unknown, a dialog asks for them; the answer is kept per filename, and the last choice is kept in
 * a static field shared by all instances.
 */
using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using CommonLib.HelperCode;
using ControlGradeDesign.Actions.Surfaces;
using ScriptableActions;
using MapLib;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using BrirorenImageLib.HelperCode;
using Units = ControlGradeDesign.Actions.Surfaces.Units;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// Inserts one given layer at a caller-chosen index and marks it active; Undo removes that same
    /// instance from the collection.
    /// </summary>
    public class AddLayer : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new[] {"layers", "layer", "index"};

        protected LayerVariablesCollection _layersCollection;
        protected LayerVariables _layer;
        protected int _index;

        /// <summary>
        /// Constructor, public and only
        /// </summary>
        /// <param name="layersCollection">Reference to data layers collection to whom this layer will be added</param>
        public AddLayer(LayerVariablesCollection layersCollection, LayerVariables layer, int index) : base()
        {
            if (layersCollection == null)
            {
                throw new System.ArgumentNullException("layersCollection");
            }

            if (layer == null)
            {
                throw new System.ArgumentNullException("layer");
            }

            TargetCollection = _layersCollection = layersCollection;
            TargetItem = _layer = layer;
            _index = index;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection);
        }

        /// <summary>
        /// Execute the action: Add the new layer to the global layers collection
        /// </summary>
        public override bool Execute()
        {
            // _index goes to Insert unchanged, so any bounds handling is up to the collection.
            _layersCollection.Insert(_index, _layer);
            _layer.IsActive = true;
            return true;
        }

        public override bool Undo()
        {
            if (_layer == null)
                return false;
            
            _layersCollection.Remove(_layer);
            return true;
        }
    }

    /// <summary>
    /// Scriptable Action opening a single layer from a file
    /// </summary>
    public class OpenLayer : OpenLayers
    {
        /// <summary>
        /// Uses singular names because this action records one filename and one index rather than
        /// arrays.
        /// </summary>
        private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "utmZone", "utmZoneNs", "filename", "index", "openAs", "overlay" };

        #region Constructor

        /// <summary>
        /// Constructor, public and only
        /// </summary>
        /// <param name="layersCollection">Reference to data layers collection to whom this layer will be added</param>
        /// <param name="filename"></param>
        public OpenLayer(LayerVariablesCollection layersCollection, string filename, int index, int openAs, bool overlay, int utmZone, string utmZoneNs)
            : base(layersCollection, new[] { filename }, new[] { index }, openAs, overlay, utmZone, utmZoneNs)
        {
            // Replaces the script set by the base constructor, so the recorded call holds scalar
            // filename and index values instead of one-element arrays.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, utmZone, utmZoneNs, filename, index, openAs, overlay);
        }
        #endregion
    }

    public class OpenLayers : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new [] { "layers", "utmZone", "utmZoneNs", "filenames", "indexes", "openAs", "overlay" };

		// Static info
		private static Units _lastSelectedUnits = Units.Meters;

        protected LayerVariablesCollection _layersCollection;
        protected int _openAs;
        protected bool _overlay;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected string[] _filenames;
        protected int[] _indexes;
        protected int _layerPosition;

        // fields to save as side effects of the action and to facilitate Undo
        protected List<LayerVariables> _layersAdded = new List<LayerVariables>();
        /// <summary>
        /// Maps a filename to the units string chosen for it, such as "METERS" or "FEET", so a
        /// repeated Execute reuses that answer instead of showing the dialog again.
        /// </summary>
        protected Dictionary<string, string> _knownDataUnits = new Dictionary<string, string>();

        #region Constructor

        /// <summary>
        /// filenames and indexes are parallel arrays: Execute reads _indexes[i] for each filename,
        /// so indexes must be at least as long as filenames.
        /// </summary>
        public OpenLayers(LayerVariablesCollection layersCollection, string[] filenames, int[] indexes, int openAs, bool overlay, int utmZone, string utmZoneNs)
        {
            if (layersCollection == null) { throw new System.ArgumentNullException("layersCollection"); }
            if (filenames == null) { throw new System.ArgumentNullException("filenames"); }
            if (indexes == null) { throw new System.ArgumentNullException("indexes"); }

            _layersCollection = layersCollection;
            _filenames = filenames;
            _indexes = indexes;
            _openAs = openAs;
            _overlay = overlay;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;

            // Any nonzero openAs forces overlay mode, so boundary and region imports never show
            // the units dialog, and RGB_595 rasters keep their type name as units.
            if (openAs != 0)
            {
                _overlay = true;
            }

            // The values follow the order of the argument names.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, utmZone, utmZoneNs, filenames, indexes, openAs, overlay);

            // TargetItem is left unset because one execution can add many layers.
            TargetCollection = _layersCollection;
        }

        #endregion

        /// <summary>
        /// Returns true once at least one layer is inserted. A missing file or a declined large
        /// file stops the loop, and layers already inserted stay in place and in _layersAdded. An
        /// unknown extension, or an overflow or out-of-memory error while reading an image, only
        /// skips that file.
        /// </summary>
        public override bool Execute()
        {
            var anythingCreated = false;

            for (int i = 0; i < _filenames.Length; i++)
            {
                string filename = _filenames[i];
                int index = _indexes[i];

                // common check for each file type
                FileInfo info = new FileInfo(filename);
                if (!info.Exists)
                {
                    MessageBoxHelper.Show("File not found");
                    return anythingCreated;
                }

                // The limit is 200 × 1024 × 1024 = 209,715,200 bytes; above it, any answer other
                // than Yes stops the whole loop.
                if (info.Length > 200 /*MB*/ * 1024 /*KB*/ * 1024 /*B*/ &&
                    MessageBoxResult.Yes != MessageBoxHelper.Show(Path.GetFileName(filename) + " is rather large and may cause performance issues. If possible, use a more focused or lower resolution image. Are you sure you wish to proceed?", "That's a rather large file", MessageBoxButton.YesNo))
                {
                    return anythingCreated;
                }

                // The extension is upper-cased first, so "site.pcti" and "site.PCTI" both take
                // this branch.
                if (Path.GetExtension(filename).ToUpperInvariant() == ".PCTI")
                {
                    // When there is no entry, knownDataUnits stays null, and the loader then shows
                    // the dialog if the file's units are UNKNOWN.
                    _knownDataUnits.TryGetValue(filename, out string knownDataUnits);
                    (string name, RasterStoreFast elevations, string units, string newKnownDataUnits) = loadRasterStoreFromPcti(filename, index, knownDataUnits, _overlay);
                    knownDataUnits = newKnownDataUnits;
                    if (!_overlay)
                    {
                        // Removing before adding replaces any earlier entry; Add alone would throw
                        // for a filename listed twice or a second Execute.
                        _knownDataUnits.Remove(filename);
                        _knownDataUnits.Add(filename, knownDataUnits);
                    }
                    var layer = new ElevationLayerVariables(elevations) {SourceFile = filename, DisplayName = name, DataUnits = units};

					this.insertLayer(layer);

					anythingCreated = true;
                } else if (GeoImageLib.GeoImageFactory.AcceptedImageExtensions.Contains(Path.GetExtension(filename).ToLowerInvariant()))
                {
                    try
                    {
                        // One file may yield several images, and each becomes its own layer.
                        var geoImages = GeoImageLib.GeoImageFactory.Create(filename, _utmZone, _utmZoneNs);
                        // All images are converted before any is inserted, so a caught exception
                        // during conversion leaves no layer from this file in the collection.
                        List<ElevationLayerVariables> LayersVariables = new List<ElevationLayerVariables>();

                        foreach (var geoImage in geoImages)
                        {
                            ElevationLayerVariables imageLayer = GeoImage2ElevationLayerVariables(geoImage, filename);
                            LayersVariables.Add(imageLayer);
                        }

                        foreach (var imageLayer in LayersVariables)
                        {
                            this.insertLayer(imageLayer);
							anythingCreated = true;
						}
                    }
                    catch (OverflowException ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    catch (OutOfMemoryException ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                else
                {
                    MessageBox.Show("Unknown file format");
                }
            }

            return anythingCreated;
        }

        /// <summary>
        /// The cell size is the mean of the per-pixel width and height, then snapped to an accepted
        /// size. For example, an extent of 1000 × 500 over 2000 × 1000 pixels gives (0.5 + 0.5) / 2
        /// = 0.5 before snapping. The bitmap is then resampled onto the adjusted envelope and
        /// wrapped as a background-image layer.
        /// </summary>
        public static ElevationLayerVariables GeoImage2ElevationLayerVariables(GeoImageLib.GeoImages.GeoImage geoImage, string filename )
        {
            double cellSize = GridHelpers.GetNearestAcceptableGridCellSize((geoImage.Extent.Width / geoImage.Bitmap.PixelWidth + geoImage.Extent.Height / geoImage.Bitmap.PixelHeight) / 2, true);
            var extent = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(geoImage.Extent, cellSize); // keep, in effect, separate X and Y cell sizes

            var resizedBitmap = BitmapHelpers.Resize(geoImage.Bitmap, geoImage.Extent, cellSize, extent);

            var imageLayer = new ElevationLayerVariables(resizedBitmap.ToRasterStore(extent, geoImage.UtmZone, geoImage.UtmNS)) { SourceFile = filename, DisplayName = geoImage.Name, SurfaceType = SurfaceType.BackgroundImage };

            return imageLayer;
        }

        /// <summary>
        /// Removes every layer recorded by insertLayer and returns false if none were. The list is
        /// not cleared, so after another Execute a later Undo removes both the old and the new
        /// entries.
        /// </summary>
        public override bool Undo()
        {
            if (_layersAdded.Count == 0)
                return false;

            foreach (var layer in _layersAdded)
                _layersCollection.Remove(layer);

            return true;
        }


		#region Private utilities called by Execute()

        /// <summary>
        /// openAs 0 inserts the elevation layer itself, 1 wraps it in a boundary layer, and any
        /// other value wraps it in a region layer. Each goes to position 0, and the wrapper, not
        /// the raw layer, is what Undo later removes.
        /// </summary>
        private void insertLayer(ElevationLayerVariables elevations)
        {
				// Different behavior for each option
	            if (_openAs == 0)
	            {
		            // In plain mode, overlay still marks the layer as a background image.
		            if (_overlay) elevations.SurfaceType = SurfaceType.BackgroundImage;
		            this._layersAdded.Add(elevations);
		            this._layersCollection.Insert(0, elevations);
					elevations.IsActive = true;

				}
	            else if (_openAs == 1)
	            {
					// background layers always go into a boundary layer so as not to be rendered as if it was a marching cubes surface
		            var boundaryLayerVariables = new BoundaryLayerVariables(elevations, 5d);
					this._layersAdded.Add(boundaryLayerVariables);
		            this._layersCollection.Insert(0, boundaryLayerVariables);
					boundaryLayerVariables.IsActive = true;
	            }
	            else // open as region
	            {
		            var regionLayerVariables = new RegionLayerVariables(elevations, 5d);
					this._layersAdded.Add(regionLayerVariables);
		            this._layersCollection.Insert(0, regionLayerVariables);
					regionLayerVariables.IsActive = true;
	            }
        }

        /// <summary>
        /// Returns the display name, the raster, the normalized units and the units to remember.
        /// Throws if the file lists no layers or the reader reports a non-empty status.
        /// </summary>
        private (string, RasterStoreFast, string, string) loadRasterStoreFromPcti(string filename, int index, string knownDataUnits = null, bool overlay = false)
        {
            var layers = PctiLayerList.GetAllLayers(filename);
            if (layers == null || layers.Count == 0)
            {
                throw new Exception("No layers were available in the pcti file! " + filename);
            }

            // index picks the PCTI layer directly; an index out of range fails at this lookup.
            var layer = (PctiLayerPreviewInfo)layers[index];

            var elevations = PctiRead.GetRasterStoreFromPcti(layer, out string status);
            if (!string.IsNullOrEmpty(status))
            {
                throw new Exception(status);
            }

            // Builds the display name as "FieldName: LayerDisplayName".
            string name = layer.FieldName + ": " + layer.LayerDisplayName;

            // A null DataUnits becomes an empty string, and all comparisons below use upper-case
            // values.
            string units = (elevations.DataUnits ?? string.Empty).ToUpperInvariant();

            if (units == "UNKNOWN" && !overlay)
            {
	            if (string.IsNullOrEmpty(knownDataUnits))
	            {
		            // The dialog opens preset to the last choice made by any instance. Meters maps
		            // to "METERS" and any other choice maps to "FEET".
		            var window = new ElevationUnitsWindow(name)
		                         {
			                         DataUnits = _lastSelectedUnits
		                         };
		            window.ShowDialog();
		            knownDataUnits = window.DataUnits == Units.Meters ? "METERS" : "FEET";
		            _lastSelectedUnits = window.DataUnits;
	            }

	            // From here the remembered or chosen value stands in for UNKNOWN.
	            units = knownDataUnits;
            }

            // Overlay RGB_595 rasters skip unit conversion, and their units become the data type's
            // name.
            if (overlay && elevations.RasterDataType == RasterDataTypes.RGB_595)
            {
                units = RasterDataTypes.RGB_595.ToString();
            }
            else if (units == "FEET")
            {
                // The raster object itself is handed to ConvertToMeters and nothing is reassigned,
                // then the label becomes METERS.
                ElevationLayerVariables.ConvertToMeters(elevations, units);
                units = "METERS";
            }
            else if (units == "METERS" || units == "METRES" || units == "UNKNOWN")
            {
                units = "METERS";
            }
            // The fourth value is the dialog's answer when one was shown; otherwise it is the
            // value passed in.
            return (name, elevations, units, knownDataUnits);
        }
        #endregion
    }
}
