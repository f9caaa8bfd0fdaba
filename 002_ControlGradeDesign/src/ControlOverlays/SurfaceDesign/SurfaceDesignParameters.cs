/*
 * Holds the user-editable settings for a surface design and keeps related settings consistent as
 * they change, raising property-change notifications through the NotifyPropertyChanged base so
 * bound views refresh. Choosing a design mode drives several dependent values: it moves
 * dirt-balancing values between the two DirtBalancingOptions objects, decides whether the primary
 * direction is set manually, and decides which balancing object BalancingEffective exposes. Paired
 * limits keep the minimum no greater than the maximum, the three slope-rate values recompute one
 * another, and several smoothing inputs are clamped to fixed ranges. A nested
 * SequentialAdjustmentVariables object is watched so that enabling it switches off the preliminary
 * sideslope adjustment.
 */
using System;

using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;

namespace ControlOverlays.SurfaceDesign
{
    //====================================================
    public class SurfaceDesignParameters : NotifyPropertyChanged
    {
        //------------------------------------------------
        public SurfaceDesignTypeMode SurfaceDesignTypeMode
        {
            get { return _surfaceDesignTypeMode; }
            set
            {
                // The copy runs before the mode is stored, so it compares against the outgoing
                // mode. Entering OmniFit copies the regular balancing values into the OmniFit set,
                // and leaving OmniFit copies them back. Switching between two non-OmniFit modes
                // copies nothing. This keeps the user's balancing choices when BalancingEffective
                // swaps objects.
                if (value == SurfaceDesignTypeMode.OmniFit && _surfaceDesignTypeMode != SurfaceDesignTypeMode.OmniFit)
                    Balancing.CopyOnlyValuesTo(BalancingOmniFit);
                else if (value != SurfaceDesignTypeMode.OmniFit && _surfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit)
                    BalancingOmniFit.CopyOnlyValuesTo(Balancing);

                // The steps below run whether or not setValue reports a change, so reassigning the
                // same mode still logs telemetry and reapplies the direction rules.
                setValue(ref _surfaceDesignTypeMode, value);

                Telemetry.Info("SurfaceDesign", ("Action", "Select"), ("Type", "DesignType"), ("Choice", value));

                // Each mode fixes ManuallySetPrimaryDirection. BestFitPlane and Duplicate clear
                // it, while DirectionalPlaneOfBestFit, MultiFit, MultiFit2 and OmniFit set it.
                // Smooth follows UseDirectionalSmoothing, and any other mode leaves it as it was.
                if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.BestFitPlane)
                    ManuallySetPrimaryDirection = false;
                else if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.DirectionalPlaneOfBestFit)
                    ManuallySetPrimaryDirection = true;
                else if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit || _surfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit2)
                {
                    ManuallySetPrimaryDirection = true;
                    // MultiFit modes are not OmniFit, so BalancingEffective here is the regular
                    // Balancing object and the compaction ratio is selected on it.
                    BalancingEffective.IsCompactionRatioSelected = true;
                }
                else if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit)
                    ManuallySetPrimaryDirection = true;
                else if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.Smooth)
                    ManuallySetPrimaryDirection = UseDirectionalSmoothing;
                else if (_surfaceDesignTypeMode == SurfaceDesignTypeMode.Duplicate)
                    ManuallySetPrimaryDirection = false;

                // Only the regular Balancing object is updated here; BalancingOmniFit keeps its
                // own CompactionShown value.
                Balancing.CompactionShown = _surfaceDesignTypeMode != SurfaceDesignTypeMode.Duplicate; //Don't show compaction ratio for duplicate

                // IsCutFillEnabledInOffset and BalancingEffective are computed from the mode and
                // have no setters, so their change must be announced here for bindings to re-read
                // them.
                onPropertyChanged(nameof(SurfaceDesignTypeMode), nameof(IsCutFillEnabledInOffset), nameof(BalancingEffective));
            }
        }


        //------------------------------------------------
        public double SlopeDirection
        {
            get { return _slopeDirection; }
            set
            {
                setValue(ref _slopeDirection, value);
                // CrossSlopeDirection and OpposingDirection are derived from this value, so they
                // are announced together with it.
                onPropertyChanged(nameof(SlopeDirection), nameof(CrossSlopeDirection), nameof(OpposingDirection));
            }
        }
        /// <summary>
        /// Rotates the slope direction by 90 degrees and wraps the result into the range from 0 up
        /// to but not including 360. For example, 300 gives 390, which wraps to 30, and 270 gives
        /// 0.
        /// </summary>
        public double CrossSlopeDirection { get { return _slopeDirection + 90 < 360 ? _slopeDirection + 90 : _slopeDirection + 90 - 360; } }
        /// <summary>
        /// Adds 180 degrees, or subtracts 180 when the sum would pass 360: 200 gives 20 and 90
        /// gives 270. The test is strict, so 180 gives 360 rather than 0.
        /// </summary>
        public double OpposingDirection { get { return SlopeDirection + (SlopeDirection + 180 > 360 ? -180 : 180); } }
        /// <summary>
        /// Cut and fill in the offset is offered for every mode except Duplicate and OmniFit; the
        /// mode setter raises this property's change notification.
        /// </summary>
        public bool IsCutFillEnabledInOffset { get { return SurfaceDesignTypeMode != SurfaceDesignTypeMode.Duplicate && SurfaceDesignTypeMode != SurfaceDesignTypeMode.OmniFit; } }


        //---------
        public DirectionalBestFitMethods PrimaryBestFitMethod { get { return _primaryBestFitMethod; } set { setValue(ref _primaryBestFitMethod, value); } }
        public DirectionalBestFitMethods SecondaryBestFitMethod { get { return _secondaryBestFitMethod; } set { setValue(ref _secondaryBestFitMethod, value); } }



        //---------
        public PlaneOffsetType PlaneOffsetType { get { return _planeOffsetType; } set { setValue(ref _planeOffsetType, value); } }



        //------------------------------------------------
        public DirtBalancingOptions BalancingEffective { get { return SurfaceDesignTypeMode != SurfaceDesignTypeMode.OmniFit ? Balancing : BalancingOmniFit; } }
        /// <summary>
        /// Replacing either balancing object also announces BalancingEffective, because that
        /// property returns one of the two depending on the mode.
        /// </summary>
        public DirtBalancingOptions Balancing { get { return _balancing; } set { setValue(ref _balancing, value, nameof(Balancing), nameof(BalancingEffective)); } }
        /// <summary>
        /// CutFillRatio reads the ratio from whichever object BalancingEffective picks but writes
        /// it to both objects, so a mode switch keeps the same ratio.
        /// </summary>
        public DirtBalancingOptions BalancingOmniFit { get { return _balancingOmniFit; } set { setValue(ref _balancingOmniFit, value, nameof(BalancingOmniFit), nameof(BalancingEffective)); } }

        //---------
        public double CutFillRatio { get { return BalancingEffective.CompactionRatio; } set { Balancing.CompactionRatio = value; BalancingOmniFit.CompactionRatio = value; } }



        //---------
        public double PrimaryForcedPercentSlope { get { return _primaryForcedPercentSlope; } set { setValue(ref _primaryForcedPercentSlope, value); } }
        public double SecondaryForcedPercentSlope { get { return _secondaryForcedPercentSlope; } set { setValue(ref _secondaryForcedPercentSlope, value); } }
        public bool LimitPrimarySlope { get { return _limitPrimarySlope; } set { setValue(ref _limitPrimarySlope, value); } }
        public bool LimitSecondarySlope { get { return _limitSecondarySlope; } set { setValue(ref _limitSecondarySlope, value); } }

        //---------
        public double PrimaryForcedPercentSlopeMin
        {
            get { return _primaryForcedPercentSlopeMin; }
            set
            {
                // Raising the minimum above the maximum pushes the maximum up to match: with min 2
                // and max 5, setting min to 7 makes max 7. The adjustment only runs when setValue
                // reports a change, and the follow-up write on the max side finds min already no
                // greater than max.
                if (setValue(ref _primaryForcedPercentSlopeMin, value))
                    PrimaryForcedPercentSlopeMax = Math.Max(PrimaryForcedPercentSlopeMin, PrimaryForcedPercentSlopeMax);
            }
        }
        public double PrimaryForcedPercentSlopeMax
        {
            get { return _primaryForcedPercentSlopeMax; }
            set
            {
                // Lowering the maximum below the minimum pulls the minimum down to match: with min
                // 2 and max 5, setting max to 1 makes min 1, so min never exceeds max.
                if (setValue(ref _primaryForcedPercentSlopeMax, value))
                    PrimaryForcedPercentSlopeMin = Math.Min(PrimaryForcedPercentSlopeMin, PrimaryForcedPercentSlopeMax);
            }
        }
        public double SecondaryForcedPercentSlopeMin
        {
            get { return _secondaryForcedPercentSlopeMin; }
            set
            {
                // Follows the same rule as the primary pair: a new minimum above the maximum drags
                // the maximum up to it.
                if (setValue(ref _secondaryForcedPercentSlopeMin, value))
                    SecondaryForcedPercentSlopeMax = Math.Max(SecondaryForcedPercentSlopeMin, SecondaryForcedPercentSlopeMax);
            }
        }
        public double SecondaryForcedPercentSlopeMax
        {
            get { return _secondaryForcedPercentSlopeMax; }
            set
            {
                // A new maximum below the minimum drags the minimum down to it.
                if (setValue(ref _secondaryForcedPercentSlopeMax, value))
                    SecondaryForcedPercentSlopeMin = Math.Min(SecondaryForcedPercentSlopeMin, SecondaryForcedPercentSlopeMax);
            }
        }
        public bool SecondarySlopeCannotExceedPrimarySlope { get { return _secondarySlopeCannotExceedPrimarySlope; } set { setValue(ref _secondarySlopeCannotExceedPrimarySlope, value); } }



        //---------
        public bool ManuallySetPrimaryDirection { get { return _manuallySetPrimaryDirection; } set { setValue(ref _manuallySetPrimaryDirection, value); } }

        //---------
        public bool UseStrips { get { return _useStrips; } set { setValue(ref _useStrips, value); } }
        public bool UseStripLengths { get { return _useStripLengths; } set { setValue(ref _useStripLengths, value); } }
        public double PlaneStripWidth { get { return _planeStripWidth; } set { setValue(ref _planeStripWidth, value); } }
        public double PlaneStripLength { get { return _planeStripLength; } set { setValue(ref _planeStripLength, value); } }

        //---------
        public double SegmentWidth { get { return _segmentWidth; } set { setValue(ref _segmentWidth, value); } }
        public double SegmentLength { get { return _segmentLength; } set { setValue(ref _segmentLength, value); } }

        //---------
        public double SlopeRangeMaximum { get { return _slopeRangeMaximum; } set { setValue(ref _slopeRangeMaximum, value); } }
        public double SlopeRangeMinimum { get { return _slopeRangeMinimum; } set { setValue(ref _slopeRangeMinimum, value); } }

        //---------
        public bool PerformPreliminarySideslopeAdjustment { get { return _performPreliminarySideslopeAdjustment; } set { setValue(ref _performPreliminarySideslopeAdjustment, value); } }
        public SequentialAdjustmentVariables SequentialAdjustment
        {
            get { return _sequentialAdjustment; }
            set
            {
                var oldValue = _sequentialAdjustment;
                // The handler moves only when the reference actually changes. It is detached from
                // the previous object and attached to the new one, so only the current object can
                // switch PerformPreliminarySideslopeAdjustment.
                if (setValue(ref _sequentialAdjustment, value))
                {
                    if (oldValue != null)
                        oldValue.PropertyChanged -= sequentialAdjustment_PropertyChanged;
                    if (value != null)
                    {
                        // Removing the handler before adding it keeps it from being attached twice
                        // to the same object.
                        value.PropertyChanged -= sequentialAdjustment_PropertyChanged;
                        value.PropertyChanged += sequentialAdjustment_PropertyChanged;
                    }
                }
            }
        }
        private void sequentialAdjustment_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the IsEnabled change matters here. Turning sequential adjustment on clears the
            // preliminary sideslope adjustment, while turning it off leaves that flag alone.
            if (e.PropertyName == nameof(SequentialAdjustmentVariables.IsEnabled))
            {
                if (_sequentialAdjustment.IsEnabled)
                    PerformPreliminarySideslopeAdjustment = false;
            }
        }
        

        //---------
        public bool CalculateOnlyCutsForMinMaxSlope { get { return _calculateOnlyCutsForMinMaxSlope; } set { setValue(ref _calculateOnlyCutsForMinMaxSlope, value); } }
        public bool CalculateStripCrossSlopeFits { get { return _calculateStripCrossSlopeFits; } set { setValue(ref _calculateStripCrossSlopeFits, value); } }



        //---------
        public LockableEnum MultiFitStartLock { get { return _multiFitStartLock; } set { setValue(ref _multiFitStartLock, value); } }
        public LockableEnum MultiFitEndLock { get { return _multiFitEndLock; } set { setValue(ref _multiFitEndLock, value); } }


        //---------
        public bool LPSolveSelected { get { return _lpSolveSelected; } set { setValue(ref _lpSolveSelected, value); } }


        //---------
        public double ImportExportVolume { get { return _importExportVolume; } set { setValue(ref _importExportVolume, value); } }


        //---------
        public bool LimitFillTotal { get { return _limitFillTotal; } set { setValue(ref _limitFillTotal, value); } }
        public double FillTotalUpperVolume { get { return _fillTotalUpperVolume; } set { setValue(ref _fillTotalUpperVolume, value); } }

        //---------
        public bool LimitCutTotal { get { return _limitCutTotal; } set { setValue(ref _limitCutTotal, value); } }
        public double CutTotalUpperVolume { get { return _cutTotalUpperVolume; } set { setValue(ref _cutTotalUpperVolume, value); } }

        //---------
        public bool LimitSlopeRate { get { return _limitSlopeRate; } set { setValue(ref _limitSlopeRate, value); } }
        /// <summary>
        /// Reads the slope change per unit distance. Setting it writes the distance field directly
        /// to 1, skipping the distance setter's clamp and recalculation, then stores the value as
        /// the change so the ratio equals it. For example, setting 3 gives distance 1, change 3 and
        /// deflection 0.00375. The distance change is announced by hand because the direct field
        /// write raises nothing.
        /// </summary>
        public double SlopeRateUpperPerCent { get { return SlopeRateUpperChangePerCent / SlopeRateUpperDistanceMeters; } set { _slopeRateUpperDistanceMeters = 1; SlopeRateUpperChangePerCent = value; onPropertyChanged(nameof(SlopeRateUpperDistanceMeters)); } }
        public double SlopeRateUpperChangePerCent
        {
            get { return _slopeRateUpperChangePerCent; }
            set
            {
                // The change is clamped to 0 through 10000 before it is stored, and
                // SlopeRateUpperPerCent is announced because it divides this value. On a change,
                // the deflection is recomputed as 0.00125 times change times distance; for
                // example, change 2 over distance 4 gives 0.01.
                if (setValue(ref _slopeRateUpperChangePerCent, Math.Max(0, Math.Min(value, 10000)), nameof(SlopeRateUpperChangePerCent), nameof(SlopeRateUpperPerCent)))
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
            }
        }
        public double SlopeRateUpperDistanceMeters
        {
            get { return _slopeRateUpperDistanceMeters; }
            set
            {
                // The distance is clamped to 0.25 through 10000, which also keeps the divisions by
                // it in SlopeRateUpperPerCent and the deflection setter away from zero. A new
                // distance recomputes the deflection from the current change.
                if (setValue(ref _slopeRateUpperDistanceMeters, Math.Max(0.25, Math.Min(value, 10000))))
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
            }
        }
        public double SlopeRateUpperDeflection
        {
            get { return _slopeRateUpperDeflection; }
            set
            {
                // Inverts the deflection formula, since 800 is 1 divided by 0.00125: deflection
                // 0.01 over distance 4 gives change 2. The change setter then writes back a
                // deflection matching this one, up to rounding.
                if (setValue(ref _slopeRateUpperDeflection, value))
                    SlopeRateUpperChangePerCent = 800 * SlopeRateUpperDeflection / SlopeRateUpperDistanceMeters;
            }
        }

        //---------
        public bool LimitCut { get { return _limitCut; } set { setValue(ref _limitCut, value); } }
        public double CutUpperMetres { get { return _cutUpperMetres; } set { setValue(ref _cutUpperMetres, value); } }

        //---------
        public bool LimitFill { get { return _limitFill; } set { setValue(ref _limitFill, value); } }
        public double FillUpperMetres { get { return _fillUpperMetres; } set { setValue(ref _fillUpperMetres, value); } }

        //---------
        public bool LimitDirSlopeLower { get { return _limitDirSlopeLower; } set { setValue(ref _limitDirSlopeLower, value); } }
        public double DirSlopeLowerPerCent { get { return _dirSlopeLowerPerCent; } set { setValue(ref _dirSlopeLowerPerCent, value); } }

        //---------
        public bool LimitDirSlopeUpper { get { return _limitDirSlopeUpper; } set { setValue(ref _limitDirSlopeUpper, value); } }
        public double DirSlopeUpperPerCent { get { return _dirSlopeUpperPerCent; } set { setValue(ref _dirSlopeUpperPerCent, value); } }

        //---------
        public bool LimitCrossSlopeLower { get { return _limitCrossSlopeLower; } set { setValue(ref _limitCrossSlopeLower, value); } }
        public double CrossSlopeLowerPerCent { get { return _crossSlopeLowerPerCent; } set { setValue(ref _crossSlopeLowerPerCent, value); } }

        //---------
        public bool LimitCrossSlopeUpper { get { return _limitCrossSlopeUpper; } set { setValue(ref _limitCrossSlopeUpper, value); } }
        public double CrossSlopeUpperPerCent { get { return _crossSlopeUpperPerCent; } set { setValue(ref _crossSlopeUpperPerCent, value); } }

        //---------
        public bool LimitHeightLower { get { return _limitHeightLower; } set { setValue(ref _limitHeightLower, value); } }
        public double HeightLowerMetres { get { return _heightLowerMetres; } set { setValue(ref _heightLowerMetres, value); } }


        //---------
        public bool LimitHeightUpper { get { return _limitHeightUpper; } set { setValue(ref _limitHeightUpper, value); } }
        public double HeightUpperMetres { get { return _heightUpperMetres; } set { setValue(ref _heightUpperMetres, value); } }


        //---------
        [NonSerialized]
        public System.Nullable<int> OverrideMaxPixels;



        //---------
        public bool DraftOmniFit { get { return _draftOmniFit; } set { setValue(ref _draftOmniFit, value); } }
        public bool ExpandAdvancedOmniFit { get { return _expandAdvancedOmniFit; } set { setValue(ref _expandAdvancedOmniFit, value); } }

        //---------
        public bool BustGilgais { get { return _bustGilgais; } set { setValue(ref _bustGilgais, value); } }

        //---------
        public bool UseDirectionalSmoothing
        {
            get { return _useDirectionalSmoothing; }
            set
            {
                setValue(ref _useDirectionalSmoothing, value);
                // Mirrors the rule in the mode setter: while the mode is Smooth, directional
                // smoothing and a manual primary direction go together. In any other mode the
                // value is only stored.
                if (SurfaceDesignTypeMode == SurfaceDesignTypeMode.Smooth)
                    ManuallySetPrimaryDirection = value;
            }
        }
        public bool UseMaxSlopeSmooth { get { return _useMaxSlopeSmooth; } set { setValue(ref _useMaxSlopeSmooth, value); } }
        public double MaxSlope { get { return _maxSlope; } set { setValue(ref _maxSlope, value); } }
        /// <summary>
        /// Clamped to 0 through 1, so 1.5 is stored as 1.
        /// </summary>
        public double SlopeKillerAggression { get { return _slopeKillerAggression; } set { if (value < 0) value = 0; if (value > 1) value = 1; setValue(ref _slopeKillerAggression, value); } }
        /// <summary>
        /// Clamped to 2 through 100, so 150 is stored as 100.
        /// </summary>
        public double RegionSmoothingDistance { get { return _regionSmoothingDistance; } set { if (value < 2) value = 2; if (value > 100) value = 100; setValue(ref _regionSmoothingDistance, value); } }
        /// <summary>
        /// Clamped to 10 through 50, so 5 is stored as 10.
        /// </summary>
        public double SlopeKillerKernelSize { get { return _slopeKillerKernelSize; } set { if (value < 10) value = 10; if (value > 50) value = 50; setValue(ref _slopeKillerKernelSize, value); } }
        public double PrimarySmoothingStrength { get { return _primarySmoothingStrength; } set { setValue(ref _primarySmoothingStrength, value); } }
        public double SecondarySmoothingStrength { get { return _secondarySmoothingStrength; } set { setValue(ref _secondarySmoothingStrength, value); } }




        //========[ Private ]============================
        private SurfaceDesignTypeMode _surfaceDesignTypeMode;
        private double _slopeDirection;
        private PlaneOffsetType _planeOffsetType = PlaneOffsetType.Vertical;
        private DirectionalBestFitMethods _primaryBestFitMethod;
        private DirectionalBestFitMethods _secondaryBestFitMethod;
        /// <summary>
        /// Both balancing objects are created with the instance, so BalancingEffective and
        /// CutFillRatio have an object to use before any is assigned. The regular set and the
        /// OmniFit set start from different DirtBalancing choices.
        /// </summary>
        private DirtBalancingOptions _balancing = new DirtBalancingOptions(DirtBalancing.EnableCompactionRatioUncheckCompactionShown, false, true);
        private DirtBalancingOptions _balancingOmniFit = new DirtBalancingOptions(DirtBalancing.ForceCompactionRatioUncheckCompactionShown, false, false);
        private double _primaryForcedPercentSlope;
        private double _secondaryForcedPercentSlope;
        private bool _limitPrimarySlope;
        private bool _limitSecondarySlope;
        private double _primaryForcedPercentSlopeMin;
        private double _primaryForcedPercentSlopeMax;
        private double _secondaryForcedPercentSlopeMin;
        private double _secondaryForcedPercentSlopeMax;
        private bool _secondarySlopeCannotExceedPrimarySlope = true;
        private bool _manuallySetPrimaryDirection;
        private bool _useStrips;
        private bool _useStripLengths;
        private double _planeStripWidth = 100;
        private double _planeStripLength = 100;
        private double _segmentWidth = 4;
        private double _segmentLength = 20;
        private double _slopeRangeMaximum = 0.2;
        private double _slopeRangeMinimum = 0.05;
        private bool _performPreliminarySideslopeAdjustment;
        /// <summary>
        /// Starts null, so no change handler is attached until SequentialAdjustment is assigned.
        /// </summary>
        private SequentialAdjustmentVariables _sequentialAdjustment;
        private bool _calculateOnlyCutsForMinMaxSlope;
        private bool _calculateStripCrossSlopeFits;
        private LockableEnum _multiFitStartLock;
        private LockableEnum _multiFitEndLock;
        private bool _lpSolveSelected = true;
        private double _importExportVolume;
        private bool _limitFillTotal;
        private double _fillTotalUpperVolume;
        private bool _limitCutTotal;
        private double _cutTotalUpperVolume;
        private bool _limitSlopeRate;
        private bool _limitCut;
        private double _cutUpperMetres;
        private bool _limitFill;
        private double _fillUpperMetres;
        /// <summary>
        /// These are the starting values for the slope-rate trio. Field initializers do not go
        /// through the setters, so nothing is recomputed at construction.
        /// </summary>
        private double _slopeRateUpperChangePerCent = 0.5;
        private double _slopeRateUpperDistanceMeters = 1;
        private double _slopeRateUpperDeflection = 0.0075;
        /// <summary>
        /// The directional and cross-slope limits start enabled, with bounds of 0 to 0.2 and -0.2
        /// to 0.2. The cut, fill, height and total-volume limits start off.
        /// </summary>
        private bool _limitDirSlopeLower = true;
        private double _dirSlopeLowerPerCent;
        private bool _limitDirSlopeUpper = true;
        private double _dirSlopeUpperPerCent = 0.2;
        private bool _limitCrossSlopeLower = true;
        private double _crossSlopeLowerPerCent = -0.2;
        private bool _limitCrossSlopeUpper = true;
        private double _crossSlopeUpperPerCent = 0.2;
        private bool _limitHeightLower;
        private double _heightLowerMetres;
        private bool _limitHeightUpper;
        private double _heightUpperMetres;
        private bool _draftOmniFit = true;
        private bool _expandAdvancedOmniFit;
        private bool _bustGilgais;
        private bool _useDirectionalSmoothing;
        private bool _useMaxSlopeSmooth;
        private double _maxSlope = 3;
        /// <summary>
        /// The defaults sit inside the setter ranges: aggression 1, region distance 10 and kernel
        /// size 10.
        /// </summary>
        private double _slopeKillerAggression = 1;
        private double _regionSmoothingDistance = 10;
        private double _slopeKillerKernelSize = 10;
        private double _primarySmoothingStrength = 10;
        private double _secondarySmoothingStrength = 10;
    }
}
