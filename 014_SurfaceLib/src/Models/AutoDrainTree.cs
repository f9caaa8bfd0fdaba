using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SurfaceLib.Models
{
    /// <summary>
    /// Drain paths merged into trees. A root drain runs to the edge of the surface; a child drain
    /// runs from its source to a cell of its parent's path, that cell being its last point.
    /// </summary>
    public class AutoDrainTree
    {
        /// <summary>
        /// One drain: its path as grid cells and as UTM points with the surface height, index by
        /// index.
        /// </summary>
        public class Node
        {
            private readonly List<Node> _children = new List<Node>();

            public Point<int>[] GridPoints { get; set; }

            public XYZPoint[] UTMPoints { get; set; }

            public Node Parent { get; private set; }

            public IEnumerable<Node> Children => _children;

            public bool IsRoot => Parent == null;

            public string RootName { get; set; }

            /// <summary>
            /// The drain's own length in UTM, from its source to where it joins its parent.
            /// </summary>
            public double DrainLineLength
            {
                get
                {
                    double length = 0;
                    for (int i = 1; i < (UTMPoints?.Length ?? 0); i++)
                    {
                        length += (UTMPoints[i].ToPoint() - UTMPoints[i - 1].ToPoint()).Length;
                    }
                    return length;
                }
            }

            /// <summary>
            /// The cells from the source down to the edge: this drain's cells, then the parent's
            /// from the joining cell on.
            /// </summary>
            public IEnumerable<Point<int>> FullGridPoints
            {
                get
                {
                    if (Parent == null || GridPoints.Length == 0)
                        return GridPoints;
                    var join = GridPoints[GridPoints.Length - 1];
                    return GridPoints.Concat(Parent.FullGridPoints.SkipWhile(p => p != join).Skip(1));
                }
            }

            public void AddChild(Node child)
            {
                child.Parent = this;
                _children.Add(child);
            }

            /// <summary>
            /// Takes the child out of this node's children; the child keeps its parent link.
            /// </summary>
            public void RemoveChild(Node child)
            {
                _children.Remove(child);
            }

            internal Node CopyWithoutChildren()
            {
                return new Node
                {
                    GridPoints = GridPoints?.ToArray(),
                    UTMPoints = UTMPoints?.Select(p => new XYZPoint(p.X, p.Y, p.Z)).ToArray(),
                    RootName = RootName,
                };
            }
        }

        public List<Node> Roots { get; } = new List<Node>();

        /// <summary>
        /// Every node, each root followed by its children depth first.
        /// </summary>
        public IEnumerable<Node> Traverse()
        {
            var stack = new Stack<Node>();
            for (int i = Roots.Count - 1; i >= 0; i--)
                stack.Push(Roots[i]);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                foreach (var child in node.Children.Reverse())
                    stack.Push(child);
            }
        }

        public IEnumerable<Node> GetLeafNodes()
        {
            return Traverse().Where(n => !n.Children.Any());
        }

        /// <summary>
        /// Takes the node, with the drains joining it, out of the tree.
        /// </summary>
        public void RemoveNode(Node node)
        {
            if (Roots.Remove(node))
                return;
            node.Parent?.RemoveChild(node);
        }

        /// <summary>
        /// Adds a path of cells running from a source to the edge. At the first cell that lies on
        /// a drain already in the tree the path stops and becomes a child of that drain; a path
        /// meeting none becomes a root. A path starting on a drain adds nothing and returns that
        /// drain.
        /// </summary>
        public Node Insert(List<Point<int>> linePoints, RasterStoreFast raster)
        {
            return insert(linePoints, raster, cellOwners());
        }

        /// <summary>
        /// Inserts the paths longest first, so the main drains become the roots and shorter ones
        /// join them. Progress runs from 50 to 100 percent.
        /// </summary>
        public void InsertMany(IEnumerable<List<Point<int>>> paths, RasterStoreFast raster, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default)
        {
            var ordered = paths.Where(p => p != null && p.Count > 0).OrderByDescending(p => p.Count).ToList();
            var owners = cellOwners();
            for (int i = 0; i < ordered.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                insert(ordered[i], raster, owners);
                reportProgress?.Invoke(null, new ProgressChangedEventArgs(50 + (int)(50L * (i + 1) / ordered.Count), null));
            }
        }

        private Dictionary<Point<int>, Node> cellOwners()
        {
            var owners = new Dictionary<Point<int>, Node>();
            foreach (var node in Traverse())
            {
                foreach (var point in node.GridPoints)
                {
                    owners.TryAdd(point, node);
                }
            }
            return owners;
        }

        private Node insert(List<Point<int>> linePoints, RasterStoreFast raster, Dictionary<Point<int>, Node> owners)
        {
            for (int k = 0; k < linePoints.Count; k++)
            {
                if (owners.TryGetValue(linePoints[k], out var parent))
                {
                    if (k == 0)
                        return parent;
                    var child = createNode(linePoints.Take(k + 1), raster);
                    parent.AddChild(child);
                    for (int i = 0; i < k; i++)
                        owners.TryAdd(linePoints[i], child);
                    return child;
                }
            }

            var root = createNode(linePoints, raster);
            Roots.Add(root);
            foreach (var point in linePoints)
                owners.TryAdd(point, root);
            return root;
        }

        private static Node createNode(IEnumerable<Point<int>> gridPoints, RasterStoreFast raster)
        {
            var points = gridPoints.ToArray();
            return new Node
            {
                GridPoints = points,
                UTMPoints = points.Select(p =>
                {
                    var utm = raster.GridPoint2UTM(p);
                    return new XYZPoint(utm.X, utm.Y, raster[p]);
                }).ToArray(),
            };
        }

        /// <summary>
        /// A deep copy. Drains no longer than minDrainLineLength are left out with the drains
        /// joining them; a negative length copies every drain.
        /// </summary>
        public AutoDrainTree Clone(double minDrainLineLength = -1.0)
        {
            var copy = new AutoDrainTree();
            foreach (var root in Roots)
            {
                var rootCopy = copyBranch(root, minDrainLineLength);
                if (rootCopy != null)
                    copy.Roots.Add(rootCopy);
            }
            return copy;
        }

        private static Node copyBranch(Node node, double minDrainLineLength)
        {
            if (minDrainLineLength >= 0 && node.DrainLineLength <= minDrainLineLength)
                return null;
            var copy = node.CopyWithoutChildren();
            foreach (var child in node.Children)
            {
                var childCopy = copyBranch(child, minDrainLineLength);
                if (childCopy != null)
                    copy.AddChild(childCopy);
            }
            return copy;
        }

        /// <summary>
        /// A copy whose UTM paths are smoothed. smoothStrength runs from 0.3 (no smoothing, the
        /// cell-centre points) to 0.95; each drain keeps its end points, heights are not changed
        /// and no point moves further than cellSize.
        /// </summary>
        public AutoDrainTree ToSmoothedTree(double smoothStrength, double cellSize)
        {
            var copy = Clone();
            double weight = Math.Max(0, Math.Min(1, (smoothStrength - 0.3) / 0.65));
            if (weight == 0)
                return copy;
            foreach (var node in copy.Traverse())
            {
                node.UTMPoints = smooth(node.UTMPoints, weight, cellSize);
            }
            return copy;
        }

        /// <summary>
        /// Exponential smoothing run forwards and then backwards, so the line does not shift to
        /// one side.
        /// </summary>
        private static XYZPoint[] smooth(XYZPoint[] points, double weight, double cellSize)
        {
            if (points == null || points.Length < 3)
                return points;
            double keep = 0.9 * weight;
            int n = points.Length;
            var xs = points.Select(p => p.X).ToArray();
            var ys = points.Select(p => p.Y).ToArray();
            for (int i = 1; i < n; i++)
            {
                xs[i] = keep * xs[i - 1] + (1 - keep) * xs[i];
                ys[i] = keep * ys[i - 1] + (1 - keep) * ys[i];
            }
            for (int i = n - 2; i >= 0; i--)
            {
                xs[i] = keep * xs[i + 1] + (1 - keep) * xs[i];
                ys[i] = keep * ys[i + 1] + (1 - keep) * ys[i];
            }

            var result = new XYZPoint[n];
            result[0] = new XYZPoint(points[0].X, points[0].Y, points[0].Z);
            result[n - 1] = new XYZPoint(points[n - 1].X, points[n - 1].Y, points[n - 1].Z);
            for (int i = 1; i < n - 1; i++)
            {
                var shift = new Vector(xs[i] - points[i].X, ys[i] - points[i].Y);
                if (cellSize > 0 && shift.Length > cellSize)
                    shift *= cellSize / shift.Length;
                result[i] = new XYZPoint(points[i].X + shift.X, points[i].Y + shift.Y, points[i].Z);
            }
            return result;
        }

        /// <summary>
        /// Each drain's UTM path, in Traverse order.
        /// </summary>
        public IEnumerable<List<Point>> ToPaths()
        {
            return Traverse().Select(n => n.UTMPoints.Select(p => p.ToPoint()).ToList());
        }

        /// <summary>
        /// One drain line per drain, in Traverse order, from the smoothed tree.
        /// </summary>
        public IEnumerable<DrainLine> ToSmoothedDrainLines(double smoothStrength, double cellSize)
        {
            return ToSmoothedTree(smoothStrength, cellSize).Traverse().Select(n => new DrainLine { Points = n.UTMPoints.ToList() });
        }
    }
}
