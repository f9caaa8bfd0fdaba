using ControlLayerManagement.Models;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlWheelTracks
{
    /// <summary>
    /// Settings and result of the wheel tracks tool: the surface under the two wheels of a machine
    /// driving along each line of the shown AB lines guides.
    /// </summary>
    public class WheelTracksData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "WheelTracksOverlay";

        private ProjectVariables _projVars;
        private double _trackGauge = 3.0;
        private double _wheelWidth = 0.6;
        private RasterStore _resultRasterStore;
        private string _mapperId;

        [XmlIgnore]
        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => setValue(ref _projVars, value);
        }

        /// <summary>
        /// Metres between the centres of the two wheel tracks.
        /// </summary>
        public double TrackGauge
        {
            get => _trackGauge;
            set => setValue(ref _trackGauge, value);
        }

        /// <summary>
        /// Width of each wheel track in metres.
        /// </summary>
        public double WheelWidth
        {
            get => _wheelWidth;
            set => setValue(ref _wheelWidth, value);
        }

        [XmlIgnore]
        public RasterStore ResultRasterStore
        {
            get => _resultRasterStore;
            set => setValue(ref _resultRasterStore, value);
        }

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height) => null;

        /// <summary>
        /// The active original and design surfaces, topmost first.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars?.ElevationLayers?.OfType<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList()
                ?? new List<ElevationLayerVariables>();
        }

        /// <summary>
        /// The shown AB lines guides, whose lines the machine drives along.
        /// </summary>
        public List<ABLinesOverlay> GetActiveABLines()
        {
            return ProjVars?.OverlayLayers?.OfType<ABLinesOverlay>().Where(l => l.IsActive).ToList()
                ?? new List<ABLinesOverlay>();
        }
    }
}
