/*
 * Holds the settings and results of the accumulated-flow overlay. It converts the display
 * threshold between an absolute area and a percentage on a logarithmic scale of the result
 * raster's value range. Until a result raster exists, the absolute threshold lives in a backup
 * field. Once the first raster is assigned, that backup is turned into the percentage, which then
 * becomes the stored form. Setters go through setValue, whose true result means the value changed;
 * that result is used to chain further notifications.
 */
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

using Mapper;

using ControlLayerManagement.Models;

using ControlOverlays;

using CommonLib.HelperCode;
using CommonLib.Models;

using GradeDesignProjectVariables;
using MapLib;

namespace ControlAccumulatedFlow
{
    public class AccumulatedFlowData : LayerVariables, ICacheable, IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "SurfaceAccumulatedFlowOverlay";

        private ProjectVariables _projVars;
        /// <summary>
        /// Percentage of the log scale, 0 to 100; the absolute area is derived from it only while a
        /// result raster exists.
        /// </summary>
        private double _minAccumulatedFlowPercentArea = 50;
        /// <summary>
        /// Absolute threshold used before a raster is set; it is converted into a percentage when
        /// the first raster arrives.
        /// </summary>
        private double _minAccumulatedFlowAreaBackupBeforeRasterSet = 20000;
        private bool _outputSurfaceLayer = true;
        private bool _outputFlowPaths;

        private RasterStoreFast _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private int _utmZone;
        private string _utmZoneNs = "S";
        private string _mapperId;

        public AccumulatedFlowData()
        {
            OverlayEditor.InitializeProperties(this, new[] { "MinAccumulatedFlowArea", "OutputSurfaceLayer", "OutputFlowPaths", "Opacity" });
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set { setValue(ref _projVars, value); }
        }

        public double MinAccumulatedFlowPercentArea
        {
            get { return _minAccumulatedFlowPercentArea; }
            set
            {
                // Changing the percentage also notifies MinAccumulatedFlowArea, because that value
                // is computed from it.
                if (setValue(ref _minAccumulatedFlowPercentArea, value))
                {
                    OnPropertyChanged("MinAccumulatedFlowArea");
                }
            }
        }

        /// <summary>
        /// Of the two threshold forms, only this absolute one carries the Cache attribute; the
        /// percentage does not.
        /// </summary>
        [Cache]
        public double MinAccumulatedFlowArea
        {
            get {
                var stats = ResultRasterStore?.ZStatistics;
                if (stats != null)
                {
                    // Example: minimum 0, range 10000 and percent 50 give 0 + 10000^0.5 - 1 = 99.
                    // Percent 0 gives the minimum itself.
                    return stats.Minimum + System.Math.Pow(stats.Range, 0.01 * MinAccumulatedFlowPercentArea) - 1;
                }
                return _minAccumulatedFlowAreaBackupBeforeRasterSet;
            }
            set
            {
                var stats = ResultRasterStore?.ZStatistics;
                if (stats != null)
                {
                    // Inverse of the getter: area 99 with minimum 0 and range 10000 gives log base
                    // 10000 of 100, which is 50 percent. Areas at or below the minimum clamp to 0
                    // percent, and the result is capped at 100.
                    MinAccumulatedFlowPercentArea = System.Math.Min(100, 100 * System.Math.Log(System.Math.Max(1, value - stats.Minimum + 1), System.Math.Max(1, stats.Range)));
                }
                else
                {
                    _minAccumulatedFlowAreaBackupBeforeRasterSet = value;
                }
            }
        }

        [Cache]
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                setValue(ref _outputSurfaceLayer, value);
            }
        }

        [Cache]
        public bool OutputFlowPaths
        {
            get { return _outputFlowPaths; }
            set
            {
                setValue(ref _outputFlowPaths, value);
            }
        }

        public RasterStoreFast ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                bool isFirst = _resultRasterStore == null;
                // Only the change from null to a raster re-applies the backup. The editor's Update
                // sets this back to null before recalculating, so each new result re-derives the
                // percentage from the backup value.
                if (setValue(ref _resultRasterStore, value) && isFirst)
                {
                    MinAccumulatedFlowArea = _minAccumulatedFlowAreaBackupBeforeRasterSet;
                }
            }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { setValue(ref _resultBitmap, value); }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set { setValue(ref _utmZone, value); }
        }

        public string UtmNs
        {
            get { return _utmZoneNs; }
            set { setValue(ref _utmZoneNs, value); }
        }

        [XmlIgnore]
        public override string MapperId
        {
            // Built lazily from the prefix and Id. XmlIgnore keeps it out of XML serialization,
            // and assigning null makes the next read rebuild it.
            get { return _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id); }
            set { _mapperId = value; }
        }

        // Don't create a thumbview, so no Thumb info
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Returns a list of active, real surfaces
        /// </summary>
        /// <returns></returns>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Cast throws if an elevation layer is not an ElevationLayerVariables, and ProjVars
            // must be set first.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
