using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// The depressions of a grid: each clump is the set of its cells as row-major indices (row *
    /// ColumnCount + column).
    /// </summary>
    public class DepressionClumps
    {
        public DepressionClumps(int columnCount, int rowCount)
        {
            ColumnCount = columnCount;
            RowCount = rowCount;
        }

        public int ColumnCount { get; }

        public int RowCount { get; }

        public List<HashSet<int>> ClumpMembers { get; } = new List<HashSet<int>>();
    }
}
