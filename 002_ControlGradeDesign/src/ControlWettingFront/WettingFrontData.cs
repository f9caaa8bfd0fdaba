/*
 * Holds the settings and results of one wetting front overlay layer: the chosen elevation and its
 * allowed range, the Reversed flag, opacity, the computed area, volume, raster and bitmap, and the
 * UTM zone. Every setter goes through setValue with the property name, and the editor reacts to
 * those names by recalculating or restyling. The elevation is kept inside
 * ElevationMinimum..ElevationMaximum, and moving either bound pulls the elevation back inside.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace ControlWettingFront
{
    /// <summary>
    /// Serializable container for data
    /// </summary>
    public class WettingFrontData : LayerVariables, IHasUtmZoneUtmNs
    {
        public const string MAPPER_ID_PREFIX = "WettingFrontOverlay";

        private ProjectVariables _projVars;
        /// <summary>
        /// Opacity uses a 0–100 scale: the editor divides it by 100 before passing it to the map,
        /// so the default 100 becomes 1.
        /// </summary>
        private double _temporaryOpacity = 100;
        private bool _reversed;
        /// <summary>
        /// These wide default bounds apply until the editor replaces them with the active surfaces'
        /// statistics.
        /// </summary>
        private double _elevationMinimum = -1E3;
        private double _elevationMaximum = 1E6;
        /// <summary>
        /// A sentinel far below the default minimum. The field bypasses the clamping setter, and
        /// the editor treats any value under -999999 as unset and seeds the surfaces' midpoint
        /// instead.
        /// </summary>
        private double _wettingFrontElevation = -99999999;
        private double _submergedArea;
        private double _submergedVolumeM3;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private string _utmZoneNs = "S";
        private int _utmZone;
        private string _mapperId;

        public WettingFrontData()
        {
            // Passes the names of the four user-editable settings to
            // OverlayEditor.InitializeProperties.
            OverlayEditor.InitializeProperties(this, new string[] { "TemporaryOpacity", "Reversed", "WettingFrontElevation", "OutputSurfaceLayer" });
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                setValue(ref _projVars, value, "ProjVars");
            }
        }
        public double TemporaryOpacity
        {
            get { return _temporaryOpacity; }
            set
            {
                setValue(ref _temporaryOpacity, value, "TemporaryOpacity");
            }
        }
        public bool Reversed
        {
            get { return _reversed; }
            set
            {
                setValue(ref _reversed, value, "Reversed");
            }
        }
        public double ElevationMinimum
        {
            get { return _elevationMinimum; }
            set
            {
                // The elevation is checked only when setValue returns true. Raising the minimum
                // above it moves the elevation up, e.g. a minimum of 95 with an elevation of 90
                // leaves 95.
                if (setValue(ref _elevationMinimum, value, "ElevationMinimum"))
                    if (WettingFrontElevation < _elevationMinimum)
                        WettingFrontElevation = _elevationMinimum;
            }
        }
        public double ElevationMaximum
        {
            get { return _elevationMaximum; }
            set
            {
                // Mirrors the minimum: lowering the maximum below the elevation pulls the
                // elevation down to the new maximum.
                if (setValue(ref _elevationMaximum, value, "ElevationMaximum"))
                    if (WettingFrontElevation > _elevationMaximum)
                        WettingFrontElevation = _elevationMaximum;
            }
        }
        public double WettingFrontElevation
        {
            get { return _wettingFrontElevation; }
            set
            {
                // Clamps before storing: with range 95..120, setting 130 stores 120 and setting 80
                // stores 95. If the minimum exceeds the maximum, the outer Math.Max lets the
                // minimum win.
                setValue(ref _wettingFrontElevation, Math.Max(ElevationMinimum, Math.Min(ElevationMaximum, value)), "WettingFrontElevation");
            }
        }
        public double SubmergedArea
        {
            get { return _submergedArea; }
            set
            {
                setValue(ref _submergedArea, value, "SubmergedArea");
            }
        }
        public double SubmergedVolumeM3
        {
            get { return _submergedVolumeM3; }
            set
            {
                setValue(ref _submergedVolumeM3, value, "SubmergedVolumeM3");
            }
        }
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                setValue(ref _outputSurfaceLayer, value, "OutputSurfaceLayer");
            }
        }
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                setValue(ref _resultRasterStore, value, "ResultRasterStore");
            }
        }
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                setValue(ref _resultBitmap, value, "ResultBitmap");
            }
        }
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                setValue(ref _utmZone, value, "UtmZone");
            }
        }
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                setValue(ref _utmZoneNs, value, "UtmNs");
            }
        }
        /// <summary>
        /// Not serialized, so after loading it is rebuilt lazily from Id, e.g. Id 7 gives
        /// "WettingFrontOverlay7", unless a value is assigned first.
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
            set { _mapperId = value; }
        }
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }
        /// <summary>
        /// ProjVars must be set before this is called. Returns only the elevation layers flagged
        /// IsActiveRealSurface, in ElevationLayers order, or an empty list when none qualify.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
