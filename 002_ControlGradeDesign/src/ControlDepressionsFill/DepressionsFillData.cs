/*
 * Layer model for the depression-fill overlay. It holds the project variables, the output flag,
 * the result raster and bitmap, and the UTM zone and hemisphere. Each setter raises a change
 * notification so bound controls and the editor can react. The editor reads GetActiveRealSurfaces
 * to pick its source surfaces and writes ResultRasterStore and ResultBitmap once the background
 * fill finishes.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlDepressionsFill
{
    public class DepressionsFillData : LayerVariables, CommonLib.Models.IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "SurfaceDepressionsFillDesign";

        ProjectVariables _projVars;
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            // This setter notifies only when the reference actually changes. The other setters
            // notify on every assignment.
            set { if (_projVars != value) { _projVars = value; OnPropertyChanged(nameof(ProjVars)); } }
        }

        /// <summary>
        /// Defaults to true, so closing the window through its close action adds the result as a
        /// layer unless this is switched off.
        /// </summary>
        private bool _outputSurfaceLayer = true;
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged(nameof(OutputSurfaceLayer));
            }
        }

        private RasterStore _resultRasterStore = null;
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        private WriteableBitmap _resultBitmap;
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }

        private int _utmZone;
        public int UtmZone
        {
            get { return _utmZone; }
            set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); }
        }

        private string _utmZoneNs = "S";
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); }
        }

        /// <summary>
        /// The mapper layer ordering id.
        /// </summary>
        string _mapperId = null;
        /// <summary>
        /// The id is not serialized. After loading, it is rebuilt from the prefix and Id on first
        /// read; for example, Id 7 gives "SurfaceDepressionsFillDesign7".
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            // The value is cached on first read, so a later change to Id does not alter it unless
            // the setter is used.
            get { if (_mapperId == null) { _mapperId = MAPPER_ID_PREFIX + Id.ToString(); } return _mapperId; }
            set { _mapperId = value; }
        }

        public DepressionsFillData()
        {
            OverlayEditor.InitializeProperties(this, nameof(OutputSurfaceLayer), nameof(Opacity));
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail is produced for this layer.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // ProjVars must be set first. Cast throws if any elevation layer is not an
            // ElevationLayerVariables. An empty list makes the editor skip the analysis.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
