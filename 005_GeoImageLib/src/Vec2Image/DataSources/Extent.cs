namespace GeoImageLib.Vec2Image.DataSources
{
    /// <summary>
    /// The bounding box of a data source's coordinates. An extent that holds no point is empty.
    /// </summary>
    public class Extent
    {
        public Extent()
        {
            MinX = double.PositiveInfinity;
            MinY = double.PositiveInfinity;
            MaxX = double.NegativeInfinity;
            MaxY = double.NegativeInfinity;
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        public double Width => IsEmpty ? 0 : MaxX - MinX;
        public double Height => IsEmpty ? 0 : MaxY - MinY;
        public bool IsEmpty => MinX > MaxX || MinY > MaxY;

        /// <summary>
        /// Grows the extent to take in the point.
        /// </summary>
        public void Include(double x, double y)
        {
            if (double.IsNaN(x) || double.IsNaN(y))
                return;
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
        }
    }
}
