/*
 * Finds and edits automatic drain lines on an elevation raster. CalculateAutoDrains converts the
 * source into BreachedRaster, raises the cells along stop lines, repeatedly fills and carves
 * depressions so that each gets a descending breach path, and adds a distance penalty from the
 * preferred exit point. It then follows steepest descent from each large enough depression to the
 * raster boundary and gathers those paths into the AutoDrainTree held in Tree. Drain lines come
 * from Tree by pruning short leaves and smoothing, and refreshDrains pushes them out through
 * DrainsUpdated whenever the tree or the smoothing changes. Interactive dragging runs
 * StartMovingDrains, then TryStartMovingLine, MouseMove and TryFinishMovingLine, and ends with
 * StopMovingDrains, which keeps the edits or rolls back to a snapshot; these steps read
 * BreachedRaster, which BreachRaster sets.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TwoDTree.Double;
using static NGettext.Wpf.Translation;

namespace SurfaceLib.Models
{
    /// <summary>
    /// Settings properties go through setValue so that bound views are notified. Members marked
    /// XmlIgnore, the event and the working rasters are left out of XML serialization, and
    /// StopLines reaches XML only through StopLinesSurrogate.
    /// </summary>
    [Serializable]
    public class AutoDrains : NotifyPropertyChanged, ICacheable
    {
        /// <summary>
        /// One carved depression: the grid path from the depression bottom out past its outlet,
        /// plus the depression's size, which GetDrainPaths uses to discard small depressions.
        /// </summary>
        public class Breach<T> where T : struct, IComparable
        {
            /// <summary>
            /// Number of cells in the depression clump; GetDrainPaths compares it against
            /// MinDrainArea expressed in cells.
            /// </summary>
            public int ClumpPixels
            {
                get; set;
            }
            /// <summary>
            /// Fill volume of the clump in cubic metres, summed from fill depth times cell area
            /// when the breach is built.
            /// </summary>
            public double ClumpVolume
            {
                get;
                set;
            }
            /// <summary>
            /// Grid path that starts at the lowest point reached inside the clump; GetDrainPaths
            /// starts its downhill flow from the first point.
            /// </summary>
            public List<Point<T>> Line
            {
                get;
                set;
            }
        }

        private double _minDrainDistance;
        private double _smoothStrength;
        private double _surfaceSmoothStrength;
        /// <summary>
        /// Cell size handed to the smoothing step when drain lines are exported.
        /// </summary>
        private double _cellSize;
        private double _minDrainArea;
        private double _minDrainVolumeM3;
        /// <summary>
        /// Grid coordinates (column, row) of the preferred exit; when set, weightField penalises
        /// cells by their cell distance from it.
        /// </summary>
        private Point<int> _preferedExitPoint;
        /// <summary>
        /// Height added per grid cell of distance from PreferedExitPoint; weightField rejects
        /// negative values.
        /// </summary>
        private double _preferedExitWeight;
        /// <summary>
        /// Percent slope forced onto cells of equal height along a breach path; the static
        /// BreachDepressions turns it into a height step per cell.
        /// </summary>
        private double _minDrainSlopePercent;
        /// <summary>
        /// When true, BreachDepressions keeps the fill raster and volume from its first pass in
        /// FirstDepressionFillRaster and FirstDepressionFillVolume.
        /// </summary>
        private bool _keepFirstDepressionFillRaster;
        private RasterStore _firstDepressionFillRaster;
        private double _firstDepressionFillVolume;
        /// <summary>
        /// Tree node currently being dragged; null when no drag is in progress.
        /// </summary>
        private AutoDrainTree.Node _movingAutodrainSource;
        private bool _isInMovingAutodrainMode;
        /// <summary>
        /// Grab radius compared against distances in map coordinates: a drain closer than this to
        /// the cursor can be picked or hovered.
        /// </summary>
        private readonly int _maxDistaceFromLineToMoveAutodrains = 10;

        /// <summary>
        /// Lines in map coordinates that drains must not cross; applyNonPassableLines raises every
        /// cell within one cell of them above the raster maximum.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<IEnumerable<Point>> StopLines { get; set; } = new List<IEnumerable<Point>>();

        /// <summary>
        /// Restores the cached settings, then rounds any setting that is still at its default to a
        /// tidy value in the user's chosen units.
        /// </summary>
        public AutoDrains()
        {
            CacheUtil.RestoreFromCache(this);
            if (CacheUtil.IsDefault(this, () => MinDrainDistance))
            {
                //establish nice default for min drain length
                MinDrainDistance = Units.GetNicelyRoundedLengthUnits(MinDrainDistance);
            }
            if (CacheUtil.IsDefault(this, () => MinDrainArea))
            {
                //establish nice default for min drain area
                MinDrainArea = Units.GetNicelyRoundedSmallAreaUnits(MinDrainArea);
            }
            if (CacheUtil.IsDefault(this, () => MinDrainVolumeM3))
            {
                //establish nice default for min drain volume
                MinDrainVolumeM3 = Units.GetNicelyRoundedVolumeUnits(MinDrainVolumeM3);
            }
        }

        /// <summary>
        /// Writes the cell size straight into the field after the default setup, so no change
        /// notification is raised for it.
        /// </summary>
        public AutoDrains(double cellSize) : this()
        {
            _cellSize = cellSize;
        }

        [Cache(10, int.MaxValue)]
        public double MinDrainDistance
        {
            get
            {
                return _minDrainDistance;
            }
            set
            {
                setValue(ref _minDrainDistance, value);
            }
        }

        [Cache(0.6, int.MaxValue)]
        public double SmoothStrength
        {
            get
            {
                return _smoothStrength;
            }
            set
            {
                // When the value really changes, both SmoothStrength and SmoothStrengthPercentage
                // are notified and the current tree is re-smoothed and published at once.
                if (setValue(ref _smoothStrength, value, nameof(this.SmoothStrength), nameof(SmoothStrengthPercentage)))
                {
                    refreshDrains(Tree);
                }
            }
        }

        public double SmoothStrengthPercentage
        {
            get
            {
                // Maps 0.3 to 0% and 0.95 to 100%; the cached default 0.6 shows as (0.3 / 0.65) *
                // 100 ≈ 46.2%.
                return ((SmoothStrength - 0.3) / 0.65) * 100.0;
            }
        }

        [Cache]
        public double SurfaceSmoothStrength
        {
            get
            {
                return _surfaceSmoothStrength;
            }
            set
            {
                setValue(ref _surfaceSmoothStrength, value, nameof(this.SurfaceSmoothStrength), nameof(this.SurfaceSmoothStrengthPercentage));
            }
        }

        public double SurfaceSmoothStrengthPercentage
        {
            get
            {
                // Treats 200 as 100%, so a value of 100 shows as 50%.
                return SurfaceSmoothStrength / 200.0 * 100.0;
            }
        }

        public double CellSize
        {
            get { return _cellSize; }
            set { setValue(ref _cellSize, value); }
        }

        [Cache(50, int.MaxValue)]
        public double MinDrainArea
        {
            get
            {
                return _minDrainArea;
            }
            set
            {
                setValue(ref _minDrainArea, value);
            }
        }

        [Cache(1, int.MaxValue)]
        public double MinDrainVolumeM3
        {
            get
            {
                return _minDrainVolumeM3;
            }
            set
            {
                setValue(ref _minDrainVolumeM3, value);
            }
        }

        public Point<int> PreferedExitPoint
        {
            get { return _preferedExitPoint; }
            set { this.setValue(ref _preferedExitPoint, value); }
        }

        [Cache(1e-3, int.MaxValue)]
        public double PreferedExitWeight
        {
            get { return _preferedExitWeight; }
            set { this.setValue(ref _preferedExitWeight, value); }
        }

        [Cache(0.0005, int.MaxValue)]
        public double MinDrainSlopePercent
        { 
            get
            { return _minDrainSlopePercent; }
            set 
            { this.setValue(ref _minDrainSlopePercent, value); }
        }

        /// <summary>
        /// Not serialized; its cached default is false, so the first fill raster is dropped unless
        /// asked for.
        /// </summary>
        [Cache(false,int.MaxValue),System.Xml.Serialization.XmlIgnore]
        public bool KeepFirstDepressionFillRaster
        {
            get { return _keepFirstDepressionFillRaster; }
            set { this.setValue(ref _keepFirstDepressionFillRaster, value); }
        }

        /// <summary>
        /// Filled raster from the first fill pass, stored only when KeepFirstDepressionFillRaster
        /// is set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RasterStore FirstDepressionFillRaster
        {
            get { return _firstDepressionFillRaster; }
            set { this.setValue(ref _firstDepressionFillRaster, value); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public double FirstDepressionFillVolume
        {
            get { return _firstDepressionFillVolume; }
            set { this.setValue(ref _firstDepressionFillVolume, value); }
        }

        /// <summary>
        /// Working raster set by BreachRaster: stop lines are burned in, depressions are carved,
        /// and CalculateAutoDrains then replaces its grid with the weighted one. All drag editing
        /// reads heights from it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RasterStoreFast BreachedRaster { get; set; }

        /// <summary>
        /// Current drain network. It is replaced by CalculateAutoDrains only when paths were found,
        /// and edited in place while dragging.
        /// </summary>
        public AutoDrainTree Tree { get; set; }

        public override string ToString()
        {
            return ToStringForActivityLog();
        }

        /// <summary>
        /// Three localised lines naming the minimum drain area, the smoothing strength and the
        /// minimum drain length.
        /// </summary>
        public string ToStringForActivityLog()
        {
            return _("Min Drain Area:") + " " + Units.FormatAsChosenLengthUnits(MinDrainArea) + Environment.NewLine +
                _("Smoothing Strength:") + " " + Units.FormatAsChosenLengthUnits(SmoothStrength) + Environment.NewLine + _("Min Drain Length:") + " " + Units.FormatAsChosenLengthUnits(MinDrainDistance);
        }

        /// <summary>
        /// Leaves moving mode and clears the drag state first, so no drag refers to a removed node.
        /// </summary>
        public void Clear()
        {
            IsInMovingAutodrainMode = false;
            MovingAutodrainSource = null;
            MovingAutodrainSourcePoint = null;
            if (Tree?.Roots == null) { return; } //all clear
            // Roots are copied into a list first so the loop does not enumerate Tree.Roots while
            // nodes are removed from the tree.
            foreach (var root in Tree.Roots.ToList())
            {
                Tree.RemoveNode(root);
            }
        }

        /// <summary>
        /// Runs the whole synchronous calculation on the thread pool; the token is passed both to
        /// Task.Run and to the calculation itself.
        /// </summary>
        public async Task<IEnumerable<DrainLine>> CalculateAutoDrainsAsync(RasterStore rasterStoreSource,  IEnumerable<DrainLine> existingDrains, ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                Thread.CurrentThread.Name = "watershed search";
                return this.CalculateAutoDrains(rasterStoreSource, existingDrains,  progressChangedEventHandler, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Main entry point: breach the raster, weight it toward the preferred exit, find downhill
        /// paths into a new tree, then export drain lines. The existing drains are always part of
        /// the result.
        /// </summary>
        public IEnumerable<DrainLine> CalculateAutoDrains(RasterStore rasterStoreSource, IEnumerable<DrainLine> existingDrains, ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default)
        {
            ExceptionHelper.ThrowIfArgNull(rasterStoreSource, nameof(rasterStoreSource));

            // The using scope reports this run with its settings and sizes; counting
            // existingDrains enumerates that sequence once more.
            using (CommonLib.Telemetry.TrackFunction("Autodrains",cancellationToken,
                ("Stoplines",this.StopLines.Count),
                ("Pixel count", rasterStoreSource?.ZStatistics.Count), 
                ("existing drains",existingDrains?.Count()),
                ("MinDrainDistance",this.MinDrainDistance),
                ("SmoothStrength", this.SmoothStrength),
                ("SurfaceSmoothStrength", this.SurfaceSmoothStrength),
                ("CellSize", this.CellSize),
                ("MinDrainArea", this.MinDrainArea),
                ("MinDrainVolumeM3", this.MinDrainVolumeM3)
                ))
            {
                IEnumerable<DrainLine> newDrains = null;
                var breachedPixels = BreachRaster(rasterStoreSource, progressChangedEventHandler, cancellationToken);
                // Handles both a null and an empty result; no tree is built and only the existing
                // drains come back.
                if (breachedPixels?.Any() != true)
                {
                    MessageBoxHelper.ShowNonblocking(_("Not much to do. No depressions could be found"), "");
                }
                else
                {
                    //BreachedRaster is set in breachraster
                    var weightedBreachedRasterGrid = weightField(BreachedRaster);
                    BreachedRaster.Grid = weightedBreachedRasterGrid;

                    var newTree = GetDrainPaths(BreachedRaster, breachedPixels.ToList(), progressChangedEventHandler, cancellationToken);
                    // When every breach is filtered out as too small, Tree keeps its previous
                    // value.
                    if(!newTree.Roots.Any())
                    {
                        MessageBoxHelper.ShowNonblocking(_("Not much to do. No sufficiently large depressions could be found"), "");
                    }
                    else
                    {
                        this.Tree = newTree;

                        //now that the tree is created, use our tree to generate autodrainlines
                        newDrains = GetDrainLines();
                    }
                }
                // Union drops duplicate drains between the existing and new sets; when nothing new
                // was found, the existing drains come back alone.
                return (existingDrains ?? Enumerable.Empty<DrainLine>()).Union(newDrains ?? Enumerable.Empty<DrainLine>());
            }
        }

        /// <summary>
        /// Order matters: stop lines are burned into the raster before breaching, so no carved path
        /// runs through them. BreachedRaster is set only after breaching completes.
        /// </summary>
        public List<Breach<int>> BreachRaster(RasterStore sourceRaster, ProgressChangedEventHandler progressChangedEventHandler, CancellationToken cancellationToken)
        {
            RasterStoreFast breachedRaster = sourceRaster.ToFastRaster();

            this.applyNonPassableLines(breachedRaster, StopLines);

            //1) breach points , "breached raster"

            var breachedPixels = this.BreachDepressions(breachedRaster, progressChangedEventHandler, cancellationToken);

            this.BreachedRaster = breachedRaster;

            return breachedPixels;
        }

        //apply element of nonpassable lines to given raster
        private void applyNonPassableLines(RasterStoreFast breachedRaster, IEnumerable<IEnumerable<Point>> nonPassableLines)
        {
            // Only lines with at least two points are used, each converted from map coordinates to
            // grid points.
            var nonPassableGridpointLines = nonPassableLines.Where(line => line.Skip(1).Any()).Select(line => line.Select(point => RasterMorphs.UTM2GridPoint_Obsolete(breachedRaster, point).ToPoint()));
            var nullValue = breachedRaster.NullValue;
            // One above the raster maximum, so a marked cell is higher than every cell of the
            // surface and downhill paths go around it.
            var maxValue = breachedRaster.ZStatistics.Maximum + 1;
            for (var x = 0; x < breachedRaster.ColumnCount; x++)
            {
                Parallel.For(0, breachedRaster.RowCount, y =>
                {
                    foreach (var line in nonPassableGridpointLines)
                    {
                        // A cell is raised when its centre lies less than one cell from the stop
                        // line.
                        if (line.DistanceToLine(new Point(x, y)) < 1)
                        {
                            breachedRaster[x, y] = maxValue;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs the static breaching with this instance's slope and weighting, then stores the
        /// first fill results if they were requested.
        /// </summary>
        public List<Breach<int>> BreachDepressions(RasterStoreFast raster, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default)
        {
            List<Breach<int>> retval = BreachDepressions(
                raster,
                this.MinDrainSlopePercent,
                out var firstDepressionFillRaster,
                out var firstDepressionFillVolume,
                this.KeepFirstDepressionFillRaster,
                (r) =>
                {
                    return weightField(r);
                },
                reportProgress, cancellationToken);

            if (this.KeepFirstDepressionFillRaster)
            {
                this.FirstDepressionFillRaster = firstDepressionFillRaster;
                this.FirstDepressionFillVolume = firstDepressionFillVolume;
            }

            return retval;
        }

        /// <summary>
        /// Repeats fill, find depressions, breach until the clump search reports a message instead
        /// of clumps. For each depression it carves a strictly descending path from the clump
        /// bottom through its outlet, changing raster heights in place, and returns one Breach per
        /// depression.
        /// </summary>
        public static List<Breach<int>> BreachDepressions(
            RasterStoreFast raster,
            double MinDrainSlopePercent,
            out RasterStoreFast FirstDepressionFillRaster,
            out double FirstDepressionFillVolume,
            bool KeepFirstDepressionFillRaster = false,
            Func<RasterStoreFast, double[,]> weightField = null,
            ProgressChangedEventHandler reportProgress = null,
            CancellationToken cancellationToken = default)
        {
            // Converts a percent slope to a height drop per cell; for example 0.0005% on a 2 m
            // cell gives 0.0005 * 0.01 * 2 = 0.00001.
            double minDrainSlope = MinDrainSlopePercent * 0.01 * raster.CellWidth;

            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            // Gathers breaches across all passes, so a depression carved in an early pass is kept
            // when later passes find further ones.
            List<Breach<int>> breachPixels = new List<Breach<int>>();
            var rasterStoreSourceNullValue = raster.NullValue;
            if(reportProgress != null)
            {
                reportProgress(null, new ProgressChangedEventArgs(0, _("Starting breaching depressions")));
            }

            raster.EdgesKdTree = null; //this is invalidated by us playing with the raster
            DepressionFiller.RoughenFlats(raster);

            // The loop runs while breakLoop is true; it is set false only when the clump search
            // returns a non-empty message.
            bool breakLoop = true;
            FirstDepressionFillRaster = null;
            FirstDepressionFillVolume = 0;
            var noDepressionsMessage = _("No depressions were found!");
            var eliminateFlatRunClumpsMessage = _("Eliminating flats");
            var findDepressionsClumpMessage = _("Finding depressions");
            var breachingMessage = _("Breaching");
            var depressionsWord = _("depressions");
            while (breakLoop)
            {
                if(reportProgress != null)
                {
                    reportProgress(null, new ProgressChangedEventArgs(0, findDepressionsClumpMessage));
                }
                // Item1 of the result is the filled raster and Item2 the fill volume in cubic
                // metres.
                var fillReturn = DepressionFiller.FillDepressionsReturnFill(raster, reportProgress, cancellationToken);
                var fillRaster = fillReturn.Item1;
                var fillVolumeM3 = fillReturn.Item2;

                // Only the first pass is recorded, since later passes fill a raster that earlier
                // breaches have already changed.
                if (KeepFirstDepressionFillRaster && FirstDepressionFillRaster == null)
                {
                    FirstDepressionFillRaster = fillRaster;
                    FirstDepressionFillVolume = fillVolumeM3;
                }
                // The weighted grid is swapped in only for the clump search and the original grid
                // is put back afterwards, so carving edits the unweighted heights.
                var currentGrid = raster.Grid;
                raster.Grid = weightField == null ? currentGrid : weightField(raster);
                var depressionsClumpsReturn = DepressionFiller.GetDepressionsClumps(raster, fillRaster, reportProgress);
                raster.Grid = currentGrid;

                // No depressions may only mean flats hide them. After flats are eliminated, the
                // fill and clump search are tried once more, against the new fill.
                if(depressionsClumpsReturn.Item1 == noDepressionsMessage)
                {
                    //try eliminating flat run clumps
                    cancellationToken.ThrowIfCancellationRequested();
                    if (reportProgress != null) { reportProgress(null, new ProgressChangedEventArgs(0, eliminateFlatRunClumpsMessage)); }
                    // The second fill and clump search run only when flat clumps were actually
                    // removed; otherwise the no-depressions message ends the loop below.
                    if(DepressionFiller.EliminateFlatRunClumps(raster))
                    {
                        if (reportProgress != null) { reportProgress(null, new ProgressChangedEventArgs(0, findDepressionsClumpMessage)); }
                        fillRaster = DepressionFiller.FillDepressions(raster, reportProgress);
                        currentGrid = raster.Grid;
                        raster.Grid = weightField == null ? currentGrid : weightField(raster);
                        depressionsClumpsReturn = DepressionFiller.GetDepressionsClumps(raster, fillRaster, reportProgress);
                        raster.Grid = currentGrid;
                    }
                }
                var depressionClumpList = depressionsClumpsReturn.Item2;
                // A non-empty message means no clumps are left to breach, so the loop ends and the
                // breaches found so far are returned.
                if (!string.IsNullOrEmpty(depressionsClumpsReturn.Item1))
                {
                    breakLoop = false;
                    continue;
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (reportProgress != null) { reportProgress(null, new ProgressChangedEventArgs(0, breachingMessage + " " + depressionsClumpsReturn.Item2.ClumpMembers.Count.ToString() + " " + depressionsWord + ".")); }
                if (string.IsNullOrEmpty(depressionsClumpsReturn.Item1))
                {
                    currentGrid = raster.Grid;
                    raster.Grid = weightField == null ? currentGrid : weightField(raster);
                    // Outlets are also found on the weighted grid, so among similar outlets the
                    // one nearer the preferred exit tends to be chosen.
                    var depressionOutlets = DepressionFiller.GetDepressionOutlets(raster, fillRaster, depressionClumpList, cancellationToken, reportProgress);
                    raster.Grid = currentGrid;
                    foreach (var depressionClump in depressionOutlets)
                    {
                        // Clump members come as row-major cell indices and are turned into grid
                        // points so they can be compared with neighbour points.
                        var depressionMembers =
                            depressionClumpList.ClumpMembers[depressionClump.Key].Select(
                                c => GridHelpers.GetRowMajorOrderPoint(raster.ColumnCount, raster.RowCount, (uint)c)).ToList();

                        // The outlet location is turned into a grid point, which starts both walks
                        // below.
                        var depressionOutletPoint = GridHelpers.GetGridLocation_Obsolete(raster.Envelope, raster.Grid, depressionClump.Value);

                        // Volume in m³ is the sum over the clump of fill depth per cell, as taken
                        // from the fill raster, times the cell area.
                        double clumpVolume = 0;
                        foreach (var member in depressionMembers)
                        {
                            clumpVolume += (fillRaster[member] - raster[member]) * raster.CellArea;
                        }
                        //Depth First

                        var currentPoint = depressionOutletPoint;
                        // Inward walk: from the outlet, step each time to the lowest neighbour
                        // that is a clump member and no higher than the current cell, recording
                        // the path.
                        var todoPoints = new List<Point<int>> { currentPoint };
                        var didItBreak = true;
                        while (didItBreak)
                        {
                            double lowNeighborValue = raster[currentPoint];
                            Point<int> nextLowPoint = null;
                            foreach (var neighbor in GridHelpers.GetAllNeighbors(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                            {
                                var neighborValue = raster[neighbor];

                                // Using less-or-equal lets the walk cross flat stretches; the
                                // strict lowering below keeps such crossings descending.
                                if (neighborValue <= lowNeighborValue && depressionMembers.Contains(neighbor))
                                {
                                    nextLowPoint = neighbor;
                                    lowNeighborValue = neighborValue;
                                }
                            }
                            didItBreak = nextLowPoint != null;

                            if (didItBreak)
                            {
                                // An equal-height step is lowered by minDrainSlope, so the
                                // finished path keeps falling toward the bottom.
                                if (raster[nextLowPoint] == raster[currentPoint])
                                {
                                    raster[nextLowPoint] -= minDrainSlope;
                                }

                                todoPoints.Add(nextLowPoint);
                                currentPoint = nextLowPoint;
                            }
                        }
                        //red - marks the path to the bottom from the outlet we've identified
                        if (todoPoints.Any())
                        {
                            currentPoint = depressionOutletPoint;
                            var breachingPathFromOutlet = new List<Point<int>> { currentPoint };
                            var outletPointHeight = raster[todoPoints.Last()];
                            var fromOutletDidNotReachMemberClump = true;
                            while (fromOutletDidNotReachMemberClump)
                            {
                                var lowNeighborValueExceptMemberClump = raster[currentPoint];
                                Point<int> nextLowPointExceptMemberClump = null;
                                foreach (var neighborExceptMemberClump in GridHelpers.GetAllNeighbors(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                                {
                                    var neighborValueExceptMemberClump = raster[neighborExceptMemberClump];
                                    // Outward walk: from the outlet, step to the lowest non-member
                                    // neighbour no higher than the current cell, carving equal
                                    // heights the same way.
                                    if (neighborValueExceptMemberClump <= lowNeighborValueExceptMemberClump && !depressionMembers.Contains(neighborExceptMemberClump))
                                    {
                                        nextLowPointExceptMemberClump = neighborExceptMemberClump;
                                        lowNeighborValueExceptMemberClump = neighborValueExceptMemberClump;
                                    }
                                }
                                fromOutletDidNotReachMemberClump = nextLowPointExceptMemberClump != null;

                                if (fromOutletDidNotReachMemberClump)
                                {
                                    breachingPathFromOutlet.Add(nextLowPointExceptMemberClump);

                                    if (raster[nextLowPointExceptMemberClump] == raster[currentPoint])
                                    {
                                        raster[nextLowPointExceptMemberClump] -= minDrainSlope;
                                    }
                                    // Stops once the path has reached ground lower than the clump
                                    // bottom, where water can leave. Example: bottom 5.0, outward
                                    // cells 5.3, 5.1, 4.9 stop after 4.9 is added.
                                    if (outletPointHeight > lowNeighborValueExceptMemberClump){
                                        break;
                                    }
                                    currentPoint = nextLowPointExceptMemberClump;
                                }
                            }

                            // After reversal the inward path runs from the clump bottom up to the
                            // outlet; Union then appends the outward path, keeping the shared
                            // outlet point once.
                            todoPoints.Reverse();
                            var combinedPaths = todoPoints.Union(breachingPathFromOutlet).ToList();
                            // Removes back-and-forth and corner cells so the path is a tighter
                            // chain of neighbouring cells before the heights are rewritten.
                            SimplifyLTurns(combinedPaths);

                            var startOfPathZ = raster[combinedPaths[0]];
                            var endOfPathZ = raster[combinedPaths[combinedPaths.Count - 1]];
                            // Makes the end lower than the start so the slope is never zero; equal
                            // ends of 10.0 become 10.0 and 9.99.
                            if (endOfPathZ >= startOfPathZ)
                            {
                                endOfPathZ = startOfPathZ - 0.01;
                            }
                            // Spreads the drop evenly over the segments. Example: start 10.0, end
                            // 9.0, five points give a step of 0.25, so points two to five get
                            // 9.75, 9.5, 9.25 and 9.0.
                            var segLength = ((startOfPathZ - endOfPathZ) / (combinedPaths.Count - 1));
                            var curZ = startOfPathZ;

                            foreach (var currentZpoint in combinedPaths.Skip(1))
                            {
                                curZ -= segLength;
                                raster[currentZpoint] = curZ;
                            }

                            // ClumpPixels and ClumpVolume are measured before carving changed the
                            // heights, since the volume was summed earlier.
                            breachPixels.Add(new Breach<int>
                            {
                                Line = combinedPaths.Distinct().ToList(),
                                ClumpVolume = clumpVolume,
                                ClumpPixels = depressionMembers.Count,
                            });
                        }
                    }
                }
            }
            if (reportProgress != null) { reportProgress(null, new ProgressChangedEventArgs(100, _("Done"))); }

            return breachPixels;
        }

        /// <summary>
        /// Returns a new grid, never the input: a plain clone when there is no preferred exit,
        /// otherwise each height plus PreferedExitWeight times its cell distance to the exit.
        /// Example: weight 0.001 and 300 cells away adds 0.3. Null cells keep the null value.
        /// </summary>
        private double[,] weightField(RasterStoreFast rasterstoreSource)
        {
            if (PreferedExitPoint == null)
                return GridHelpers.CloneGrid(rasterstoreSource.Grid);

            // Negative weights are refused, so cells near the preferred exit are never pushed
            // above farther ones.
            if(PreferedExitWeight < 0)
            {
                throw new NotSupportedException(_("Unable to use a") + " PreferedExitWeight " + _("of less than 0"));
            }

            // Indexed [column, row], the same layout as the raster grid.
            double[,] output = new double[rasterstoreSource.ColumnCount, rasterstoreSource.RowCount];
            Parallel.For(0, rasterstoreSource.ColumnCount, (x) =>
            {
                for (int y = 0; y < rasterstoreSource.RowCount; y++)
                {
                    var val = rasterstoreSource.Grid[x, y];
                    if (val == rasterstoreSource.NullValue)
                        output[x, y] = rasterstoreSource.NullValue;
                    else
                        output[x, y] = val + (PreferedExitWeight * Math.Abs((PreferedExitPoint.ToPoint() - new Point(x, y)).Length));
                }
            });

            return output;
        }

        /// <summary>
        /// For each clump, drain to lowest adjacent neighbor until we reach edge or middle of another depression clump
        /// </summary>
        public AutoDrainTree GetDrainPaths(RasterStoreFast raster, IEnumerable<Breach<int>> linesAndClumpAreas, ProgressChangedEventHandler ReportProgress = null, CancellationToken cancellationToken = default)
        {
            var numRows = raster.Grid.GetLength(1);
            var numCols = raster.Grid.GetLength(0);
            var nullValue = raster.NullValue;

            // Converts area to a cell count, rounding up. Example: 50 m² on 4 m² cells is 12.5,
            // giving 13, and the filter then needs at least 14 cells.
            int minClumpPixels = (int)Math.Ceiling(MinDrainArea / raster.CellArea);
            if (ReportProgress != null)
            { ReportProgress(null, new ProgressChangedEventArgs(0, _("Starting watershed search"))); }

            var newTree = new AutoDrainTree();

            // A breach is kept only if both its cell count and its volume strictly exceed the
            // limits and it has a non-empty path.
            var breaches = linesAndClumpAreas.Where(c => c.ClumpPixels > minClumpPixels &&
                                                             c.ClumpVolume > this.MinDrainVolumeM3 &&
                                                             (c.Line?.Any() ?? false) == true).ToList();

            //parallel do it

            var paths = new List<List<Point<int>>>();
            var po = new ParallelOptions();
            po.CancellationToken = cancellationToken;
            // Paths are followed in parallel, so the order of paths depends on thread timing; the
            // shared list is guarded by a lock.
            Parallel.ForEach(breaches, po, (clump) =>
            {
                // Starts at the clump bottom, because Line begins at the lowest point of the
                // inward walk.
                var startingPoint = clump.Line.First();

                // A null result means the flow ran into its own path, and that depression then
                // adds no drain.
                var linePoints = FlowDownhillToEdge(raster, startingPoint);
                if (linePoints != null)
                {
                    
                    lock (paths)
                    {
                        paths.Add(linePoints);
                    }
                    
                }

                po.CancellationToken.ThrowIfCancellationRequested();
            });

            // Builds the tree from all paths at once, after the parallel loop has finished.
            newTree.InsertMany(paths, raster, ReportProgress, cancellationToken);

            // Short leaves are pruned here as well as again when drain lines are exported.
            newTree = MinDistanceFilter(newTree, MinDrainDistance);
            if (ReportProgress != null)
            { ReportProgress(null, new ProgressChangedEventArgs(100, _("Done"))); }
            return newTree;
        }

        /// <summary>
        /// Follows the lowest neighbour like TryFlowDownhillToEdge, but stops early on reaching the
        /// first point of any tree node and then continues along that node's full path to its end.
        /// Returns null when the path loops back on itself.
        /// </summary>
        private static List<Point<int>> drainToEdge(RasterStoreFast raster, AutoDrainTree tree, Point<int> currentPoint)
        {
            // The node list is taken once, so nodes added during this walk are not joined.
            var nodes = tree.Traverse().ToList();

            List<Point<int>> linePoints = new List<Point<int>>() { currentPoint };
            bool reachedPreviousPoint = false;
            while (true)
            {
                var existingNode = nodes.FirstOrDefault(t => t.GridPoints.FirstOrDefault() == currentPoint);
                if (existingNode != null)
                {
                    // The node's first point equals the current point, so it is skipped to avoid a
                    // duplicate.
                    linePoints.AddRange(existingNode.FullGridPoints.Skip(1));
                    break;
                }

                // Reaching the grid boundary ends the drain, as in TryFlowDownhillToEdge.
                if (GridHelpers.IsOnGridBoundary(raster.Grid, raster.Grid.GetLength(0), raster.Grid.GetLength(1), currentPoint.X, currentPoint.Y, raster.NullValue))
                {
                    break;
                }

                var lowAdjacentNeighbor = GridHelpers.GetLowestNeighbor(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount);

                // A lowest neighbour already on the path means the flow would cycle, so the walk
                // stops and null is returned.
                if (linePoints.Contains(lowAdjacentNeighbor))
                {
                    reachedPreviousPoint = true;
                    break; //weird edge cases where pit "over-leaps" an edge?
                }

                // A cell without any usable neighbour cannot drain anywhere, so an error is
                // raised.
                if (lowAdjacentNeighbor == null)
                {
                    throw new ExceptionTelemetryIgnored(_("Couldn't create drain to the edge of the map. We'd like to know how you outsmarted our algorithm! Could you please send a report."));
                }
                currentPoint = lowAdjacentNeighbor;
                linePoints.Add(currentPoint);
            }

            // Corners are simplified before returning, as for the breach paths.
            SimplifyLTurns(linePoints);
            if (!reachedPreviousPoint)
                return linePoints;
            else
                return null;
        }

        /// <summary>
        /// Returns the downhill path, or null when the flow would revisit one of its own cells.
        /// </summary>
        public static List<Point<int>> FlowDownhillToEdge(RasterStoreFast raster, Point<int> currentPoint)
        {
            var (list, add) = TryFlowDownhillToEdge(raster, currentPoint);
            return add ? list : null;
        }

        /// <summary>
        /// Steps to the lowest neighbour until the current cell counts as a grid boundary. The path
        /// always starts with currentPoint; add is false when a step would return to a visited
        /// cell.
        /// </summary>
        public static (List<Point<int>>, bool add) TryFlowDownhillToEdge(RasterStoreFast raster, Point<int> currentPoint)
        {
            List<Point<int>> linePoints = new List<Point<int>>() { currentPoint };
            bool add = true;
            // A start that is already on the boundary gives a one-point path with add true.
            while (!GridHelpers.IsOnGridBoundary(raster.Grid, raster.Grid.GetLength(0), raster.Grid.GetLength(1), currentPoint.X, currentPoint.Y, raster.NullValue))
            {
                var lowAdjacentNeighbor = GridHelpers.GetLowestNeighbor(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount);

                if (linePoints.Contains(lowAdjacentNeighbor))
                {
                    add = false;
                    break; //weird edge cases where pit "over-leaps" an edge?
                }

                if (lowAdjacentNeighbor == null)
                {
                    throw new ExceptionTelemetryIgnored(_("Couldn't create drain to the edge of the map. We'd like to know how you outsmarted our algorithm! Could you please send a report."));
                }

                currentPoint = lowAdjacentNeighbor; //done now do it again
                linePoints.Add(currentPoint);
            }
            return (linePoints, add);
        }

        /// <summary>
        /// Returns a pruned copy: the shortest leaf with length at or under minPathDistance is
        /// removed again and again. Example with a limit of 10 and leaves of lengths 4, 8 and 15: 4
        /// goes first, then 8.
        /// </summary>
        public static AutoDrainTree MinDistanceFilter(AutoDrainTree autoDrainTree, double minPathDistance)
        {
            // A limit of zero or less disables pruning and returns the same tree object, not a
            // copy.
            if (minPathDistance <= 0)
                return autoDrainTree;

            // Pruning works on a clone, so the caller's tree keeps its short leaves.
            var output = autoDrainTree.Clone(-1.0);

            var smallTerminatingNodes = output.GetLeafNodes().OrderBy(d => d.DrainLineLength).Where(d => d.DrainLineLength <= minPathDistance);

            // Any and First rerun the OrderBy and Where query on each pass; the loop ends once no
            // leaf at or under the limit remains in it.
            while (smallTerminatingNodes.Any())
            {
                output.RemoveNode(smallTerminatingNodes.First());
            }

            return output;
        }

        /// <summary>
        /// Snapshot taken by StartMovingDrains and restored by StopMovingDrains when changes are
        /// discarded.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        internal AutoDrainTree unmodifiedTree
        {
            get;
            set;
        }

        /// <summary>
        /// Only StartMovingDrains, StopMovingDrains and Clear switch this, through the private
        /// setter.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsInMovingAutodrainMode
        {
            get
            {
                return _isInMovingAutodrainMode;
            }
            private set
            {
                setValue(ref _isInMovingAutodrainMode, value);
            }
        }

        /// <summary>
        /// Assigning a node checks that exactly one node in Tree starts at the node's first point;
        /// otherwise the problem is logged and the drag point cleared, but the node is still
        /// stored. A non-null value needs Tree to be set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public AutoDrainTree.Node MovingAutodrainSource
        {
            get { return _movingAutodrainSource; }
            set
            {
                if (value is not null)
                {
                    var matchingNodes = this.Tree.Traverse().Where(n => n.GridPoints.FirstOrDefault() == value.GridPoints.First());
                    if((matchingNodes.Count()!= 1))
                    {
                        Telemetry.Error("Somehow an autodrain tree had matching nodes. Investigate!",("Matching nodes",matchingNodes.Count()));
                        this.MovingAutodrainSourcePoint = null;
                    }
                }
                _movingAutodrainSource = value; 
            }
        }

        /// <summary>
        /// Grid point on the dragged node's path where the drag takes hold; the dragged line is
        /// rebuilt from here.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Point<int> MovingAutodrainSourcePoint
        { get; set; }

        public delegate void DrainsUpdatedEventHandler(IEnumerable<DrainLine> newDrainup);

        /// <summary>
        /// Not serialized, so subscribers are not written with the object.
        /// </summary>
        [field: NonSerialized]
        public event DrainsUpdatedEventHandler DrainsUpdated;


        [System.Xml.Serialization.XmlArray]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<List<Point>> StopLinesSurrogate
        {
            get
            { return StopLines.Select(line => line.ToList()).ToList(); }
            set
            { this.StopLines.AddRange(value); }
        }

        /// <summary>
        /// Takes a snapshot of the tree before any edit so StopMovingDrains can roll back.
        /// </summary>
        public void StartMovingDrains()
        {
            if (Tree == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Odd. There's no autodrains to move"), "");
                return;
            }
            unmodifiedTree = Tree.Clone();
            IsInMovingAutodrainMode = true;
        }

        /// <summary>
        /// Clears the drag state first, then either keeps the edited tree or restores the snapshot
        /// and republishes it; the snapshot is dropped either way.
        /// </summary>
        public void StopMovingDrains(bool saveChanges)
        {
            this.MovingAutodrainSource = null;
            this.MovingAutodrainSourcePoint = null;
            IsInMovingAutodrainMode = false;
            // Restoring puts back the tree as it was at StartMovingDrains; a null snapshot leaves
            // Tree null and nothing is published.
            if(!saveChanges)
            {
                this.Tree = unmodifiedTree;
                if (this.Tree is not null)
                    this.refreshDrains(this.Tree);
            }
            //else do nothing, let's keep those changes
            unmodifiedTree = null;
        }

        //Returns the new gridpoint, otherwise original
        public Point<int> MoveSource(Point<int> originalGridPoint, Point<int> newGridPoint)
        {
            // Outside moving mode the request is ignored and the original point comes back
            // unchanged.
            if (!IsInMovingAutodrainMode)
                return originalGridPoint;
            
            if (Tree is null)
                throw new ArgumentNullException(nameof(Tree));

            // Only leaves are matched, by their first grid point. Without a match a new drain is
            // run from the new point to the edge and inserted; with one the leaf is redrawn from
            // the new point as a whole.
            var matchingNode = Tree.GetLeafNodes().FirstOrDefault(r => r.GridPoints.First() ==  originalGridPoint);
            if(matchingNode == null)
            {
                //add a "new one"
                var linePoints = drainToEdge(BreachedRaster, Tree, newGridPoint);
                // drainToEdge gives null when the flow loops, so no drain can be added there.
                if (linePoints == null)
                    throw new InvalidOperationException("Unable to drain to the edge of the field.");
                else
                    return Tree.Insert(linePoints, BreachedRaster).GridPoints.First();
            }
            else
            {
                //do the whole circular logic here
                return drainDraggedDrainToEdge(newGridPoint, BreachedRaster, matchingNode, matchingNode.GridPoints.First(), Tree, true).GridPoints.First();
            }
        }

        /// <summary>
        /// Picks the drain nearest the cursor within the grab radius and records where on it the
        /// drag takes hold. If that spot is not yet a vertex it is inserted, so the point can later
        /// be found by index. Returns false when no drain is close enough.
        /// </summary>
        public bool TryStartMovingLine(Point utmPoint)
        {       
            if (IsInMovingAutodrainMode == false || Tree == null)
                return false;

            // Clicks outside the raster or on null cells start no drag.
            var location = GridHelpers.GetGridLocation_Obsolete(BreachedRaster.Envelope, BreachedRaster.Grid, utmPoint);
            if (!GridHelpers.IsInBoundsAndNonNull(BreachedRaster.Grid, BreachedRaster.NullValue, location))
                return false;
            
            AutoDrainTree.Node pickedNode = null;
            Point pickedPoint=default;
            // Distances are measured in map coordinates, the same units as the grab radius.
            var distance = double.MaxValue;
            Point nearestStartOfSegment = default;
            foreach (var node in Tree.Traverse())
            {
                // Every node is checked; the nearest one within the grab radius wins.
                var line = node.UTMPoints.Select(n => n.ToPoint()).ToList();
                var ( p1,p2) = PolyLineUtils.GetNearestSegmentOfLine(line, utmPoint,out var i);
                var pointOnSegmentStart = p1;
                var pointOnSegmentEnd = p2;

                var point = PolyLineUtils.GetNearestPointOnLine(line, utmPoint);
                var dist = (point - utmPoint).Length;
                if(dist< distance && dist < _maxDistaceFromLineToMoveAutodrains)
                {
                    pickedPoint = point;
                    nearestStartOfSegment = pointOnSegmentStart;
                    distance = dist;
                    pickedNode = node;
                }
            }

            // A default pickedPoint means no drain was close enough.
            if (pickedPoint == default)
                return false;

            this.MovingAutodrainSource = pickedNode;
            {
                // The nearest point on the line is snapped to a grid cell, which may fall between
                // the node's existing vertices.
                var movingAutodrainSourcePoint = RasterMorphs.UTM2GridPoint_Obsolete(BreachedRaster, pickedPoint);

                this.MovingAutodrainSourcePoint = movingAutodrainSourcePoint;

                //if the gridpoint is not contained, we need to move the point to the nearest gridpoint instead of transparently
                if (!this.MovingAutodrainSource.GridPoints.Contains(this.MovingAutodrainSourcePoint))
                {
                    //find index in utmPoints of nearestPointOnLine
                    var indexOnLine = this.MovingAutodrainSource.UTMPoints.IndexOf(p => p.X == nearestStartOfSegment.X && p.Y == nearestStartOfSegment.Y);
                    
                    // The segment start has to be an existing vertex; the new point goes right
                    // after it.
                    if (indexOnLine == -1)
                        throw new InvalidOperationException("Unable to find move point.");

                    // The map position is recomputed from the snapped grid point, so the stored
                    // vertex sits on the cell.
                    utmPoint = BreachedRaster.GridPoint2UTM(movingAutodrainSourcePoint);

                    //insert new point
                    this.MovingAutodrainSource.GridPoints = this.MovingAutodrainSource.GridPoints.Take(indexOnLine + 1).Concat(new[] { movingAutodrainSourcePoint }).Concat(this.MovingAutodrainSource.GridPoints.Skip(indexOnLine + 1)).ToArray();
                    // Inserts at the same index as in GridPoints, keeping the two arrays aligned
                    // vertex by vertex; the height comes from BreachedRaster.
                    this.MovingAutodrainSource.UTMPoints = this.MovingAutodrainSource.UTMPoints.Take(indexOnLine + 1).Concat(new[] { new XYZPoint(utmPoint.X, utmPoint.Y, BreachedRaster[movingAutodrainSourcePoint]) }).Concat(this.MovingAutodrainSource.UTMPoints.Skip(indexOnLine+1)).ToArray();
                }//inserted new point

                // Confirms the drag point is now a vertex of the node, which MouseMove checks on
                // every move.
                if (this.MovingAutodrainSource.GridPoints.IndexOf(this.MovingAutodrainSourcePoint) == -1)
                    throw new InvalidOperationException("Unable to find move point..");

                return true;
            }
        }

        /// <summary>
        /// Move Moving Drains around
        /// </summary>
        /// <param name="utmPoint">Go to this point</param>
        public bool MouseMove(Point utmPoint)
        {
            // Returns true only when no drag is active and the cursor is within the grab radius of
            // a drain, for hover feedback; dragging always returns false.
            if(!IsInMovingAutodrainMode)
            {
                return false;
            }
            // During a drag every move rebuilds the dragged drain toward the cursor.
            if(this.MovingAutodrainSourcePoint is not null)
            {
                try
                {
                    //keep MovingAutodrainSourcePoint on line
                    if (!this.MovingAutodrainSource.GridPoints.Contains(this.MovingAutodrainSourcePoint))
                    {
                        Telemetry.Error("Unable to find move point in MouseMove.");
                        this.MovingAutodrainSourcePoint = null;
                        return false;
                    }
                    else
                    {
                        // The rebuilt node replaces the dragged one, so the next move starts from
                        // the new line.
                        this.MovingAutodrainSource = drainDraggedDrainToEdge(utmPoint, BreachedRaster, this.MovingAutodrainSource, this.MovingAutodrainSourcePoint, Tree);
                    }
                    
                } catch(Exception e)
                {
                    // On failure the drag point is cleared, ending the drag, before the exception
                    // is passed on.
                    this.MovingAutodrainSourcePoint = null;
                    throw e;
                }
                return false;
            }
            else if (IsInMovingAutodrainMode && Tree != null )
            {
                var cursor = Cursors.Hand;

                // Hover check: any drain with a segment within the grab radius of the cursor
                // counts.
                foreach (var node in Tree.Traverse())
                {
                    var line = node.UTMPoints.Select(n => n.ToPoint()).ToList();
                    var (point, (p1,p2)) = PolyLineUtils.GetNearestPointAndSegmentOnLine(line, utmPoint);
                    var pointOnSegmentStart = p1;
                    var pointOnSegmentEnd = p2;

                    // Uses the nearest segment's endpoints to measure the cursor's distance to
                    // that segment.
                    var distanceOfPointToLine = PolyLineUtils.DistanceOfPointToLine(pointOnSegmentStart, pointOnSegmentEnd, utmPoint, true);

                    //the mouse is in grabbing radius of a drain
                    if (distanceOfPointToLine < this._maxDistaceFromLineToMoveAutodrains)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// MouseMove stops movingAutodrain
        /// </summary>
        public void TryFinishMovingLine()
        {
            // Ends a single drag but stays in moving mode, so another drain can be picked.
            if(!IsInMovingAutodrainMode)
            {
                return;
            }
            if (this.MovingAutodrainSource is not null)
            {
                this.MovingAutodrainSource = null;
                this.MovingAutodrainSourcePoint = null;
            }
        }

        /// <summary>
        /// Redo the tree from the root to the pickedAutodrain and from there find a new path to the edge based on new pickedPoint
        /// </summary>
        private AutoDrainTree.Node drainDraggedDrainToEdge(Point utmPoint, RasterStoreFast raster, AutoDrainTree.Node sourceNode, Point<int> movingAutodrainSourcePoint, AutoDrainTree tree)
        {
            // Converts the cursor's map position to a grid point and forwards it to the grid
            // overload.
            if (raster == null)
            { throw new ArgumentNullException(nameof(raster)); }
            
            var gridPoint = RasterMorphs.UTM2GridPoint_Obsolete(raster, utmPoint);
            return drainDraggedDrainToEdge(gridPoint, raster, sourceNode, movingAutodrainSourcePoint, tree);
        }

        /// <summary>
        /// if isMovingCircle - expands source to add new segments immediatele after previous segments from the source
        /// </summary>
        private AutoDrainTree.Node drainDraggedDrainToEdge(Point<int> gridPoint, RasterStoreFast raster, AutoDrainTree.Node sourceNode, Point<int> movingAutodrainSourcePoint, AutoDrainTree tree, bool isMovingCircle = false)
        {            
            // Redraws the dragged node: keeps its points up to the drag point, drains from the new
            // point to the edge or into a crossed drain, inserts the result as a new node that
            // takes over the root name and children, and publishes the tree. Any failure restores
            // Tree from a clone taken before the edit.
            if (gridPoint is null)
            { throw new ArgumentNullException(nameof(gridPoint)); }
            if (raster == null)
            { throw new ArgumentNullException(nameof(raster)); }
            if (sourceNode is null)
            { throw new ArgumentNullException(nameof(sourceNode)); }
            if (movingAutodrainSourcePoint is null)
            { throw new ArgumentNullException(nameof(movingAutodrainSourcePoint)); }
            if (tree is null)
            { throw new ArgumentNullException(nameof(tree)); }
            // The node has to belong to this tree, since it is detached from it below.
            if (!tree.Traverse().Contains(sourceNode))
            { throw new InvalidOperationException("Unknown source node"); }
           
            var nullvalue = raster.NullValue;

            // A target off the raster or on a null cell is replaced by the helper's point on the
            // line from the drag point toward it.
            if (!GridHelpers.IsInBoundsAndNonNull(raster.Grid, nullvalue, gridPoint))
            {
                gridPoint = GridHelpers.FindNonNullPointOnLine(raster.Grid, nullvalue, movingAutodrainSourcePoint, gridPoint);
            }

            // Deep snapshot taken before anything is removed; the catch block puts it back as
            // Tree.
            var oldTree = tree.Clone();// allows us to return in case something fails
            try
            {
                // Detached from both the roots and its parent, so drainToEdge cannot join the
                // dragged drain itself.
                tree.Roots.Remove(sourceNode); //hide my tree, so we don't use it in the search for the new location. also I'll remove the source later.
                sourceNode?.Parent?.RemoveChild(sourceNode);//remove source from parent, if it has one

                // May join an existing node whose first point it reaches and follow that node to
                // its end.
                var linePoints = drainToEdge(raster, tree, gridPoint);

                // Links the kept part of the old line to the new path; this is skipped when the
                // drag starts at the node's first point.
                if(movingAutodrainSourcePoint != sourceNode.GridPoints.First())
                {
                    linePoints?.Insert(0, movingAutodrainSourcePoint); //connect the source to linepoints
                }

                if(linePoints is null)
                {
                    throw new InvalidOperationException("Somehow we couldn't drain the line to the edge");
                }

                //see if we cross a line and then we must drain INTO that crossed line
                foreach (AutoDrainTree.Node node in tree.Traverse())
                {
                    // Each remaining node is tested against the current new line; a crossing
                    // redirects the line into the crossed drain.
                    var (intersectionPoint, (second, _), (pos, _)) = PolyLineUtils.FindIntersection(linePoints.ToPoints(), node.GridPoints.ToPoints());
                    if (intersectionPoint != default)
                    {
                        var intersectionGridPoint = new Point<int>(intersectionPoint);
                        var nextGridPoint = new Point<int>(second);
                        var posGridPoint = new Point<int>(pos);

                        // The crossed node's segment start has to be one of its vertices, or the
                        // crossing cannot be placed.
                        var nodeIndex = node.GridPoints.IndexOf(posGridPoint);
                        if (nodeIndex == -1)
                        {
                            throw new InvalidOperationException("Error intersecting lines (nodeindex)");
                        }

                        var lineIndex = linePoints.IndexOf(nextGridPoint);
                        if(lineIndex == -1)
                        {
                            throw new InvalidOperationException("Error intersecting lines");
                        }

                        // Keeps the new line up to the point just past the crossing, then
                        // continues along the crossed drain.
                        linePoints = linePoints.Take(lineIndex + 1).ToList(); //this is new line. Now add our stuff.

                        linePoints.Add(intersectionGridPoint);

                        // The crossing becomes a vertex of the crossed node, with its height from
                        // the raster, at the same index in GridPoints and UTMPoints.
                        if (!node.GridPoints.Contains(intersectionGridPoint))
                        {
                            //add the whole shebang
                            node.GridPoints = node.GridPoints.Take(nodeIndex + 1).Concat(new[] { intersectionGridPoint }).Concat(node.GridPoints.Skip(nodeIndex + 1)).ToArray();
                            var newXyzPoint = new XYZPoint(raster.GridPoint2UTM(intersectionGridPoint));
                            newXyzPoint.Z = raster[intersectionGridPoint];
                            node.UTMPoints = node.UTMPoints.Take(nodeIndex + 1).Concat(new[] {newXyzPoint}).Concat(node.UTMPoints.Skip(nodeIndex + 1)).ToArray();
                        }

                        // The rest of the crossed drain from the crossing onward, so the new line
                        // drains into it.
                        var crossedLine = node.FullGridPoints.SkipWhile(g => g != intersectionGridPoint);
                        linePoints.AddRange(crossedLine);
                    }
                }

                //line to edge is done

                //now remove any original grid points we had between here
                var sourceIndex = sourceNode.GridPoints.IndexOf(movingAutodrainSourcePoint);
                if (sourceIndex == -1)
                {
                    throw new InvalidOperationException("Unable to find move point...");
                }

                // In circle mode the drag point is the node's first point; index 0 becomes -1, so
                // Take(0) keeps nothing and the node is replaced by the new line alone.
                if (isMovingCircle)
                    sourceIndex--;

                // Example: old points A, B, C, D with the drag at C (index 2) keep A, B, C,
                // followed by the new path.
                linePoints = sourceNode.GridPoints.Take(sourceIndex + 1).Concat(linePoints).ToList(); 


                // Splits the combined line by MinDrainDistance before it goes into the tree.
                linePoints = PolyLineUtils.LimitSegmentLength(linePoints, this.MinDrainDistance).ToList();

                var newLink = tree.Insert(linePoints, raster);

                // A dragged root keeps its name on the new node.
                if(sourceNode.IsRoot)
                {
                    newLink.RootName = sourceNode.RootName;                    
                }

                // Tributaries of the old node now feed the new one, so they are not lost.
                foreach (var child in sourceNode.Children)
                {
                    newLink.AddChild(child);
                }

                // Publishes the edited tree right away, so the view follows the drag.
                refreshDrains(tree);

                return newLink;

            }
            catch (Exception ex)
            {
                // Restores this instance's Tree, not the tree argument, from the snapshot.
                Tree = oldTree;
                throw ex;
            }
        }

        /// <summary>
        /// Republishes the current tree with the current smoothing.
        /// </summary>
        public void refreshCurrentAutoDrainTree()
        {
            refreshDrains(Tree);
        }

        /// <summary>
        /// Publishes the pruned tree twice smoothed: at SmoothStrength for the shown line and at
        /// 0.3, which is 0% on the percentage scale, for the raw points. The two lists are paired
        /// by index, so both calls have to yield drains in the same order.
        /// </summary>
        private void refreshDrains(AutoDrainTree tree)
        {
            // A missing tree publishes an empty list so subscribers drop the old drains.
            if(tree is null)
            {
                DrainsUpdated?.Invoke(Enumerable.Empty<DrainLine>());
                return;
            }
            var exportList = MinDistanceFilter(tree, this.MinDrainDistance).ToSmoothedDrainLines(this.SmoothStrength, this._cellSize).ToList();
            //we must separate the A star raw points from the smoothed points
            //the XYZ is already calculated. We need to expose them for external use and will put them in the autodrain raw points for the visualization toggling
            var exportList2 = MinDistanceFilter(tree, this.MinDrainDistance).ToSmoothedDrainLines(0.3, this._cellSize).ToList();
            for (int i = 0; i < exportList2.Count; i++)
            {
                exportList[i].AutoDrainRawPoints = exportList2[i].Points.ToList();
            }

            DrainsUpdated?.Invoke(exportList);
        }

        /// <summary>
        /// Builds drain lines the same way refreshDrains does but returns them instead of raising
        /// DrainsUpdated. Concat keeps duplicates of existingDrains, unlike the Union in
        /// CalculateAutoDrains.
        /// </summary>
        public  IEnumerable<DrainLine> GetDrainLines(IEnumerable<DrainLine> existingDrains = null)
        {
            // Without a tree only the existing drains, or an empty sequence, come back.
            if(Tree is null)
            {
                return existingDrains ?? Enumerable.Empty<DrainLine>();
            }

            var exportList = MinDistanceFilter(Tree, this.MinDrainDistance).ToSmoothedDrainLines(this.SmoothStrength,this._cellSize).ToList();
            //we must separate the A star raw points from the smoothed points
            //the XYZ is already calculated. We need to expose them for external use and will put them in the autodrain raw points for the visualization toggling
            var exportList2 = MinDistanceFilter(Tree, this.MinDrainDistance).ToSmoothedDrainLines(0.3, this._cellSize).ToList();
            for (int i = 0; i < exportList2.Count; i++)
            {
                exportList[i].AutoDrainRawPoints = exportList2[i].Points.ToList();
            }
            return (existingDrains ?? Enumerable.Empty<DrainLine>()).Concat(exportList);
        }

        /// <summary>
        /// Works in place on a list of neighbouring cells, dropping points that make a path double
        /// back or turn a corner, and stepping the index back after each change so nearby triples
        /// are checked again.
        /// </summary>
        public static void SimplifyLTurns(List<Point<int>> path)
        {
            for (int i = 0; i < path.Count - 2; i++)
            {
                var point1 = path[i];
                var point2 = path[i + 2];
                // Points two apart being equal means the path went out and back; one copy of that
                // point is removed.
                if (point1 == point2)
                {
                    path.Remove(point2);
                    // Steps back so the loop's increment resumes just before the change; at the
                    // start it moves on from index 1.
                    i = Math.Max(0, i - 2);
                    continue;
                }
                else if ((Math.Abs(point1.X - point2.X) <= 1) && (Math.Abs(point1.Y - point2.Y) <= 1))
                {
                    // Points two apart that are neighbours, for example (0,0), (1,0), (1,1), make
                    // the middle point redundant; removing it leaves a diagonal step.
                    path.Remove(path[i + 1]);
                    i = Math.Max(0, i - 2);
                }
            }
        }
    }
}
