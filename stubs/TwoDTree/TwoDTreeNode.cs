// Stand-in for the TwoDTree package (not served): one stored point of the tree.
namespace TwoDTree.Double
{
    /// <summary>
    /// A point of the tree with the value stored at it.
    /// </summary>
    public class TwoDTreeNode<T>
    {
        public TwoDTreeNode(double x, double y, T value)
        {
            X = x;
            Y = y;
            Value = value;
        }

        public double X { get; }

        public double Y { get; }

        public T Value { get; }

        internal TwoDTreeNode<T> Low;

        internal TwoDTreeNode<T> High;
    }
}
