/*
 * Holds the settings and latest results of an aspect overlay layer: the project it reads elevation
 * surfaces from, the number of smoothing steps, whether a surface layer is output when the window
 * closes, and the raster and bitmap the aspect editor produces. Property setters raise change
 * notifications, and the editor listens to them to recompute or restyle the overlay. The project
 * must be set before GetActiveRealSurfaces is called, because that method reads the project's
 * elevation layers.
 */
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlAspect
{
    public class AspectData : LayerVariables, IHasUtmZoneUtmNs, IHasUtmZone, IHasUtmNs
    {
        /// <summary>
        /// The default mapper identifier is this prefix followed by the string form of the layer
        /// Id.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "AspectOverlay";

        private ProjectVariables _projVars;
        private RasterStore _resultRasterStore = null;
        private WriteableBitmap _resultBitmap = null;
        private int _utmZone;
        private string _utmZoneNs = "S";
        private int _preprocessingSmoothingSteps = 5;
        private bool _outputSurfaceLayer = true;
        private string _mapperId = null;

        public AspectData() : base()
        {
            // Passes the names of the three user-editable properties to the overlay editor's
            // initialization. Using nameof keeps these names in step with the properties if they
            // are renamed.
            OverlayEditor.InitializeProperties(this, new string[] { nameof(OutputSurfaceLayer), nameof(PreprocessingSmoothingSteps), nameof(Opacity) });
        }
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // The equality check means assigning the same project again raises no
                // notification.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                }
            }
        }
        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set
            {
                // Only a real change notifies. The editor answers this notification by discarding
                // its smoothed grid and recomputing, so assigning an equal value again, for
                // example from the slider, starts no new calculation.
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged(nameof(PreprocessingSmoothingSteps));
                }
            }
        }
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                // Unlike the smoothing count, this setter notifies even when the value has not
                // changed.
                _outputSurfaceLayer = value;
                OnPropertyChanged(nameof(OutputSurfaceLayer));
            }
        }
        /// <summary>
        /// The editor sets this when a calculation finishes and resets it to null when a new one
        /// starts, so null means no result is available.
        /// </summary>
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); }
        }
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }
        public int UtmZone
        {
            get { return _utmZone; }
            set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); }
        }
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); }
        }
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // The identifier is built on first read, so Id is only read at that point. An
                // explicitly set value takes precedence until it is set back to null.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        /// <summary>
        /// This layer type produces no thumbnail, so callers receive null.
        /// </summary>
        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Keeps only the elevation layers flagged as active real surfaces. Cast throws if a
            // project elevation layer is not an ElevationLayerVariables, and the list is empty
            // when no layer qualifies.
            var activeRealSurfaces = ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();

            return activeRealSurfaces;
        }
    }
}
