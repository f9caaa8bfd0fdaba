namespace MapLib.Design_Tools
{
    /// <summary>
    /// A polygon vertex in whole units, for exact offsetting.
    /// </summary>
    public struct IntBoundaryPoint
    {
        public IntBoundaryPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public long X { get; set; }

        public long Y { get; set; }
    }
}
