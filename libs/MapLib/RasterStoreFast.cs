using CommonLib.HelperCode;
using TwoDTree.Double;

namespace MapLib
{
    /// <summary>
    /// The raster with its grid open as a property and cell indexers.
    /// </summary>
    public class RasterStoreFast : RasterStore
    {
        public RasterStoreFast()
        {
        }

        public SurfaceLayerTypesV2 LayerType { get; set; }

        public double[,] Grid
        {
            get { return _grid; }
            set { SetGrid(value); }
        }

        public double this[int x, int y]
        {
            get { return _grid[x, y]; }
            set
            {
                _grid[x, y] = value;
                invalidateStatistics();
            }
        }

        public double this[Point<int> gridPoint]
        {
            get { return _grid[gridPoint.X, gridPoint.Y]; }
            set
            {
                _grid[gridPoint.X, gridPoint.Y] = value;
                invalidateStatistics();
            }
        }

        /// <summary>
        /// Index of the raster's edge cells, kept by the drain tools; whoever changes the heights
        /// clears it.
        /// </summary>
        public TwoDTree<Point<int>> EdgesKdTree { get; set; }

        public override RasterStoreFast Clone()
        {
            return (RasterStoreFast)base.Clone();
        }
    }
}
