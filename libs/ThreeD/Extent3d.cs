namespace ThreeD
{
    /// <summary>
    /// The box a terrain grid covers in the scene: X and Y in scene units, Z in heights.
    /// </summary>
    public class Extent3d
    {
        public Extent3d(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
            MinZ = minZ;
            MaxZ = maxZ;
        }

        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double MinZ { get; }
        public double MaxZ { get; }
    }
}
