using System;
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// How a design surface is shifted up or down against the surface it replaces. Either a fixed
    /// vertical shift, or a volumetric balance: the shift at which the compacted fill minus the cut
    /// (divided by the compaction ratio) equals the chosen import (positive) or export (negative),
    /// or zero when only the compaction ratio is chosen. Volumes are cubic metres, the fill counted
    /// compacted and the cut uncompacted, as in the cut/fill statistics. The values (not the choices)
    /// are remembered by CacheUtil.
    /// </summary>
    public class DirtBalancingOptions : NotifyPropertyChanged, ICacheable
    {
        private static readonly string[] _derived = { nameof(CompactionRatioEffective), nameof(ImportExportCubicMetersEffective), nameof(VerticalShiftMetersEffective), nameof(IsVolumetric), nameof(AnythingSelected) };

        private double _compactionRatio = 1.0;
        private double _importCubicMeters;
        private double _exportCubicMeters;
        private double _verticalShiftMeters;
        private bool _isCompactionRatioSelected;
        private bool _isImportSelected;
        private bool _isExportSelected;
        private bool _isVerticalShiftSelected;
        private bool _compactionShown = true;
        private bool _showDepthOffset;
        private bool _showVerticalShift = true;

        public DirtBalancingOptions()
        {
        }

        public DirtBalancingOptions(DirtBalancing compactionMode, bool showDepthOffset, bool showVerticalShift)
        {
            CompactionMode = compactionMode;
            _showDepthOffset = showDepthOffset;
            _showVerticalShift = showVerticalShift;
            _isCompactionRatioSelected = compactionMode == DirtBalancing.ForceCompactionRatioUncheckCompactionShown;
        }

        public DirtBalancing CompactionMode { get; }

        /// <summary>False when the compaction ratio is forced on.</summary>
        public bool IsCompactionRatioEditable => CompactionMode == DirtBalancing.EnableCompactionRatioUncheckCompactionShown;

        /// <summary>Uncompacted cut per unit of compacted fill; above 0.</summary>
        [Cache(1.0)]
        public double CompactionRatio
        {
            get => _compactionRatio;
            set
            {
                if (!(value > 0) || double.IsInfinity(value))
                    throw new ArgumentOutOfRangeException(nameof(CompactionRatio), value, "The compaction ratio must be above 0.");
                setValue(ref _compactionRatio, value, nameof(CompactionRatio), _derived);
            }
        }

        [Cache(0.0)]
        public double ImportCubicMeters
        {
            get => _importCubicMeters;
            set => setValue(ref _importCubicMeters, value, nameof(ImportCubicMeters), _derived);
        }

        [Cache(0.0)]
        public double ExportCubicMeters
        {
            get => _exportCubicMeters;
            set => setValue(ref _exportCubicMeters, value, nameof(ExportCubicMeters), _derived);
        }

        [Cache(0.0)]
        public double VerticalShiftMeters
        {
            get => _verticalShiftMeters;
            set => setValue(ref _verticalShiftMeters, value, nameof(VerticalShiftMeters), _derived);
        }

        /// <summary>Can't be unticked while forced and shown.</summary>
        public bool IsCompactionRatioSelected
        {
            get => _isCompactionRatioSelected;
            set
            {
                if (!value && !IsCompactionRatioEditable && CompactionShown)
                    value = true;
                setValue(ref _isCompactionRatioSelected, value, nameof(IsCompactionRatioSelected), _derived);
            }
        }

        /// <summary>Excludes export and vertical shift.</summary>
        public bool IsImportSelected
        {
            get => _isImportSelected;
            set
            {
                if (setValue(ref _isImportSelected, value, nameof(IsImportSelected), _derived) && value)
                {
                    IsExportSelected = false;
                    IsVerticalShiftSelected = false;
                }
            }
        }

        /// <summary>Excludes import and vertical shift.</summary>
        public bool IsExportSelected
        {
            get => _isExportSelected;
            set
            {
                if (setValue(ref _isExportSelected, value, nameof(IsExportSelected), _derived) && value)
                {
                    IsImportSelected = false;
                    IsVerticalShiftSelected = false;
                }
            }
        }

        /// <summary>Excludes import and export.</summary>
        public bool IsVerticalShiftSelected
        {
            get => _isVerticalShiftSelected;
            set
            {
                if (setValue(ref _isVerticalShiftSelected, value, nameof(IsVerticalShiftSelected), _derived) && value)
                {
                    IsImportSelected = false;
                    IsExportSelected = false;
                }
            }
        }

        /// <summary>Hiding the compaction ratio unticks it; showing a forced one ticks it again.</summary>
        public bool CompactionShown
        {
            get => _compactionShown;
            set
            {
                if (!setValue(ref _compactionShown, value))
                    return;
                if (!value)
                    IsCompactionRatioSelected = false;
                else if (!IsCompactionRatioEditable)
                    IsCompactionRatioSelected = true;
            }
        }

        /// <summary>Whether the vertical shift is offered as a depth offset.</summary>
        public bool ShowDepthOffset
        {
            get => _showDepthOffset;
            set => setValue(ref _showDepthOffset, value);
        }

        /// <summary>Whether the vertical shift is offered as such.</summary>
        public bool ShowVerticalShift
        {
            get => _showVerticalShift;
            set => setValue(ref _showVerticalShift, value);
        }

        /// <summary>The compaction ratio when ticked, otherwise null (no compaction).</summary>
        public double? CompactionRatioEffective => IsCompactionRatioSelected ? CompactionRatio : (double?)null;

        /// <summary>The import (positive) or export (negative) when one is ticked, otherwise null.</summary>
        public double? ImportExportCubicMetersEffective => IsImportSelected ? ImportCubicMeters : IsExportSelected ? -ExportCubicMeters : (double?)null;

        /// <summary>The vertical shift when ticked, otherwise null.</summary>
        public double? VerticalShiftMetersEffective => IsVerticalShiftSelected ? VerticalShiftMeters : (double?)null;

        /// <summary>True when balancing solves for volumes rather than applying a fixed shift.</summary>
        public bool IsVolumetric => !IsVerticalShiftSelected && (IsCompactionRatioSelected || IsImportSelected || IsExportSelected);

        public bool AnythingSelected => IsCompactionRatioSelected || IsImportSelected || IsExportSelected || IsVerticalShiftSelected;

        /// <summary>
        /// Shifts designGrid in place against the original layer's grid (same size, the layer's null
        /// value and pixel size) and returns it.
        /// </summary>
        public double[,] BalanceGrid(SerializableGridLayer original, ref double[,] designGrid)
        {
            return BalanceGrid(original.Grid, ref designGrid, original.NullValue, original.PixelSize);
        }

        /// <summary>
        /// Shifts every non-null cell of designGrid by the vertical shift, or by the shift that meets
        /// the volumetric target, and returns designGrid. Volumes count the cells where both grids hold
        /// a value, each pixelSize squared in area. With nothing chosen, or no cell in common, the grid
        /// is left as it is.
        /// </summary>
        public double[,] BalanceGrid(double[,] originalGrid, ref double[,] designGrid, double nullValue, double pixelSize)
        {
            if (originalGrid.GetLength(0) != designGrid.GetLength(0) || originalGrid.GetLength(1) != designGrid.GetLength(1))
                throw new ArgumentException("The design grid must be the size of the original grid.", nameof(designGrid));

            double shift;
            if (IsVerticalShiftSelected)
            {
                shift = VerticalShiftMeters;
            }
            else if (IsVolumetric)
            {
                var shiftForVolume = volumetricShift(originalGrid, designGrid, nullValue, pixelSize * pixelSize,
                                                     ImportExportCubicMetersEffective ?? 0, CompactionRatioEffective ?? 1);
                if (shiftForVolume == null)
                    return designGrid;
                shift = shiftForVolume.Value;
            }
            else
            {
                return designGrid;
            }

            for (var row = 0; row < designGrid.GetLength(0); row++)
            {
                for (var col = 0; col < designGrid.GetLength(1); col++)
                {
                    if (designGrid[row, col] != nullValue)
                        designGrid[row, col] += shift;
                }
            }

            return designGrid;
        }

        /// <summary>
        /// Solves fill(s) - cut(s) / ratio = target for the shift s. A cell whose original lies d above
        /// the design is cut by d - s while s &lt; d and filled by s - d after, so the balance grows
        /// piecewise linearly with s: with the d sorted, the segment holding the root is found and the
        /// root solved exactly. Null when no cell holds values in both grids.
        /// </summary>
        private static double? volumetricShift(double[,] originalGrid, double[,] designGrid, double nullValue, double cellArea, double target, double ratio)
        {
            var depths = new List<double>();
            for (var row = 0; row < designGrid.GetLength(0); row++)
            {
                for (var col = 0; col < designGrid.GetLength(1); col++)
                {
                    var original = originalGrid[row, col];
                    var design = designGrid[row, col];
                    if (original != nullValue && design != nullValue && double.IsFinite(original) && double.IsFinite(design))
                        depths.Add(original - design);
                }
            }

            var n = depths.Count;
            if (n == 0)
                return null;

            depths.Sort();
            var total = 0.0;
            foreach (var d in depths)
                total += d;

            var perCell = target / cellArea;
            // With the first k depths filled, balance(s) / cellArea = (k s - below) - ((total - below) - (n - k) s) / ratio.
            var k = 0;
            var below = 0.0;
            while (k < n && (k * depths[k] - below) - ((total - below) - (n - k) * depths[k]) / ratio < perCell)
            {
                below += depths[k];
                k++;
            }

            return (perCell + below + (total - below) / ratio) / (k + (n - k) / ratio);
        }

        /// <summary>Copies the values, not the choices.</summary>
        public void CopyOnlyValuesTo(DirtBalancingOptions target)
        {
            target.CompactionRatio = CompactionRatio;
            target.ImportCubicMeters = ImportCubicMeters;
            target.ExportCubicMeters = ExportCubicMeters;
            target.VerticalShiftMeters = VerticalShiftMeters;
        }

        /// <summary>Copies the values and the choices.</summary>
        public void CopyTo(DirtBalancingOptions target)
        {
            CopyOnlyValuesTo(target);
            target.IsImportSelected = false;
            target.IsExportSelected = false;
            target.IsVerticalShiftSelected = false;
            target.IsImportSelected = IsImportSelected;
            target.IsExportSelected = IsExportSelected;
            target.IsVerticalShiftSelected = IsVerticalShiftSelected;
            target.IsCompactionRatioSelected = IsCompactionRatioSelected;
        }

        /// <summary>A copy with the same mode, display options, values and choices.</summary>
        public DirtBalancingOptions Clone()
        {
            var clone = new DirtBalancingOptions(CompactionMode, ShowDepthOffset, ShowVerticalShift) { CompactionShown = CompactionShown };
            CopyTo(clone);
            return clone;
        }

        public void PopulateFromCache()
        {
            CacheUtil.PopulateFromCache(this);
        }

        public void SaveCachableValues()
        {
            CacheUtil.SaveCachableValues(this);
        }
    }
}
