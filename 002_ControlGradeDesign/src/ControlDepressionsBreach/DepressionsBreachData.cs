/*
 * Holds the settings and results of one depression-breach overlay layer, and its setters raise
 * change notifications so bound views and the editor can react. Assigning ProjVars rebuilds the
 * list of active real surfaces and picks a surface from it. The editor watches that surface and
 * discards its previous result when it changes. The editor writes ResultRasterStore, reads
 * AltitudeMin and AltitudeMax to widen its colour range, and toggles CanApply while a calculation
 * runs. Properties marked XmlIgnore are skipped by XmlSerializer.
 */
using ControlLayerManagement.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ControlDepressionsBreach
{
    public class DepressionsBreachData : LayerVariables, CommonLib.Models.IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "DepressionsBreachOverlay";

        private GradeDesignProjectVariables.ProjectVariables? _projVars;
        private ElevationLayerVariables? _surfaceLayer;
        private double _expandBy = 0D;
        private bool _outputNewSurface = true;
        private bool _outputBreachPaths = false;
        private double _minimumBreachPathLength = 10;
        /// <summary>
        /// Stored as a percentage. The editor divides it by 100 for the map layer opacity, so the
        /// default 100 gives an opacity of 1.
        /// </summary>
        private double _temporaryOpacity = 100;
        private MapLib.RasterStore? _resultRasterStore;
        private bool _canApply = true;
        /// <summary>
        /// MaxValue and MinValue mark the range as not yet set; the editor replaces these sentinels
        /// with the result's own statistics.
        /// </summary>
        private double _altitudeMin = double.MaxValue;
        private double _altitudeMax = double.MinValue;
        private int _utmZone;
        private string? _utmZoneNs = "S";
        private string? _mapperId;

        public DepressionsBreachData()
        {
            // Passes three of this type's property names to OverlayEditor.InitializeProperties for
            // this instance. The editor passes three others when it opens its control window.
            ControlOverlays.OverlayEditor.InitializeProperties(this, "ExpandBy", "OutputNewSurface", "TemporaryOpacity");
        }

        public GradeDesignProjectVariables.ProjectVariables? ProjVars
        {
            get => _projVars;
            set
            {
                // Only a different reference triggers the cascade below, so reassigning the same
                // project does not reset the chosen surface.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                    // ActiveSurfaces is computed on every read and has no setter, so its change
                    // has to be announced here by hand.
                    OnPropertyChanged("ActiveSurfaces");
                    // Picks the selected active surface, else the first one, else null. The
                    // SurfaceLayer setter then notifies, which makes the editor drop its previous
                    // result.
                    SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
                }
            }
        }

        /// <summary>
        /// Builds a fresh list from ProjVars on each read, so two reads never return the same
        /// instance.
        /// </summary>
        public List<ElevationLayerVariables>? ActiveSurfaces => GetActiveRealSurfaces();

        public ElevationLayerVariables? SurfaceLayer
        {
            get => _surfaceLayer;
            set
            {
                if (_surfaceLayer != value)
                {
                    _surfaceLayer = value;
                    OnPropertyChanged(nameof(SurfaceLayer));
                }
            }
        }

        public double ExpandBy
        {
            get => _expandBy;
            set
            {
                if (_expandBy != value)
                {
                    _expandBy = value;
                    OnPropertyChanged(nameof(ExpandBy));
                }
            }
        }

        public bool OutputNewSurface
        {
            get => _outputNewSurface;
            set
            {
                if (_outputNewSurface != value)
                {
                    _outputNewSurface = value;
                    OnPropertyChanged(nameof(OutputNewSurface));
                }
            }
        }

        public bool OutputBreachPaths
        {
            get => _outputBreachPaths;
            set
            {
                if (_outputBreachPaths != value)
                {
                    _outputBreachPaths = value;
                    OnPropertyChanged(nameof(OutputBreachPaths));
                }
            }
        }

        public double MinimumBreachPathLength
        {
            get => _minimumBreachPathLength;
            set
            {
                if (_minimumBreachPathLength != value)
                {
                    _minimumBreachPathLength = value;
                    OnPropertyChanged(nameof(MinimumBreachPathLength));
                }
            }
        }

        public double TemporaryOpacity
        {
            get => _temporaryOpacity;
            set
            {
                if (_temporaryOpacity != value)
                {
                    _temporaryOpacity = value;
                    OnPropertyChanged(nameof(TemporaryOpacity));
                }
            }
        }

        public MapLib.RasterStore? ResultRasterStore
        {
            get => _resultRasterStore;
            set
            {
                // Notifies even when the same store is assigned again, so listeners hear about
                // every completed run.
                _resultRasterStore = value;
                OnPropertyChanged(nameof(ResultRasterStore));
            }
        }

        /// <summary>
        /// A runtime-only flag. The editor clears it when a calculation starts and sets it again in
        /// the completion handler.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool CanApply
        {
            get => _canApply;
            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged(nameof(CanApply));
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public double AltitudeMin
        {
            get => _altitudeMin;
            set
            {
                if (_altitudeMin != value)
                {
                    _altitudeMin = value;
                    OnPropertyChanged(nameof(AltitudeMin));
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public double AltitudeMax
        {
            get => _altitudeMax;
            set
            {
                if (_altitudeMax != value)
                {
                    _altitudeMax = value;
                    OnPropertyChanged(nameof(AltitudeMax));
                }
            }
        }

        public int UtmZone
        {
            get => _utmZone;
            set
            {
                // Notifies on every assignment, unlike the setters above that skip unchanged
                // values; UtmNs below behaves the same way.
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        public string? UtmNs
        {
            get => _utmZoneNs;
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public override string? MapperId
        {
            get
            {
                // Built on first read from the prefix followed by Id.ToString(), then cached.
                // Setting the property replaces the cached value, and setting it to null makes the
                // next read rebuild it.
                _mapperId ??= MAPPER_ID_PREFIX + Id.ToString();
                return _mapperId;
            }

            set => _mapperId = value;
        }

        protected override BitmapSource? CreateThumbview(int width, int height)
        {
            // Supplies no thumbnail image for this layer.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Keeps the ElevationLayers flagged IsActiveRealSurface. Cast throws
            // InvalidCastException if any layer is not an ElevationLayerVariables, even one that
            // would be filtered out.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        public ElevationLayerVariables? GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables>? surfaces)
        {
            // A null list and an empty list both give null.
            if (surfaces == null || surfaces.Count == 0)
            {
                return null;
            }
            else
            {
                // The first surface marked IsSelected wins, in list order. If none is selected,
                // the first surface in the list is returned.
                foreach (var surface in surfaces)
                {
                    if (surface.IsSelected)
                    {
                        return surface;
                    }
                }

                return surfaces[0];
            }
        }
    }
}
