// Stand-in for the TwoDTree package (not served): a 2-D tree with insert and radius search.
using System;
using System.Collections.Generic;

namespace TwoDTree.Double
{
    /// <summary>
    /// A 2-D tree over double coordinates: levels split alternately on X and Y.
    /// </summary>
    public class TwoDTree<T>
    {
        private TwoDTreeNode<T> _root;

        /// <summary>
        /// Adds a value at (x, y); several values may share one location.
        /// </summary>
        public void Insert(double x, double y, T value)
        {
            var node = new TwoDTreeNode<T>(x, y, value);
            if (_root == null)
            {
                _root = node;
                return;
            }

            var current = _root;
            bool splitOnX = true;
            while (true)
            {
                bool goLow = splitOnX ? x < current.X : y < current.Y;
                if (goLow)
                {
                    if (current.Low == null)
                    {
                        current.Low = node;
                        return;
                    }
                    current = current.Low;
                }
                else
                {
                    if (current.High == null)
                    {
                        current.High = node;
                        return;
                    }
                    current = current.High;
                }
                splitOnX = !splitOnX;
            }
        }

        /// <summary>
        /// Every node within radius of (x, y), radius included, keyed by its distance and sorted
        /// nearest first.
        /// </summary>
        public List<KeyValuePair<double, TwoDTreeNode<T>>> RadialSearchSortedNodes(double x, double y, double radius)
        {
            var found = new List<KeyValuePair<double, TwoDTreeNode<T>>>();
            if (_root == null || radius < 0 || double.IsNaN(radius))
            {
                return found;
            }

            double radius2 = radius * radius;
            var stack = new Stack<(TwoDTreeNode<T> node, bool splitOnX)>();
            stack.Push((_root, true));
            while (stack.Count > 0)
            {
                var (node, splitOnX) = stack.Pop();
                double dx = node.X - x;
                double dy = node.Y - y;
                double d2 = dx * dx + dy * dy;
                if (d2 <= radius2)
                {
                    found.Add(new KeyValuePair<double, TwoDTreeNode<T>>(Math.Sqrt(d2), node));
                }

                // The split line is at the node's coordinate; the low side holds smaller values.
                double offset = splitOnX ? x - node.X : y - node.Y;
                if (node.Low != null && offset - radius < 0)
                {
                    stack.Push((node.Low, !splitOnX));
                }
                if (node.High != null && offset + radius >= 0)
                {
                    stack.Push((node.High, !splitOnX));
                }
            }

            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            return found;
        }
    }
}
