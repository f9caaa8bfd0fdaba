using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using MapLib.Design_Tools;
using OxyPlot;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A dam drawn as a polygon (clockwise, so its inside is to the right going along the
    /// outline): the wall cross-sections are swept along the outline from the ground's mean height
    /// there, and a full-cut dam also gets a floor inside the walls (see DamOverlayEditor). The
    /// results of the last design (earthworks, the water it holds) are kept with it.
    /// </summary>
    public class DamOverlay : PolygonOverlay, IHasElevationLayers
    {
        public new const string MAPPER_ID_PREFIX = "DamOverlay";

        /// <summary>
        /// The names under which vertex moves and other geometry changes are told.
        /// </summary>
        public const string Vertex = "Vertex";
        public const string Geometry = "Geometry";

        private string _mapperId;
        private LayerVariablesCollection _elevationLayers;
        private LayerVariablesCollection _overlayLayers;
        private ElevationLayerVariables _selectedSurface;
        private SweepLine _sweepLine;
        private SweepLine _oldSweepLine;
        private SweepProfile _selectedSweepProfile;
        private DirtBalancingOptions _balance;
        private double _freeBoard = 0.5;
        private bool _isBorrowPitDam;
        private double _damBottomHeading;
        private double _damBottomSlope;
        private double _damBottomCrossSlope;
        private double _damBottomHeight;
        private string _earthWorks;
        private string _analysisInfo;
        private string _centerlineStats;
        private PlotModel _waterFillModel;
        private bool _isUpdatingWater;
        private bool _autoUpdateChanges;
        private bool _requiresUpdate = true;
        private bool _isApplyingUpdates;
        private bool _hasBeenApplied;
        private bool _showCutFillSurface;

        public DamOverlay()
        {
            initialize();
        }

        public DamOverlay(IEnumerable<Point> points)
            : base(points)
        {
            initialize();
        }

        /// <summary>
        /// The remembered balance settings and one cross-section of the default numbers.
        /// </summary>
        private void initialize()
        {
            _displayName = "Dam";
            Balance = new DirtBalancingOptions();
            CacheUtil.PopulateFromCache(Balance);
            SweepLine = new SweepLine(null, true);
            AddSweepProfile();
        }

        #region Surfaces

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set
            {
                if (setValue(ref _elevationLayers, value) && SelectedSurface == null)
                    SelectedSurface = value?.GetActiveRealSurfaces().FirstOrDefault();
            }
        }

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers
        {
            get => _overlayLayers;
            set => setValue(ref _overlayLayers, value);
        }

        /// <summary>
        /// The ground the dam is dug into.
        /// </summary>
        [XmlIgnore]
        public ElevationLayerVariables SelectedSurface
        {
            get => _selectedSurface;
            set
            {
                if (setValue(ref _selectedSurface, value))
                    RequiresUpdate = true;
            }
        }

        /// <summary>
        /// A new raster of the selected surface, for a design to work on.
        /// </summary>
        [XmlIgnore]
        public RasterStoreFast SelectedSurfaceRasterStore => SelectedSurface?.ToRasterStore();

        #endregion

        #region Design

        /// <summary>
        /// The line the wall cross-sections are swept along: the outline, closed. A cross-section
        /// made from numbers follows them, also on a line read from a project file.
        /// </summary>
        public SweepLine SweepLine
        {
            get => _sweepLine;
            set
            {
                if (setValue(ref _sweepLine, value ?? new SweepLine(null, true)))
                {
                    foreach (var profile in _sweepLine.Profiles)
                    {
                        if (profile.Tag is DamCrossSectionByNumbers numbers)
                            followNumbers(profile, numbers);
                    }
                }
            }
        }

        /// <summary>
        /// The sweep line as last applied, to go back to when the changes since are cancelled.
        /// </summary>
        [XmlIgnore]
        public SweepLine OldSweepLine
        {
            get => _oldSweepLine;
            set => setValue(ref _oldSweepLine, value);
        }

        [XmlIgnore]
        public SweepProfile SelectedSweepProfile
        {
            get => _selectedSweepProfile;
            set => setValue(ref _selectedSweepProfile, value, nameof(SelectedSweepProfile), nameof(SelectedDamByNumbers));
        }

        /// <summary>
        /// The numbers the selected cross-section is made from.
        /// </summary>
        [XmlIgnore]
        public DamCrossSectionByNumbers SelectedDamByNumbers => SelectedSweepProfile?.Tag as DamCrossSectionByNumbers;

        /// <summary>
        /// Adds a cross-section made from the selected one's numbers (or the default ones), at the
        /// middle of the longest stretch of the outline without one.
        /// </summary>
        public SweepProfile AddSweepProfile()
        {
            var numbers = SelectedDamByNumbers?.Clone() ?? new DamCrossSectionByNumbers();
            numbers.ManuallyUpdatedProfile = false;
            numbers.EditSweepProfileNodesDirectly = false;
            var profile = new SweepProfile { Name = "Profile " + (SweepLine.Profiles.Count + 1), Tag = numbers };
            numbers.ApplyTo(profile);
            followNumbers(profile, numbers);
            profile.Distance = distanceForNewProfile();
            SweepLine.Profiles.Add(profile);
            return profile;
        }

        private static void followNumbers(SweepProfile profile, DamCrossSectionByNumbers numbers)
        {
            numbers.PropertyChanged += (s, e) =>
            {
                // Numbers changed, or a hand-edited profile reset: the profile follows the numbers.
                if (e.PropertyName != nameof(DamCrossSectionByNumbers.EditSweepProfileNodesDirectly) && !numbers.ManuallyUpdatedProfile)
                    numbers.ApplyTo(profile);
            };
        }

        private double distanceForNewProfile()
        {
            var ring = GetPolygonPoints(0);
            if (ring.Count < 2 || SweepLine.Profiles.Count == 0)
                return 0;
            ring.Add(ring[0]);
            double length = ring.Length();
            var distances = SweepLine.Profiles.Select(p => Math.Max(0, Math.Min(length, p.Distance))).OrderBy(d => d).ToList();
            // The gap after the last one runs round to the first.
            double bestStart = distances[distances.Count - 1], bestGap = length - bestStart + distances[0];
            for (int i = 0; i < distances.Count - 1; i++)
            {
                if (distances[i + 1] - distances[i] > bestGap)
                {
                    bestGap = distances[i + 1] - distances[i];
                    bestStart = distances[i];
                }
            }
            return (bestStart + bestGap / 2) % length;
        }

        /// <summary>
        /// The guide lines of the design (see SweepLine.GetGuidelines): (closed, path).
        /// </summary>
        public List<ValueTuple<bool, List<Point>>> GetGuideLinePaths()
        {
            return SweepLine.GetGuidelines().Select(g => (g.IsClosed, g.Path)).ToList();
        }

        /// <summary>
        /// The cut/fill balance of the design. A change of its compaction ratio is told as
        /// CompactionRatio, any other change as Balance.
        /// </summary>
        [XmlIgnore]
        public DirtBalancingOptions Balance
        {
            get => _balance;
            set
            {
                if (_balance != null)
                    _balance.PropertyChanged -= balance_PropertyChanged;
                _balance = value ?? new DirtBalancingOptions();
                _balance.PropertyChanged += balance_PropertyChanged;
                OnPropertyChanged(nameof(Balance));
            }
        }

        private void balance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName == nameof(DirtBalancingOptions.CompactionRatio) ? nameof(CompactionRatio) : nameof(Balance));
        }

        public double CompactionRatio => Balance.CompactionRatio;

        /// <summary>
        /// The height (metres) kept clear above the water.
        /// </summary>
        public double FreeBoard
        {
            get => _freeBoard;
            set => setValue(ref _freeBoard, value);
        }

        /// <summary>
        /// A borrow pit dam is only its walls, balanced against the dirt dug for them; otherwise
        /// the dam is dug out to a floor inside the walls.
        /// </summary>
        public bool IsBorrowPitDam
        {
            get => _isBorrowPitDam;
            set => setValue(ref _isBorrowPitDam, value);
        }

        /// <summary>
        /// The bearing (degrees) the floor falls towards.
        /// </summary>
        public double DamBottomHeading
        {
            get => _damBottomHeading;
            set => setValue(ref _damBottomHeading, value);
        }

        /// <summary>
        /// The fall of the floor along its heading, in percent.
        /// </summary>
        public double DamBottomSlope
        {
            get => _damBottomSlope;
            set => setValue(ref _damBottomSlope, value);
        }

        /// <summary>
        /// The fall of the floor across its heading towards the middle, in percent.
        /// </summary>
        public double DamBottomCrossSlope
        {
            get => _damBottomCrossSlope;
            set => setValue(ref _damBottomCrossSlope, value);
        }

        public double DamBottomHeight
        {
            get => _damBottomHeight;
            set => setValue(ref _damBottomHeight, value);
        }

        #endregion

        #region Results

        [XmlIgnore]
        public string EarthWorks
        {
            get => _earthWorks;
            set => setValue(ref _earthWorks, value);
        }

        [XmlIgnore]
        public string CenterlineStats
        {
            get => _centerlineStats;
            set => setValue(ref _centerlineStats, value);
        }

        [XmlIgnore]
        public string AnalysisInfo
        {
            get => _analysisInfo;
            set => setValue(ref _analysisInfo, value);
        }

        /// <summary>
        /// The chart of the water held against its depth.
        /// </summary>
        [XmlIgnore]
        public PlotModel WaterFillModel
        {
            get => _waterFillModel;
            set => setValue(ref _waterFillModel, value);
        }

        [XmlIgnore]
        public bool IsUpdatingWater
        {
            get => _isUpdatingWater;
            set => setValue(ref _isUpdatingWater, value);
        }

        #endregion

        #region Update state

        [XmlIgnore]
        public bool AutoUpdateChanges
        {
            get => _autoUpdateChanges;
            set => setValue(ref _autoUpdateChanges, value);
        }

        [XmlIgnore]
        public bool RequiresUpdate
        {
            get => _requiresUpdate;
            set => setValue(ref _requiresUpdate, value);
        }

        [XmlIgnore]
        public bool IsApplyingUpdates
        {
            get => _isApplyingUpdates;
            set => setValue(ref _isApplyingUpdates, value);
        }

        public bool HasBeenApplied
        {
            get => _hasBeenApplied;
            set => setValue(ref _hasBeenApplied, value);
        }

        public bool ShowCutFillSurface
        {
            get => _showCutFillSurface;
            set => setValue(ref _showCutFillSurface, value);
        }

        #endregion

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Dam" : $"Dam \"{DisplayName}\"";
    }
}
