using System;

namespace ImportExportLib.DotGPS.Trimble
{
    /// <summary>
    /// Where a FieldLevel II grid lies: Columns x Rows square cells of PixelSize metres, from the
    /// bottom-left corner (OriginEasting, OriginNorthing), turned clockwise by RowDirectionDegrees from
    /// the UTM axes. Its cells are numbered row by row from the bottom row, west to east within a
    /// row (for no turn). The master bench (MB) is a grid node; heights in the grid are relative to
    /// its elevation.
    /// </summary>
    public class TrimbleGrid
    {
        public int UtmZone { get; set; }

        public string UtmNs { get; set; }

        public double BenchEasting { get; set; }

        public double BenchNorthing { get; set; }

        public double BenchElevation { get; set; }

        public double RowDirectionDegrees { get; set; }

        public double OriginEasting { get; set; }

        public double OriginNorthing { get; set; }

        public double PixelSize { get; set; }

        public int Columns { get; set; }

        public int Rows { get; set; }

        /// <summary>
        /// The number of cells.
        /// </summary>
        public long getSize()
        {
            return (long)Columns * Rows;
        }

        /// <summary>
        /// The UTM direction of the grid's columns (along a row) and of its rows.
        /// </summary>
        internal ((double e, double n) along, (double e, double n) up) Axes()
        {
            var angle = RowDirectionDegrees * Math.PI / 180;
            return ((Math.Cos(angle), -Math.Sin(angle)), (Math.Sin(angle), Math.Cos(angle)));
        }

        /// <summary>
        /// The UTM position of the point column, row (in cells) from the origin; (0.5, 0.5) is the
        /// centre of the first cell.
        /// </summary>
        internal (double easting, double northing) ToUtm(double column, double row)
        {
            var (along, up) = Axes();
            return (OriginEasting + PixelSize * (column * along.e + row * up.e),
                OriginNorthing + PixelSize * (column * along.n + row * up.n));
        }
    }
}
