// Stands in for geometry3Sharp's g3.Index3i (the package is not served): three integer indices,
// such as the vertex ids of a triangle.
namespace g3
{
    public struct Index3i
    {
        public int a;
        public int b;
        public int c;

        public Index3i(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        public override string ToString() => $"[{a},{b},{c}]";
    }
}
