/*
 * Holds the settings and results for shifting one elevation surface sideways: the X and Y offsets,
 * the chosen source surface, the shifted raster the editor produces, and display and output
 * options. Setting Elevations picks SurfaceLayer again from the active real surfaces, preferring a
 * selected one. AltitudeMin and AltitudeMax start at opposite extremes that mean "no fixed range",
 * so the editor falls back to the raster's own statistics. MapperId is the prefix plus Id unless
 * another value has been assigned.
 */
using ControlLayerManagement.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlOverlays
{
    public class ShiftLayerData : LayerVariables
    {
        /// <summary>
        /// Joined with Id to build the default MapperId, e.g. Id 7 gives "ShiftLayerOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "ShiftLayerOverlay";

        private double _shiftByX;
        private double _shiftByY;
        private LayerVariablesCollection _elevations;
        private ElevationLayerVariables _surfaceLayer;
        private MapLib.RasterStoreFast _resultRasterStore;
        private string _mapperId;
        /// <summary>
        /// When true, the close handler passes no original surface along with the new one.
        /// </summary>
        private bool _outputNewSurface = true;
        private bool _canApply = true;
        private double _temporaryOpacity = 100;
        /// <summary>
        /// Both extremes act as "unset" markers: Shift compares against these exact values and
        /// substitutes the shifted raster's Z minimum or maximum.
        /// </summary>
        private double _altitudeMin = double.MaxValue;
        private double _altitudeMax = double.MinValue;

        public ShiftLayerData()
        {
            OverlayEditor.InitializeProperties(this, new[]
            {
                nameof(ShiftByX), nameof(ShiftByY), nameof(OutputNewSurface), nameof(TemporaryOpacity)
            });
        }

        public double ShiftByX { get => _shiftByX; set => setValue(ref _shiftByX, value); }
        public double ShiftByY { get => _shiftByY; set => setValue(ref _shiftByY, value); }
        public bool OutputNewSurface { get => _outputNewSurface; set => setValue(ref _outputNewSurface, value); }
        public bool CanApply { get => _canApply; set => setValue(ref _canApply, value); }
        public double TemporaryOpacity { get => _temporaryOpacity; set => setValue(ref _temporaryOpacity, value); }

        public LayerVariablesCollection Elevations
        {
            get => _elevations;
            set
            {
                // The surface is chosen again only when setValue reports a change, and reading
                // ActiveSurfaces requires Elevations to be non-null.
                if (setValue(ref _elevations, value))
                {
                    SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read; every item must be an ElevationLayerVariables or Cast throws.
        /// </summary>
        public List<ElevationLayerVariables> ActiveSurfaces =>
            Elevations.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();

        public ElevationLayerVariables SurfaceLayer { get => _surfaceLayer;
            set => setValue(ref _surfaceLayer, value); }

        public MapLib.RasterStoreFast ResultRasterStore { get => _resultRasterStore;
            set => setValue(ref _resultRasterStore, value); }

        [XmlIgnore] public double AltitudeMin { get => _altitudeMin; set => setValue(ref _altitudeMin, value); }
        [XmlIgnore] public double AltitudeMax { get => _altitudeMax; set => setValue(ref _altitudeMax, value); }

        [XmlIgnore]
        public override string MapperId { get => _mapperId ?? MAPPER_ID_PREFIX + Id; set => _mapperId = value; }

        protected override BitmapSource CreateThumbview(int width, int height) => null;

        /// <summary>
        /// Returns the first surface with IsSelected in list order, otherwise the first element,
        /// and null for a null or empty list; for [A, B selected, C selected] it returns B, for [A,
        /// B] with none selected it returns A.
        /// </summary>
        public static ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
        {
            ElevationLayerVariables surface = null;
            if (surfaces != null && surfaces.Count > 0)
            {
                foreach (var elevation in surfaces)
                {
                    if (elevation.IsSelected)
                    {
                        surface = elevation;
                        break;
                    }
                }

                surface = surface ?? surfaces[0];
            }

            return surface;
        }
    }
}
