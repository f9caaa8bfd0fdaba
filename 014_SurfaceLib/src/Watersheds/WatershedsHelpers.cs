/*
 * Splits a height grid addressed [x, y] into numbered drainage zones, using three interchangeable
 * IWatershedSegmentation classes that each return the zone grid and one more than the highest zone
 * number written. The immersion class sorts cells into equal-height levels and floods them from
 * lowest to highest: it grows existing labels through a distance-ordered queue, then gives
 * leftover cells new labels, keeping all working state in instance fields that calls on one object
 * share, so such calls must not overlap. The outlet-tracing class repeatedly takes the lowest
 * unprocessed cell and collects every uphill cell whose steepest descent leads back into that
 * collection, recording visited cells in a PointBitArray. The rainfall class follows each cell's
 * steepest downhill path to a pit or to an already-zoned cell, then spreads zones across flat
 * neighbours. Cells equal to nullValue stay nullValue in every output, and ShuffleWatersheds
 * separately renumbers the zones of a finished grid.
 */
using CommonLib.HelperCode;
using MapLib;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System;

namespace SurfaceLib.Watersheds
{
    /// <summary>
    /// Packs a sizeX by sizeY grid of flags into one BitArray in row-major order, at index y *
    /// sizeX + x; for example, in a grid 4 wide, point (1, 2) is bit 9. Every single-cell accessor
    /// checks both coordinates and throws ArgumentException outside the grid.
    /// </summary>
    public class PointBitArray
    {
        private System.Collections.BitArray _bitArray;
        private int _sizeX;
        private int _sizeY;

        public PointBitArray(int sizeX, int sizeY)
        {
            _sizeX = sizeX;
            _sizeY = sizeY;
            this._bitArray = new System.Collections.BitArray(sizeX * sizeY);
        }

        /// <summary>
        /// Sets or clears every flag at once; called with no argument it sets them all.
        /// </summary>
        public void SetAll(bool value = true)
        {
            _bitArray.SetAll(value);
        }

        public void Set(PoInt point, bool value = true)
        {
            Set(point.X, point.Y, value);
        }

        public void Set(int x, int y, bool value = true)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = (y * _sizeX) + x;
            _bitArray.Set(index, value);
        }



        public void Clear(PoInt point)
        {
            Clear(point.X, point.Y);
        }

