/*
 * Holds the settings and result state of a gilgai-busting layer and builds on LayerVariables for
 * change notification through setValue and OnPropertyChanged. Assigning a new ProjVars rebuilds
 * the list of active real surfaces and picks SurfaceLayer from it, which replaces any surface
 * chosen before. Cross-section values are kept both as single figures and as Left/Right pairs, and
 * no setter here copies one set into the other. The three upper slope-rate properties are linked,
 * so setting any one of them recomputes the others. Members marked XmlIgnore are skipped by
 * XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using GradeDesignProjectVariables;
using MapLib;
using System.Windows.Media.Imaging;
using ControlLayerManagement.Models;

namespace ControlBustGilgais
{
    /// <summary>
    /// BustGilgaisData class
    /// 
    /// </summary>
    public class BustGilgaisData : LayerVariables
    {
        /// <summary>
        /// Id.ToString() is appended to this prefix to build MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "BustGilgaisOverlay";
        GradeDesignProjectVariables.ProjectVariables _projVars = null;
        ElevationLayerVariables _surfaceLayer = null;
        bool _outputNewSurface = true;
        RasterStore _resultRasterStore = null;
        /// <summary>
        /// Backing field of CutFillRatio, which has a different name. The default is 1.2.
        /// </summary>
        double _compactionRatio = 1.2;
        double _minimumGilgaiWidthMeters = 0.1;
        double _minimumGilgaiAreaSqMeters = 0.1;
        /// <summary>
        /// Has no initializer, so the minimum volume starts at 0, while the width and area minimums
        /// start at 0.1.
        /// </summary>
        double _minimumGilgaiVolumeCuMeters;
        /// <summary>
        /// Only stored here. The single cross-section fields and the Left/Right fields below are
        /// kept separately, whatever this flag says.
        /// </summary>
        bool _symmetricCrossSection = true;
        double _bottomWidth = 4;
        double _bottomWidthLeft = 2;
        double _bottomWidthRight = 2;
        double _bottomGrade = 2;  //percent
        double _bottomGradeLeft = 2;  //percent
        double _bottomGradeRight = 2;  //percent
        double _batterGrade = 10;  //percent
        double _batterGradeLeft = 10;  //percent
        double _batterGradeRight = 10;  //percent
        double _minDrainSlopePercent = 0.005;
        double _slopeRateUpperChangePerCent = 0.5; //per 800 ft. 
        double _slopeRateUpperDistanceMeters = 1;
        double _slopeRateUpperDeflection = 0.0075;
        /// <summary>
        /// Start at the opposite extremes (Min at Double.MaxValue, Max at Double.MinValue), so
        /// until both are set AltitudeMin is greater than AltitudeMax.
        /// </summary>
        double _altitudeMin = Double.MaxValue;
        double _altitudeMax = Double.MinValue;


        //****************************************************
        string _mapperId;
        bool _resultsIn = false;
        string _cutFillRatioText = null;

        public BustGilgaisData()
        {
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Only a different instance triggers the notifications and the surface
                // re-selection, so reassigning the same project keeps the current SurfaceLayer.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                    OnPropertyChanged("ActiveSurfaces");
                    // Takes the selected active surface, or the first one if none is selected.
                    // With no active surfaces SurfaceLayer becomes null.
                    this.SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
                }
            }
        }

        /// <summary>
        /// Built anew from ProjVars on each read and not cached. The ActiveSurfaces notification
        /// raised by the ProjVars setter makes bindings read it again.
        /// </summary>
        public List<ElevationLayerVariables> ActiveSurfaces
            => GetActiveRealSurfaces();

        public ElevationLayerVariables SurfaceLayer
        {
            get { return _surfaceLayer; }
            set { setValue(ref _surfaceLayer, value); }
        }

        public bool OutputNewSurface
        {
            get { return _outputNewSurface; }
            set { setValue(ref _outputNewSurface, value); }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                // Unlike the other setters, this one stores the value and notifies even when the
                // same store is assigned again.
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }
        public double CutFillRatio
        {
            get { return _compactionRatio; }
            set { setValue(ref _compactionRatio, value); }
        }
        public double MinimumGilgaiWidthMeters
        {
            get { return _minimumGilgaiWidthMeters; }
            set { setValue(ref _minimumGilgaiWidthMeters, value); }
        }
        public double MinimumGilgaiAreaSqMeters
        {
            get { return _minimumGilgaiAreaSqMeters; }
            set { setValue(ref _minimumGilgaiAreaSqMeters, value); }
        }
        public double MinimumGilgaiVolumeCuMeters
        {
            get { return _minimumGilgaiVolumeCuMeters; }
            set { setValue(ref _minimumGilgaiVolumeCuMeters, value); }
        }

        public bool SymmetricCrossSection
        {
            get { return _symmetricCrossSection; }
            set { setValue(ref _symmetricCrossSection, value); }
        }

        public double BottomWidth
        {
            get { return _bottomWidth; }
            set { setValue(ref _bottomWidth, value); }
        }

        public double BottomWidthLeft
        {
            get { return _bottomWidthLeft; }
            set { setValue(ref _bottomWidthLeft, value); }
        }
        public double BottomWidthRight
        {
            get { return _bottomWidthRight; }
            set { setValue(ref _bottomWidthRight, value); }
        }

        public double BottomGrade
        {
            get { return _bottomGrade; }
            set { setValue(ref _bottomGrade, value); }
        }
        public double BottomGradeLeft
        {
            get { return _bottomGradeLeft; }
            set { setValue(ref _bottomGradeLeft, value); }
        }
        public double BottomGradeRight
        {
            get { return _bottomGradeRight; }
            set { setValue(ref _bottomGradeRight, value); }
        }

        public double BatterGrade
        {
            get { return _batterGrade; }
            set { setValue(ref _batterGrade, value); }
        }
        public double BatterGradeLeft
        {
            get { return _batterGradeLeft; }
            set { setValue(ref _batterGradeLeft, value); }
        }
        public double BatterGradeRight
        {
            get { return _batterGradeRight; }
            set { setValue(ref _batterGradeRight, value); }
        }

        public double MinDrainSlopePercent
        {
            get { return _minDrainSlopePercent; }
            set { setValue(ref _minDrainSlopePercent, value); }
        }
        // slope rate for transitition from slope to bottom in upper part of open ditch
        public double SlopeRateUpperChangePerCent
        {
            get => _slopeRateUpperChangePerCent;
            set
            {
                // The input is clamped to 0..10000 first. When setValue returns true, the
                // deflection becomes change/800 × distance. For example, 0.5 over 1 m gives
                // 0.000625.
                if (setValue(ref _slopeRateUpperChangePerCent, Math.Max(0, Math.Min(value, 10000))))
                {
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
                }
            }
        }
        public double SlopeRateUpperDistanceMeters
        {
            get => _slopeRateUpperDistanceMeters;
            set
            {
                // Distance is clamped to 0.25..1000 m, which keeps it above 0 for the division in
                // the deflection setter. A new distance keeps the change rate and rescales the
                // deflection, so 0.5 at 2 m gives 0.00125.
                if (setValue(ref _slopeRateUpperDistanceMeters, Math.Max(0.25, Math.Min(value, 1000))))
                {
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
                }
            }
        }
        public double SlopeRateUpperDeflection
        {
            get => _slopeRateUpperDeflection;
            set
            {
                if (setValue(ref _slopeRateUpperDeflection, value))
                {
                    // Converts back with 800 × deflection / distance, the inverse of the factor
                    // above, so a round trip returns the same rate. A deflection set directly is
                    // not clamped, but the rate derived from it is. For example, 20 at 1 m gives
                    // 16000, which is clamped to 10000 and sets the deflection back to 12.5.
                    SlopeRateUpperChangePerCent = 800 * SlopeRateUpperDeflection / SlopeRateUpperDistanceMeters;
                }
            }
        }
        /// <summary>
        /// XmlIgnore keeps this and AltitudeMax out of what XmlSerializer writes and reads.
        /// </summary>
        [XmlIgnore]
        public double AltitudeMin
        {
            get { return _altitudeMin; }
            set
            {
                if (_altitudeMin != value)
                {
                    _altitudeMin = value;
                    this.OnPropertyChanged("AltitudeMin");
                }
            }
        }

        [XmlIgnore]
        public double AltitudeMax
        {
            get { return _altitudeMax; }
            set
            {
                if (_altitudeMax != value)
                {
                    _altitudeMax = value;
                    this.OnPropertyChanged("AltitudeMax");
                }
            }
        }


        /// <summary>
        /// Built from MAPPER_ID_PREFIX and Id on first read and then kept, so a later change of Id
        /// does not alter it. Assigning null makes the next read rebuild it.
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

        [XmlIgnore]
        public bool ResultsIn
        {
            get { return _resultsIn; }
            set
            {
                if (_resultsIn != value)
                {
                    _resultsIn = value;
                    OnPropertyChanged("ResultsIn");
                }
            }
        }

        [XmlIgnore]
        public string CutFillRatioText
        {
            get { return _cutFillRatioText; }
            set
            {
                if (_cutFillRatioText != value)
                {
                    _cutFillRatioText = value;
                    OnPropertyChanged("CutFillRatioText");
                }
            }
        }

        /// <summary>
        /// Gives no thumbnail bitmap for this layer type.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Cast throws InvalidCastException if ElevationLayers holds anything other than
            // ElevationLayerVariables. Only entries with IsActiveRealSurface pass the filter.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface)
                .ToList();
        }

        public ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
        {
            // A null or empty list gives null, which the ProjVars setter passes straight to
            // SurfaceLayer.
            if (surfaces == null || surfaces.Count == 0)
                return null;

            // The first surface flagged IsSelected wins in list order, so when several are
            // selected the earliest is used. If none is selected, surfaces[0] is returned.
            foreach (var sfc in surfaces)
                if (sfc.IsSelected)
                    return sfc;

            //default to first 
            return surfaces[0];
        }
    }
}
