// Stands in for geometry3Sharp's g3.Vector3d (the package is not served): a point or vector of
// three doubles.
namespace g3
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"{x:F8} {y:F8} {z:F8}";
    }
}