        /// <summary>
        /// Same bounds check and index as Set, always writing false.
        /// </summary>
        public void Clear(int x, int y)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = (y * _sizeX) + x;
            _bitArray.Set(index, false);
        }

        /// <summary>
        /// Reads one flag with the same bounds check and row-major index as Set.
        /// </summary>
        public bool Get(int x, int y, bool value=true)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = (y * _sizeX) + x;
            return _bitArray[index];
        }

        /// <summary>
        /// Lets callers write processed[x, y]; reading and writing both go through the
        /// bounds-checked Get and Set.
        /// </summary>
        public bool this[int x, int y]
        {
            get { return Get(x, y); }
            set {
                Set(x, y, value);
            }
        }
    }

    public static class WatershedsHelpers
    {
        /// <summary>
        /// Replaces each non-null cell value v with shuffle[(int)v], where shuffle is the list 0 ..
        /// zoneCount - 1 reordered by the Shuffle extension, so zones stay distinct but their
        /// numbers change. The grid is changed in place and the same array is returned. Every
        /// non-null value, truncated to int, must lie in 0 .. zoneCount - 1 or the list index
        /// throws; a zone grid whose zones start at 1, for instance, needs zoneCount greater than
        /// its largest zone.
        /// </summary>
        public static double[,] ShuffleWatersheds(double[,] grid, double nullValue, int zoneCount)
        {
            var rows = grid.GetLength(0);
            var cols = grid.GetLength(1);
            //Shuffle the zones around a little
            var start = 0;
            var n = zoneCount;
            var shuffle = Enumerable.Range(start, n).ToList();
            shuffle.Shuffle(678234);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (grid[i, j] != nullValue)
                    {
                        var saveValue = (int)grid[i, j];
                        grid[i, j] = shuffle[saveValue];
                    }
                }
            }
            return grid;
        }
    }

    public class WatershedsImmersion : IWatershedSegmentation
    {
        /// <summary>
        /// Working label states: INIT is the label a new grid pixel starts with, MASK marks a pixel
        /// of the level being flooded that has no zone yet, TRANSPARENT marks null cells, and WSHED
        /// counts as finished ground in the neighbour tests of segment. Any label above zero is a
        /// zone.
        /// </summary>
        public const int INIT = -1;
        public const int MASK = -2;
        public const int TRANSPARENT = -3;
        public const int WSHED = 0;

        private double[,] _grid;
        private double _nullValue;

        /// <summary>
        /// Ring number, counted in queue steps from labelled ground, of the pixels being popped
        /// while one level floods; segment restarts it at 1 for each level.
        /// </summary>
        int _currentDistance = 0;
        /// <summary>
        /// Pixel groups of identical float height in ascending order, rebuilt on each call and
        /// consumed by segment.
        /// </summary>
        List<List<WatershedPixel>> _heightSortedList;
        /// <summary>
        /// The same pixel objects as in _heightSortedList, indexed [x, y] for neighbour lookups, so
        /// a label written through one view is seen through the other.
        /// </summary>
        WatershedPixel[,] _gridCells;
        int _pictureWidth;
        int _pictureHeight;
        /// <summary>
        /// Queue marker between distance rings; its coordinates (-1, -1) match no grid cell, which
        /// is how Equals tells it apart.
        /// </summary>
        WatershedPixel FictitiousPixel = new WatershedPixel();
        FifoQueue _fifoQueue = new FifoQueue();
        private int _numberOfNeighbours = 8;
        /// <summary>
        /// Accepts only 4 or 8 and throws on anything else. GetWatersheds sets the neighbourhood
        /// back to 8 at the start of every call.
        /// </summary>
        public int NumberOfNeighbours
        {
            get { return _numberOfNeighbours; }
            set
            {
                if (value != 8 && value != 4)
                    throw new Exception("Invalid number of neighbor pixels to check. Valid values are 4 and 8.");

                _numberOfNeighbours = value;
            }
        }

        /// <summary>
        /// Next label to hand out; after a run it is one more than the highest zone, and
        /// GetWatersheds returns it as maxZone.
        /// </summary>
        public int LabelCount { get; set; }

        /// <summary>
        /// Resets the per-run state, builds the pixel map and height levels, floods them, then
        /// copies the labels into a new grid. The token is checked between phases and at every
        /// output cell, so a cancelled run throws OperationCanceledException and leaves the fields
        /// partly filled until the next call resets them.
        /// </summary>
        public (double[,] zones, int maxZone) GetWatersheds(double[,] grid, double nullValue, int startZone = 0, CancellationToken token = default)
        {
            if (grid == null)
                throw new ArgumentException("Grid is null?!", nameof(grid));

            
            _grid = grid;
            _nullValue = nullValue;
            
            _numberOfNeighbours = 8;

            // Width comes from dimension 0 and height from dimension 1, so grids here are
            // addressed [x, y].
            _pictureWidth = grid.GetUpperBound(0) +1;
            _pictureHeight = grid.GetUpperBound(1) +1; 
            // Clearing the shared queue and counters lets one instance be reused for another grid.
            _fifoQueue.Clear();

            LabelCount = 0;

            _currentDistance = 0;

            token.ThrowIfCancellationRequested();

            // Zones are numbered from 1, because 0 is the WSHED label.
            createPixelMapAndHeightSortedArray(1);

            token.ThrowIfCancellationRequested();
            segment();

            token.ThrowIfCancellationRequested();
            // Results go into a fresh array, so the input grid is only read.
            var results = new double[_pictureWidth, _pictureHeight];
            float val;
            for (int j = 0; j < _pictureHeight; j++)
            {
                for (int i = 0; i < _pictureWidth; i++)
                {
                    token.ThrowIfCancellationRequested();
                    val = _gridCells[i, j].Label;

                    // TRANSPARENT cells, which come only from null input cells, map back to
                    // nullValue; every other cell gets its zone label, so a grid with two basins
                    // yields values 1 and 2 and a maxZone of 3.
                    results[i,j] = val == TRANSPARENT ? _nullValue : val;
                }
            }
            
            return (results,LabelCount);
        }
        
        /// <summary>
        /// Creates one WatershedPixel per cell, gives null cells height float.MaxValue so they sort
        /// after every real height, sorts by height and cuts the sorted run into groups of equal
        /// height. Heights are stored as float, so input values that differ only beyond float
        /// precision fall into the same group. LabelCount is set to startZone at the end.
        /// </summary>
        private void createPixelMapAndHeightSortedArray(int startZone=0)
        {
            var size = 0;
            var gridSize = _pictureWidth * _pictureHeight;
            var workArr = new WatershedPixel[gridSize];

            _gridCells = new WatershedPixel[_pictureWidth, _pictureHeight];
            float max_value = float.MaxValue;

            for (var y = 0; y < _pictureHeight; y++)
            {
                for (var x = 0; x < _pictureWidth; x++)
                {
                    var newCell = new WatershedPixel(x, y);
                    var val = _grid[x, y];
                    newCell.Height = val == _nullValue ? max_value : (float)val;
                    workArr[size++] = newCell;
                    _gridCells[x, y] = newCell;
                }
            }

            // Array.Sort uses WatershedPixel.CompareTo, which compares Height alone; the order
            // among equal heights is left open, which the grouping below does not rely on.
            Array.Sort(workArr);

            // Make a list of sublist where all point are with the same value in sublist.
            _heightSortedList = new List<List<WatershedPixel>>();
            List<WatershedPixel> sameHeightList = null;
            // The size > 0 test makes the first pixel always open a group, even when its height
            // equals this starting 0. Example: sorted heights 0, 0, 2, MaxValue give the groups
            // {0, 0}, {2}, {MaxValue}.
            var previousHeight = 0f;
            for (size = 0; size < gridSize; size++)
            {
                if (workArr[size].Height == previousHeight && size > 0)
                {
                    sameHeightList.Add(workArr[size]);
                }
                else
                {
                    sameHeightList = new List<WatershedPixel> { workArr[size] };
                    previousHeight = workArr[size].Height;
                    _heightSortedList.Add(sameHeightList);
                }
            }

            LabelCount = startZone;
        }

        /// <summary>
        /// Handles height groups from lowest to highest. For each group it marks pixels MASK, seeds
        /// a queue with those touching labelled ground, grows existing labels outward ring by ring,
        /// and finally gives each still-masked connected patch a new label. Because lower groups
        /// are finished first, a pixel can only inherit a label from ground at or below its own
        /// height.
        /// </summary>
        private void segment()
        {
            for (int i = 0; i < _heightSortedList.Count; i++)
            {
                var pixelsAtSameHeightList = _heightSortedList[i];

                foreach (WatershedPixel centerPixel in pixelsAtSameHeightList)
                {
                    // The MaxValue group holds the null cells; they become TRANSPARENT and never
                    // take part in flooding, and GetNeighbouringPixels leaves them out as well.
                    if (centerPixel.Height == float.MaxValue)
                    {
                        centerPixel.Label = TRANSPARENT;
                        continue;
                    }

                    centerPixel.Label = MASK;

                    foreach (WatershedPixel neighbourPixel in GetNeighbouringPixels(centerPixel))
                    {
                        // A pixel is seeded at distance 1 when any neighbour already carries a
                        // zone or WSHED; the break keeps it from being queued twice.
                        if (neighbourPixel.Label > 0 || neighbourPixel.Label == WSHED)
                        {
                            centerPixel.Distance = 1;
                            _fifoQueue.AddToEnd(centerPixel);
                            break;
                        }
                    }
                }

                // The marker goes in after the seeds, so popping it means one full distance ring
                // has been consumed.
                _currentDistance = 1;
                _fifoQueue.AddToEnd(FictitiousPixel);
                while (true)
                {
                    var watershedPixel = _fifoQueue.RemoveAtFront();
                    // Reaching the marker with nothing behind it ends this level's flooding;
                    // otherwise the marker is requeued behind the next ring, the distance grows by
                    // one and the next real pixel is taken. Example: seeds give the queue A, B,
                    // marker; if A enqueues C, the queue becomes marker, C, so the marker pops, is
                    // requeued behind C, and C is handled at distance 2.
                    if (watershedPixel.Equals(FictitiousPixel))
                    {
                        if (_fifoQueue.IsEmpty)
                            break;
                        else
                        {
                            _fifoQueue.AddToEnd(FictitiousPixel);
                            _currentDistance++;
                            watershedPixel = _fifoQueue.RemoveAtFront();
                        }
                    }

                    foreach (WatershedPixel neighbourPixel in GetNeighbouringPixels(watershedPixel))
                    {
                        // Skips neighbours already queued for a later ring and neighbours labelled
                        // INIT or TRANSPARENT, that is, pixels of higher levels not yet reached
                        // and null cells.
                        if (neighbourPixel.Distance > _currentDistance ||
                            (neighbourPixel.Label != WSHED && neighbourPixel.Label<=0 && neighbourPixel.Label != MASK ))
                            continue;
                        
                        // A labelled neighbour passes its zone on only while the popped pixel is
                        // still MASK, so the first labelled neighbour in GetNeighbouringPixels
                        // order wins and later ones never change it.
                        if (neighbourPixel.Label > 0 || neighbourPixel.Label == WSHED)
                        {
                            if (neighbourPixel.Label > 0)
                            {
                                if (watershedPixel.Label == MASK)
                                {
                                    watershedPixel.Label = neighbourPixel.Label;
                                }
                            }
                        }
                        else if (neighbourPixel.Label == MASK && neighbourPixel.Distance == 0)
                        {
                            // An unqueued masked neighbour joins the next ring; its nonzero
                            // Distance then keeps it from being queued again at this level.
                            neighbourPixel.Distance = _currentDistance + 1;
                            _fifoQueue.AddToEnd(neighbourPixel);
                        }
                    }

                }


                // Pixels still MASK after flooding have no path to labelled ground within their
                // level, so each connected masked patch is a new minimum: the first pixel found
                // takes LabelCount and a breadth-first fill spreads it over the patch. Resetting
                // Distance to 0 here matters because the ring test above must not skip these
                // pixels when higher levels reach them.
                foreach (WatershedPixel pixel in _heightSortedList[i])
                {
                    pixel.Distance = 0;

                    if (pixel.Label != MASK)
                        continue;

                    pixel.Label = LabelCount;
                    _fifoQueue.AddToEnd(pixel);

                    while (!_fifoQueue.IsEmpty)
                    {
                        var pixelFrontOfQueue = _fifoQueue.RemoveAtFront();
                        foreach (WatershedPixel neighborPixel in GetNeighbouringPixels(pixelFrontOfQueue))
                        {
                            if (neighborPixel.Label == MASK)
                            {
                                neighborPixel.Label = LabelCount;
                                _fifoQueue.AddToEnd(neighborPixel);
                            }
                        }
                    }

                    // LabelCount advances only after the whole patch is filled, so each connected
                    // patch gets exactly one new label.
                    LabelCount += 1;
                }
                
            }
        }

        /// <summary>
        /// Returns the in-grid neighbours that are not null cells (height float.MaxValue), either
        /// all eight around the pixel or the four sharing an edge, in the fixed order listed. That
        /// order decides which labelled neighbour a pixel inherits in segment. A new list is
        /// allocated on every call.
        /// </summary>
        private List<WatershedPixel> GetNeighbouringPixels(WatershedPixel centerPixel)
        {
            List<WatershedPixel> neighbourPixels = new List<WatershedPixel>();

            if (_numberOfNeighbours == 8)
            {
                // Top Left
                if (centerPixel.X - 1 >= 0 && centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y - 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X - 1, centerPixel.Y - 1]);

                // Top
                if (centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X, centerPixel.Y - 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X, centerPixel.Y - 1]);

                // Top Right
                if (centerPixel.X + 1 < _pictureWidth && centerPixel.Y - 1 >= 0 &&
                    _gridCells[centerPixel.X + 1, centerPixel.Y - 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X + 1, centerPixel.Y - 1]);

                // Left
                if (centerPixel.X - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X - 1, centerPixel.Y]);

                // Right
                if (centerPixel.X + 1 < _pictureWidth && _gridCells[centerPixel.X + 1, centerPixel.Y].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X + 1, centerPixel.Y]);

                // Bottom Left
                if (centerPixel.X - 1 >= 0 && centerPixel.Y + 1 < _pictureHeight &&
                    _gridCells[centerPixel.X - 1, centerPixel.Y + 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X - 1, centerPixel.Y + 1]);

                // Bottom
                if (centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X, centerPixel.Y + 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X, centerPixel.Y + 1]);

                // Bottom Right
                if (centerPixel.X + 1 < _pictureWidth && centerPixel.Y + 1 < _pictureHeight &&
                    _gridCells[centerPixel.X + 1, centerPixel.Y + 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X + 1, centerPixel.Y + 1]);
            }
            else
            {
                // Left
                if (centerPixel.X - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X - 1, centerPixel.Y]);

                // Top
                if (centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X, centerPixel.Y - 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X, centerPixel.Y - 1]);

                // Right
                if (centerPixel.X + 1 < _pictureWidth && _gridCells[centerPixel.X + 1, centerPixel.Y].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X + 1, centerPixel.Y]);

                // Bottom
                if (centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X, centerPixel.Y + 1].Height != float.MaxValue)
                    neighbourPixels.Add(_gridCells[centerPixel.X, centerPixel.Y + 1]);
            }

            return neighbourPixels;
        }

    }

    /// <summary>
    /// Mutable cell record shared by the grid map and the height groups; the parameterless
    /// constructor sets sentinel values, including coordinates (-1, -1), which the immersion class
    /// uses for its queue marker.
    /// </summary>
    public class WatershedPixel : IComparable
    {
        public WatershedPixel()
        {
            X = -1;
            Y = -1;
            Height = -1000;
            Label = -1000;
            Distance = -1000;
        }

        /// <summary>
        /// Grid pixels start at height -1000 until createPixelMapAndHeightSortedArray overwrites
        /// it, with label -1, which is INIT, and distance 0, meaning not queued.
        /// </summary>
        public WatershedPixel(int x, int y)
            : this(x, y, -1000)
        {
        }

        public WatershedPixel(int x, int y, int height)
        {
            X = x;
            Y = y;
            Height = height;
            Label = -1;
            Distance = 0;
        }

        /// <summary>
        /// Equality compares coordinates only, so the marker is recognised by its position whatever
        /// its other fields hold; obj must be a WatershedPixel for the cast to succeed.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            WatershedPixel pixel = (WatershedPixel)obj;
            return X == pixel.X && Y == pixel.Y;
        }

        /// <summary>
        /// Returning X keeps hashing consistent with Equals, because equal pixels share X.
        /// </summary>
        public override int GetHashCode()
        {
            return X;
        }

        public int X;
        public int Y;
        public float Height;
        public int Label;
        public int Distance;

        /// <summary>
        /// Orders pixels by Height alone, which is what Array.Sort uses to build the height groups;
        /// any argument that is not a pixel throws NotImplementedException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is WatershedPixel))
                throw new NotImplementedException();

            WatershedPixel compare = (WatershedPixel)obj;
            return Height.CompareTo(compare.Height);
        }
    }

    /// <summary>
    /// First-in, first-out pixel queue backed by a List: RemoveAtFront takes element 0 and shifts
    /// the rest down, and on an empty queue the list indexer throws ArgumentOutOfRangeException, so
    /// callers check IsEmpty or stop at the marker first.
    /// </summary>
    public class FifoQueue
    {
        List<WatershedPixel> queue = new List<WatershedPixel>();
        public int Count => queue.Count;

        public void AddToEnd(WatershedPixel p)
        {
            queue.Add(p);
        }

        public WatershedPixel RemoveAtFront()
        {
            var rObj = queue[0];
            queue.RemoveAt(0);
            return rObj;
        }

        public bool IsEmpty
        {
            get { return queue.Count == 0; }
        }

        public void Clear()
        {
            queue.Clear();
        }
    }

    public class WatershedsSolneto : IWatershedSegmentation
    {

        /// <summary>
        /// Indexed by the position counter 1 to 9 used in both neighbour scans (rows from yy = -1,
        /// columns from xx = -1, with 5 the centre), it gives the counter of the opposite position,
        /// 10 - k. Example: the neighbour at offset (+1, -1) is position 3; seen from that
        /// neighbour the cell lies at (-1, +1), position 7, and CELL_LINK[3] is 7. Entries 0 and 5
        /// are never looked up.
        /// </summary>
        static int[] CELL_LINK = new int[] {
            -1, 9, 8, 7,
            6, -1, 4, 3,
            2, 1 };

        /// <summary>
        /// Repeats until every non-null cell is processed: take the lowest unprocessed cell as an
        /// outlet, gather the unprocessed cells that drain into the growing set breadth-first, then
        /// write currentZone into all of them. Zones therefore run upward from startZone, lowest
        /// outlet first, and the returned maxZone is one past the last zone written, or startZone
        /// itself when the grid holds only null cells.
        /// </summary>
        public (double[,] zones, int maxZone) GetWatersheds(double[,] grid, double nullValue, int startZone = 0, CancellationToken token = default)
        {
            var width = grid.GetUpperBound(0) + 1;
            var height = grid.GetUpperBound(1) + 1;

            var zones = GridHelpers.InitializeGridWithValue<double>(width, height, nullValue);

            var processed = new PointBitArray(width, height);

            var currentZone = startZone;

            var outletStreamCells = new List<PoInt>();

            // The shared processed flags make FindLowestValue skip every cell already placed in a
            // zone; outletValue comes back as nullValue once none remain, which ends the loop.
            var outletOfstream = FindLowestValue(grid, nullValue, out var outletValue, processed);

            while (outletValue != nullValue)
            {
                token.ThrowIfCancellationRequested();

                var queue = new Queue<PoInt>();
                queue.Enqueue(outletOfstream);
                outletStreamCells.Add(outletOfstream);
                processed.Set(outletOfstream, true);

                do
                {
                    token.ThrowIfCancellationRequested();

                    var cell = queue.Dequeue();

                    // Only neighbours that are not lower and whose steepest descent points back at
                    // this cell are returned, and each is flagged at once, so no other cell in
                    // this walk can enqueue it again.
                    var higherFlowStreamNeighbors = FindHigherFlowStreamNeighbours(grid, nullValue, cell, processed);
                    if (higherFlowStreamNeighbors.Count > 0)
                    {
                        foreach (var subCell in higherFlowStreamNeighbors)
                        {
                            token.ThrowIfCancellationRequested();
                            processed?.Set(subCell, true);
                            queue.Enqueue(subCell);
                            outletStreamCells.Add(subCell);
                        }
                    }
                } while (queue.Count > 0);


                foreach (var cell in outletStreamCells)
                {
                    token.ThrowIfCancellationRequested();
                    // Zone values are written only after the walk ends; the walk itself reads just
                    // grid and processed.
                    zones[cell.X, cell.Y] = currentZone;
                }
                

                currentZone++;
                outletOfstream = FindLowestValue(grid, nullValue, out outletValue, processed);
                // The cell list is reused for the next outlet, so clearing it after the write
                // keeps zones from mixing.
                outletStreamCells.Clear();
            }

            return (zones, currentZone);
        }

        /// <summary>
        /// Scans row by row for the smallest non-null value among unprocessed cells; ties keep the
        /// first one found, the cell with smallest y, then smallest x. With no candidate, minValue
        /// becomes nullValue and the returned point is (0, 0), so callers must test minValue rather
        /// than the point.
        /// </summary>
        public static PoInt FindLowestValue(double[,] grid, double nullValue, out double minValue, PointBitArray processed = null)
        {
            var width = grid.GetUpperBound(0) + 1;
            var height = grid.GetUpperBound(1) + 1;

            minValue = double.MaxValue;
            double val;
            int minXPosition = 0;
            int minYPosition = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    val = grid[x, y];
                    if (val != nullValue)
                    {
                        if (processed == null || processed[x, y] != true)
                        {
                            if (val < minValue)
                            {
                                minValue = val;
                                minXPosition = x;
                                minYPosition = y;
                            }
                        }
                    }
                }
            }

            if (minValue == double.MaxValue)
                minValue = nullValue;

            return new PoInt(minXPosition, minYPosition);
        }

        /// <summary>
        /// Collects in-grid, non-null, unprocessed neighbours at least as high as the cell that
        /// have the cell among their steepest directions; a null cell yields an empty list.
        /// Example: a cell of height 5 with a neighbour of height 7 at offset (+1, -1); if that
        /// neighbour drops most steeply to this cell, its steepest set contains 7, which is
        /// CELL_LINK[3], so it is added.
        /// </summary>
        public static List<PoInt> FindHigherFlowStreamNeighbours(double[,] grid, double nullValue, PoInt position, PointBitArray processed = null)
        {
            var pixel = grid[position.X, position.Y];
            var neighborSet = new List<PoInt>();
            if (pixel == nullValue)
            {
                return neighborSet;
            }

            var width = grid.GetUpperBound(0) + 1;
            var height = grid.GetUpperBound(1) + 1;
            
            var centerX = position.X;
            var centerY = position.Y;

            int x, y;
            double comparePixel;
            int cellLinkCount = 0;
            for (int yy = -1; yy <= 1; yy++)
            {
                for (int xx = -1; xx <= 1; xx++)
                {
                    // The counter advances before the centre test, so positions keep the 1 to 9
                    // numbering that FindSteepestDirections also uses.
                    cellLinkCount++;
                    if (!(yy == 0 && xx == 0))
                    {
                        x = centerX + xx;
                        y = centerY + yy;

                        //Check if it's even in bounds
                        if (x >= 0 && x < width && y >= 0 && y < height)
                        {
                            comparePixel = grid[x, y];

                            //make sure the cell actually has a value and that it has
                            //not been processed previously.
                            if (comparePixel != nullValue)
                            {
                                if (processed == null || processed[x, y] != true)
                                {
                                    //If this cell is of an equal or higher height add it if 
                                    //it's ALSO the steepest descent of the neighbors
                                    if (comparePixel >= pixel)
                                    {
                                        var comparePtr = new PoInt(x, y);
                                        var sd = FindSteepestDirections(grid, nullValue, comparePtr);
                                        if (sd.Contains(CELL_LINK[cellLinkCount]))
                                        {
                                            neighborSet.Add(comparePtr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return neighborSet;
        }

        /// <summary>
        /// Returns the position counters of all in-grid, non-null neighbours whose drop from the
        /// centre equals the largest drop. maxDiff starts at 0, so a cell with no lower neighbour
        /// returns its equal-height neighbours, which lets flat areas be walked, and a cell whose
        /// neighbours are all higher or null returns an empty set. Example: centre 10 with
        /// neighbours 8, 6 and 6 gives the two positions holding 6. Drops are not scaled for
        /// diagonals here, and processed flags are not consulted.
        /// </summary>
        static HashSet<int> FindSteepestDirections(double[,] grid, double nullValue, PoInt center)
        {
            var results = new HashSet<int>();
            
            var pixel = grid[center.X, center.Y];
            int x, y;
            var height = grid.GetLength(1);
            var width = grid.GetLength(0);
            var maxDiff = 0.0;
            int count = 0;
            for (int yy = -1; yy <= 1; yy++)
            {
                for (int xx = -1; xx <= 1; xx++)
                {
                    count++;
                    if (!(yy == 0 && xx == 0))
                    {
                        x = center.X + xx;
                        y = center.Y + yy;

                        //Check if it's even in bounds
                        if (x >= 0 && x < width && y >= 0 && y < height)
                        {
                            var comparePixel = grid[x, y];

                            //make sure the cell actually has a value.
                            if (comparePixel != nullValue)
                            {
                                var curDiff = pixel - comparePixel;
                                if (curDiff > maxDiff)
                                    maxDiff = curDiff;

                            }
                        }
                    }
                }
            }

            // The second pass repeats the same walk and counter so the stored positions match the
            // numbering of the first pass.
            count = 0;
            for (int yy = -1; yy <= 1; yy++)
            {
                for (int xx = -1; xx <= 1; xx++)
                {
                    count++;
                    if (!(yy == 0 && xx == 0))
                    {
                        x = center.X + xx;
                        y = center.Y + yy;
                        if (x >= 0 && x < width && y >= 0 && y < height)
                        {
                            var comparePixel = grid[x, y];
                            if (comparePixel != nullValue)
                            {
                                var curDiff = pixel - comparePixel;
                                if (curDiff == maxDiff)
                                    results.Add(count);
                            }
                        }
                    }
                }
            }

            return results;
        }
    }

    /// <summary>
    ///
    /// Good for a small number of floating point errors in very flat areas which cause sets of zones along precise paralell lines.
    /// https://pro.arcgis.com/en/pro-app/latest/tool-reference/spatial-analyst/how-watershed-works.htm
    ///
    /// </summary>
    public class WatershedsRainfall : IWatershedSegmentation
    {
        /// <summary>
        /// Visits cells row by row; each non-null cell without a zone starts a path labelled
        /// currentZone that follows FindSteepestDescentNeighbour downhill. A path ending in a pit
        /// keeps currentZone and the counter advances; a path that reaches an already-zoned cell is
        /// rewritten to that cell's zone and the counter stays put. Afterwards, equal-height
        /// unzoned neighbours of each path cell are flooded with that cell's zone. The returned
        /// count is one past the highest zone written.
        /// </summary>
        public (double[,] zones, int maxZone) GetWatersheds(double[,] grid, double nullValue, int startZone = 0, CancellationToken token = default)
        {
            int width = grid.GetUpperBound(0) + 1;
            int height = grid.GetUpperBound(1) + 1;

            var currentZone = startZone;
            var zones = GridHelpers.InitializeGridWithValue<double>(width, height, nullValue);

            PoInt steepestDesPt;

            var sameHeightList = new List<PoInt>();
            
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    token.ThrowIfCancellationRequested();

                    if (grid[x, y] == nullValue) continue;
                    if (zones[x, y] != nullValue) continue;

                    // The start cell is zoned before the walk, so the flood and later row-by-row
                    // visits treat it as done.
                    zones[x, y] = currentZone;
                    sameHeightList.Clear();
                    sameHeightList.Add(new PoInt(x, y));

                    var centerX = x;
                    var centerY = y;

                    var foundSameValueFlow = false;
                    // A step needs a strictly lower neighbour, so the height falls at every step
                    // and the path ends at a pit; earlier path cells are all higher than the next
                    // step, so the path cannot run into its own zone.
                    while (FindSteepestDescentNeighbour(grid, zones, nullValue, centerX, centerY, out steepestDesPt))
                    {
                        token.ThrowIfCancellationRequested();

                        var steepestDesPtVal = zones[steepestDesPt.X, steepestDesPt.Y];
                        if (steepestDesPtVal == nullValue)
                        {
                            zones[steepestDesPt.X, steepestDesPt.Y] = currentZone;
                            sameHeightList.Add(steepestDesPt);
                            centerX = steepestDesPt.X;
                            centerY = steepestDesPt.Y;

                        }
                        else
                        {
                            // The path joins the zone it ran into, and foundSameValueFlow stops
                            // currentZone from advancing so no zone number is left unused.
                            var newZone = (int)steepestDesPtVal;
                            foreach (var sePt in sameHeightList)
                            {
                                zones[sePt.X, sePt.Y] = newZone;
                            }
                            foundSameValueFlow = true;
                            break;
                        }
                    }

                    // Each path cell spreads its own zone to unzoned neighbours of exactly the
                    // same height, so flat ground beside the path joins it instead of starting
                    // zones of its own later.
                    foreach (var pt in sameHeightList)
                    {
                        SetSameLevelNeighboursZone(grid, zones, nullValue, pt.X, pt.Y);
                    }

                    if (foundSameValueFlow == false)
                        currentZone++;
                }
            }

            return (zones, currentZone);
        }

        /// <summary>
        /// Find the neighbour with the greatest difference in height than the center pixel. 
        /// Returns the neighbor by reference.
        /// If there is a tie then it returns the first one in the list.
        /// </summary>
        public static bool FindSteepestDescentNeighbour(double[,] grid, double[,] zones, double nullValue, int col, int row, out PoInt result)
        {
            // result stays (0, 0) whenever the method returns false, so callers use it only after
            // a true return.
            result = new PoInt(0, 0);
            var pixel = grid[col, row];
            if (pixel == nullValue)
                return false;

            int width = grid.GetUpperBound(0) + 1;
            int height = grid.GetUpperBound(1) + 1;
            double val;
            // Only positive drops are compared, so this starting value is beaten by the first
            // lower neighbour, and found stays false for pits and flat cells.
            var minDist = double.MinValue;
            var pt = new PoInt(0, 0);
            double diff;
            var found = false;
            for (var j = -1; j <= 1; j++)
            {
                for (var i = -1; i <= 1; i++)
                {

                    if (!(i == 0 && j == 0))
                    {

                        var newCol = col + i;
                        var newRow = row + j;
                        if (newCol >= 0 && newCol < width && newRow >= 0 && newRow < height)
                        {
                            val = grid[newCol, newRow];

                            if (val != nullValue)
                            {
                                diff = pixel - val;
                                

                                //If we're looking diagonally then shorten the distance
                                if (diff > 0)
                                {
                                    // Example: from a centre of 10, a side neighbour of 8 scores 2
                                    // while a diagonal neighbour of 7 scores 3 / 1.414, about
                                    // 2.12, so the diagonal wins.
                                    if (i != 0 && j != 0)
                                        diff /= 1.4142135623730951; // (sqrt 2) Pythagorean theorem.

                                    if (diff > minDist)
                                    {
                                        minDist = diff;
                                        result.X = newCol;
                                        result.Y = newRow;
                                        found = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Breadth-first fill from (col, row) across the eight neighbours that are non-null, have
        /// no zone and equal the starting height exactly, writing the starting cell's zone into
        /// each. Cells are zoned as they are queued, so none is queued twice; pixel and zone are
        /// read once before col and row are reused for the cell being expanded, so the whole flat
        /// region gets the one starting zone.
        /// </summary>
        public static void SetSameLevelNeighboursZone(double[,] grid, double[,] zones, double nullValue, int col, int row)
        {
            var pixel = grid[col, row];
            double val;
            var zone = zones[col, row];
            int width = grid.GetUpperBound(0) + 1;
            int height = grid.GetUpperBound(1) + 1;
            int newCol, newRow;

            var queue = new List<PoInt>();
            queue.Add(new PoInt(col, row));
            
            while (queue.Count > 0)
            {
                var pt = queue[0];
                queue.RemoveAt(0);
                col = pt.X;
                row = pt.Y;
                for (var j = -1; j <= 1; j++)
                {
                    for (var i = -1; i <= 1; i++)
                    {

                        if (!(i == 0 && j == 0))
                        {
                            newCol = col + i;
                            newRow = row + j;
                            if (newCol >= 0 && newCol < width && newRow >= 0 && newRow < height)
                            {
                                val = grid[newCol, newRow];
                                if (val != nullValue && val == pixel && zones[newCol, newRow] == nullValue)
                                {
                                    zones[newCol, newRow] = zone;
                                    queue.Add(new PoInt(newCol, newRow));
                                   
                                }

                            }

                        }

                    }
                }
            }            
        }
    }
}
