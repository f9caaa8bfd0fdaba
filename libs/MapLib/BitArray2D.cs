using System;
using System.Collections;

namespace MapLib
{
    /// <summary>
    /// One bit per grid cell, held row-major (index = row * columns + column).
    /// </summary>
    public class BitArray2D
    {
        private readonly BitArray _bits;

        public BitArray2D(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
            _bits = new BitArray(columns * rows);
        }

        public int Columns { get; }

        public int Rows { get; }

        public bool this[int x, int y]
        {
            get { return _bits[(int)GetRowMajorOrderIndex(Columns, Rows, x, y)]; }
            set { _bits[(int)GetRowMajorOrderIndex(Columns, Rows, x, y)] = value; }
        }

        /// <summary>
        /// The row-major index of a cell; throws when the cell is off the grid.
        /// </summary>
        public static uint GetRowMajorOrderIndex(int columns, int rows, int x, int y)
        {
            if (x < 0 || y < 0 || x >= columns || y >= rows)
                throw new ArgumentOutOfRangeException(nameof(x), "The cell is outside the grid.");
            return (uint)(y * columns + x);
        }

        public static uint GetRowMajorOrderIndexWithoutBoundsChecks(int columns, int x, int y)
        {
            return (uint)(y * columns + x);
        }
    }
}
