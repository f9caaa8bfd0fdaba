namespace MapLib
{
    /// <summary>
    /// A grid cell: X is the column, Y the row.
    /// </summary>
    public struct PoInt
    {
        public PoInt(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }

        public int Y { get; set; }

        public static implicit operator PoInt(CommonLib.HelperCode.Point<int> point)
        {
            return new PoInt(point.X, point.Y);
        }
    }
}
