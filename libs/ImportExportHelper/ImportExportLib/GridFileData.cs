using System.IO;
using System.Windows;
using ImportExportLib.Models;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// A grid as read from a grid file: Grid is indexed [column, row], column 0 at the west edge and
    /// row 0 at the north edge; empty cells hold NullValue.
    /// </summary>
    public class GridFileData
    {
        public double[,] Grid { get; set; }

        /// <summary>
        /// The west edge of the west column of cells.
        /// </summary>
        public double West { get; set; }

        /// <summary>
        /// The south edge of the south row of cells.
        /// </summary>
        public double South { get; set; }

        public double CellWidth { get; set; }

        public double CellHeight { get; set; }

        public double NullValue { get; set; }

        public int Columns => Grid.GetLength(0);

        public int Rows => Grid.GetLength(1);

        /// <summary>
        /// The grid as a surface placed in the manager's UTM zone, named after the file.
        /// </summary>
        public RasterStoreFast ToRasterStore(string filename, UTMManager utmManager)
        {
            var raster = new RasterStoreFast
            {
                RasterName = Path.GetFileNameWithoutExtension(filename),
                Envelope = new Rect(West, South, Columns * CellWidth, Rows * CellHeight),
                NullValue = NullValue,
                UTMZone = utmManager.UTMZone,
                UTMNS = utmManager.UTMNS,
                LayerType = SurfaceLayerTypesV2.EG,
            };
            raster.Grid = Grid;
            return raster;
        }
    }
}
