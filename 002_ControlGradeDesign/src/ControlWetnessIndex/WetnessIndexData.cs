/*
 * Holds one wetness index overlay layer's settings and latest results, and raises a
 * property-change notification from its setters so that the editor and window can react. The
 * editor reads ProjVars through GetActiveRealSurfaces to choose its elevation source. It reads
 * PreprocessingSmoothingSteps and WetnessOutput to drive its computation. When a run completes, it
 * writes ResultRasterStore and ResultBitmap back. Five setters skip the notification when the
 * value is unchanged; the output flag, result and UTM setters raise it on every assignment.
 */
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

using ControlLayerManagement;
using ControlLayerManagement.Models;
using MapLib;
using CommonLib.Models;
using CommonLib.HelperCode;
using Mapper;
using GradeDesignProjectVariables;
using ControlOverlays;

namespace ControlWetnessIndex
{
    public class WetnessIndexData : LayerVariables, IHasUtmZoneUtmNs
    {
        #region Constants

        /// <summary>
        /// MapperId appends the layer Id's text to this prefix, so Id 7 gives the key
        /// "WetnessIndexOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "WetnessIndexOverlay";

        #endregion
        #region Member variables

        /// <summary>
        /// These defaults apply to each new layer: five smoothing passes, a 0.1 depth and the
        /// output surface switched on.
        /// </summary>
        private double _minDepressionsDepth = 0.1;
        private int _preprocessingSmoothingSteps = 5;
        private bool _outputSurfaceLayer = true;
        private ProjectVariables _projVars;
        private WetnessOutputs _wetnessOutput;
        private bool _filterDepressions;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        /// <summary>
        /// Starts as "S" until a value is assigned; UtmZone starts at 0.
        /// </summary>
        private string _utmZoneNs = "S";
        private int _utmZone;
        private string _mapperId;
        #endregion
        #region Properties
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // The equality check means assigning the value already held raises no
                // notification; the same pattern guards the next four setters.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                }
            }
        }

        public WetnessOutputs WetnessOutput
        {
            get { return _wetnessOutput; }
            set
            {
                if (_wetnessOutput != value)
                {
                    _wetnessOutput = value;
                    OnPropertyChanged("WetnessOutput");
                }
            }
        }

        public bool FilterDepressions
        {
            get { return _filterDepressions; }
            set
            {
                if (_filterDepressions != value)
                {
                    _filterDepressions = value;
                    OnPropertyChanged("FilterDepressions");
                }
            }
        }

        public double MinDepressionsDepth
        {
            get { return _minDepressionsDepth; }
            set
            {
                if (_minDepressionsDepth != value)
                {
                    _minDepressionsDepth = value;
                    OnPropertyChanged("MinDepressionsDepth");
                }
            }
        }

        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set
            {
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged("PreprocessingSmoothingSteps");
                }
            }
        }

        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged("OutputSurfaceLayer");
            }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                // The editor sets both results to null at the start of each Update and to new
                // values when a run finishes, so bound views see both changes.
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                _resultBitmap = value;
                OnPropertyChanged("ResultBitmap");
            }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set 
            { 
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        public string UtmNs
        {
            get { return _utmZoneNs; }
            set 
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        /// <summary>
        /// XmlIgnore keeps the derived key out of the serialized layer. It is rebuilt from Id on
        /// first read and then cached, so a later change to Id is not reflected unless the setter
        /// is given null.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }
        #endregion
        #region Construction
        public WetnessIndexData()
            : base()
        {
            // The property names are plain strings, so renaming any of these properties also needs
            // this list and the matching OnPropertyChanged literals updated; Opacity comes from
            // the base class.
            OverlayEditor.InitializeProperties(this, "FilterDepressions", "MinDepressionsDepth", "OutputSurfaceLayer", "PreprocessingSmoothingSteps", "Opacity", "WetnessOutput");
        }
        #endregion
        #region Control methods

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail is produced for this layer; callers receive null.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Cast throws InvalidCastException if any entry in ElevationLayers is not an
            // ElevationLayerVariables, and a null ProjVars throws before filtering. The result is
            // a new list, which is empty when no surface is an active real surface; the editor
            // then draws nothing.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        #endregion
    }
}
