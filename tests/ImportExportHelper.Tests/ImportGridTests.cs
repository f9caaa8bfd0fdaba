/*
 * Tests the grid readers for ESRI ASCII, Surfer ASCII and LAS point files, the format check each
 * importer's Scan makes, and gridding of scattered points. Each reader test writes a small
 * temporary file and compares the grid's origin, cell size, orientation and null value. In the
 * results, Grid is indexed [column, row], with row 0 as the northern row.
 */
using System.IO;
using ImportExportLib;
using MapLib.SurfaceCreation;
using Xunit;

namespace ImportExportHelper.Tests
{
    /// <summary>
    /// Grids read by the ESRI ASCII, Surfer and LAS importers, and points gridded into a surface.
    /// (The surfaces they build hold a WPF Rect, so the grids are tested.)
    /// </summary>
    public class ImportGridTests
    {
        [Fact]
        public void EsriAsciiGridGivesItsCellsWithNoDataLeftEmpty()
        {
            var file = Path.GetTempFileName();
            // The xllcenter and yllcenter values are cell centres, so with cellsize 2 the edges
            // sit half a cell lower: 401 - 1 = 400 west, 6000001 - 1 = 6000000 south. The values
            // wrap across lines irregularly, so the reader counts values rather than lines.
            File.WriteAllText(file, "ncols 3\nnrows 2\nxllcenter 401\nyllcenter 6000001\ncellsize 2\nNODATA_value -32768\n1 2 3\n4 -32768\n6\n");

            var grid = ESRI_ASCII_Import.ReadGrid(file);

            Assert.Equal((3, 2, 400.0, 6000000.0, 2.0), (grid.Columns, grid.Rows, grid.West, grid.South, grid.CellWidth));
            // The first file row "1 2 3" is the north row and lands in row index 0; the NODATA
            // value is kept as is and reported as NullValue.
            Assert.Equal(new double[,] { { 1, 4 }, { 2, -32768 }, { 3, 6 } }, grid.Grid);
            Assert.Equal(-32768, grid.NullValue);
        }

        [Fact]
        public void SurferAsciiGridGivesItsNodesNorthRowFirstWithBlanksEmpty()
        {
            var file = Path.GetTempFileName();
            // The header gives 2 columns by 3 rows, x from 100 to 102, y from 200 to 204, so cells
            // are (102-100)/1 = 2 wide and (204-200)/2 = 2 high, and the edges sit half a cell
            // outside the nodes at 99 and 199. Rows run south to north in the file.
            File.WriteAllText(file, "DSAA\n2 3\n100 102\n200 204\n1 9\n1 2\n3 1.70141e38\n5 9\n");

            var grid = SurferGrid_Import.ReadGrid(file);

            Assert.Equal((99.0, 199.0, 2.0, 2.0), (grid.West, grid.South, grid.CellWidth, grid.CellHeight));
            // The last file row "5 9" becomes row index 0, so the rows are reversed, and the blank
            // marker 1.70141e38 becomes SurferGrid_Import.NullValue.
            Assert.Equal(new double[,] { { 5, 3, 1 }, { 9, SurferGrid_Import.NullValue, 2 } }, grid.Grid);
        }

        [Fact]
        public void LasPointsAreScaledAndOffsetAndOnlyGroundIsKept()
        {
            var file = Path.GetTempFileName();
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                // The header is written field by field: signature, padding, version 1.2, padding
                // to offset 94, then header size, point offset, record count, point format, record
                // length, point count and per-return counts.
                writer.Write("LASF"u8.ToArray());
                writer.Write(new byte[20]);
                writer.Write((byte)1);
                writer.Write((byte)2);
                writer.Write(new byte[94 - 26]);
                writer.Write((ushort)227); // header size
                writer.Write(227u);        // offset to points
                writer.Write(0u);          // variable length records
                writer.Write((byte)0);     // point format 0
                writer.Write((ushort)20);  // record length
                writer.Write(3u);
                writer.Write(new byte[20]);
                // The doubles are the x, y and z scales, then the x, y and z offsets, then the max
                // and min of x, y and z.
                foreach (var v in new[] { 0.01, 0.01, 0.001, 400000, 6100000, 100, 400001, 400000, 6100001, 6100000, 101, 100 })
                    writer.Write((double)v);
                // Each 20-byte format-0 record holds integer x, y and z, intensity, return flags,
                // classification and four trailing bytes; class 2 is ground in the LAS standard.
                foreach (var (x, y, z, classification) in new[] { (10, 20, 500, 2), (50, 60, 900, 1), (30, 40, 700, 2) })
                {
                    writer.Write(x);
                    writer.Write(y);
                    writer.Write(z);
                    writer.Write((ushort)0);
                    writer.Write((byte)0);
                    writer.Write((byte)classification);
                    writer.Write(new byte[4]);
                }
            }

            var points = new System.Collections.Generic.List<(double, double, double)>();
            // Coordinates are rounded to six places to remove floating-point noise; for example x
            // = 10 * 0.01 + 400000 = 400000.1 and z = 500 * 0.001 + 100 = 100.5.
            LAS_Import.ReadPoints(file, (x, y, z) => points.Add((System.Math.Round(x, 6), System.Math.Round(y, 6), System.Math.Round(z, 6))), null, default);

            // The class 1 point is dropped, and the other two keep their file order.
            Assert.Equal(new[] { (400000.1, 6100000.2, 100.5), (400000.3, 6100000.4, 100.7) }, points);
        }

        [Fact]
        public void FileOfAnotherFormatIsRefusedWithTheWizardsMessage()
        {
            var file = Path.GetTempFileName();
            // The Surfer header is fed to the ESRI and LAS scanners, and each returns its own
            // refusal message instead of null.
            File.WriteAllText(file, "DSAA\n2 2\n0 1\n0 1\n0 0\n0 0\n0 0\n");

            Assert.Equal(ESRI_ASCII_Import.NotAnEsriAsciiGridMessage, new ESRI_ASCII_Import().Scan(file, default));
            Assert.Equal(LAS_Import.NotALasFileMessage, new LAS_Import().Scan(file, default));
        }

        [Fact]
        public void GriddedPointsFillGapsBetweenThemButNotFarFromThem()
        {
            // An extent of 9.5 by 1.5 with cell size 1 gives 10 columns and 2 rows, and points
            // within MaxGapCells of data are filled.
            var surface = new SurfaceFromPoints(0, 0, 9.5, 1.5, 1) { MaxGapCells = 3 };
            surface.Add(0.5, 0.5, 10);
            surface.Add(0.6, 0.4, 12);
            surface.Add(2.5, 0.5, 20);
            surface.Add(9.5, 1.5, 5);

            var grid = surface.GetGrid(-9999);

            Assert.Equal((10, 2), (surface.Columns, surface.Rows));
            Assert.Equal(11, grid[0, 1]);     // mean of the two points in the cell
            Assert.Equal(15.5, grid[1, 1]);   // halfway between 11 and 20
            Assert.Equal(-9999, grid[6, 1]);  // more than 3 cells from any point
        }
    }
}
