/*
 * Represents polygons as rings of integer indices into a separate list of points rather than as
 * coordinates. Consecutive entries form edges, and the last entry joins back to the first.
 * Construction and ReplaceVertices run Optimize to remove repeated vertices and back-and-forth
 * spikes. The geometry helpers look each index up in a caller-supplied point list.
 * EdgeIntersectionPoint adds X-then-Y ordering for sorting, and GeometryState groups point,
 * polygon and value lists together.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace ControlLayerManagement.Models
{
    public class RegionPolygon : ObservableCollection<int>
    {
        public RegionPolygon()
        {

        }

        public string Name { get; set; }

        /// <summary>
        /// Optimize runs after copying, so a polygon built from a ring with repeats can end up
        /// shorter than its input.
        /// </summary>
        public RegionPolygon(IEnumerable<int> points)
        {
            foreach (int p in points)
            {
                Add(p);
            }
            Optimize();
        }

        public RegionPolygon Clone()
        {
            // Clone goes through the optimizing constructor, so the copy can differ from a source
            // that still holds repeats or spikes.
            RegionPolygon copy = new RegionPolygon(this) { Name = Name };
            return copy;
        }

        public bool ContainsEdge(int vertex1, int vertex2)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                // At i = 0 the previous entry is the last one, so the closing edge is checked too;
                // the edge matches in either direction.
                int prev = i == 0 ? this[count - 1] : this[i - 1];
                int next = this[i];
                if ((vertex1 == prev && vertex2 == next) || (vertex2 == prev && vertex1 == next))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ReplaceVertices(IEnumerable<int> vertices)
        {
            Clear();
            foreach (int i in vertices)
            {
                Add(i);
            }
            // Returns Optimize's degenerate flag, so true means the new ring no longer forms a
            // polygon.
            return Optimize();
        }

        public bool ContainsVertex(int vertex)
        {
            return Contains(vertex);
        }

        public bool DeleteEdge(int vertex1, int vertex2)
        {
            int count = Count;
            int prev, next, index1, index2;
            for (int i = 0; i < count; i++)
            {
                // Edge i runs from entry i-1 to entry i, and its end entry is removed; for the
                // closing edge (i = 0) that is entry 0.
                index1 = i == 0 ? count - 1 : i - 1;
                index2 = i;
                prev = this[index1];
                next = this[index2];
                if ((vertex1 == prev && vertex2 == next) || (vertex2 == prev && vertex1 == next))
                {
                    RemoveAt(index2);
                    return true;
                }
            }
            return false;
        }

        internal int getIndexAfter(int vertex)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i] == vertex)
                {
                    // Wraps around, so the vertex in the last position yields 0; -1 means the
                    // vertex is absent, and only its first occurrence counts.
                    if (i + 1 >= Count)
                    {
                        return 0;
                    }
                    return i + 1;
                }
            }
            return -1;
        }

        public void ReverseWinding()
        {
            int lastIndex = Count - 1;
            // Swaps mirrored positions in place; with an odd count the middle entry stays put.
            for (int i = 0; i < Count / 2; i++)
            {
                int index1 = i;
                int index2 = lastIndex - i;
                int v1 = this[lastIndex - i];
                int v2 = this[i];
                this[index1] = v1;
                this[index2] = v2;
            }
        }

        public Point[] GetPoints(ObservableCollection<Point> vertices)
        {
            int count = Count;
            Point[] points = new Point[count];
            int index;
            for (int i = 0; i < count; i++)
            {
                index = this[i];
                // Each stored value is used as an index, so a value outside the point list throws.
                points[i] = vertices[index];
            }
            return points;
        }

        public List<Point> GetPointsList(IList<Point> vertices)
        {
            int count = Count;
            List<Point> points = new List<Point>(count);
            int index;
            for (int i = 0; i < count; i++)
            {
                index = this[i];
                points.Add(vertices[index]);
            }
            return points;
        }

        public bool GetExtent(IList<Point> vertices, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;
            List<Point> points = GetPointsList(vertices);
            // On an empty ring the outputs keep the MaxValue and MinValue placeholders, so callers
            // must test the return value.
            if (points.Count == 0)
            {
                return false;
            }
            foreach (Point p in points)
            {
                if (p.X > maxX)
                {
                    maxX = p.X;
                }
                if (p.X < minX)
                {
                    minX = p.X;
                }
                if (p.Y > maxY)
                {
                    maxY = p.Y;
                }
                if (p.Y < minY)
                {
                    minY = p.Y;
                }
            }
            return true;
        }

        public double GetArea(ObservableCollection<Point> vertices)
        {
            // GetPointsList returns a new list, so the unclose step cannot change this polygon.
            List<Point> points = GetPointsList(vertices);
            PolygonUtils.UnclosePolygon(points);
            return PolygonUtils.PolygonArea(points);
        }

        internal bool CouldOptimize()
        {
            int lastIndex = Count - 1;
            for (int i = 0; i < Count; i++)
            {
                int prevIndex = i == 0 ? lastIndex : i - 1;
                int nextIndex = i == lastIndex ? 0 : i + 1;
                // This compares positions, not values, so it returns true only when Count is 1 or
                // 2.
                if (prevIndex == i || prevIndex == nextIndex)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool Optimize()
        {
            int check = 0;
            // Stops once three entries remain, so a triangle that still holds a repeat is caught
            // by the final return test instead.
            while(Count > 3 && check < Count)
            {
                int lastIndex = Count - 1;
                int prevIndex = check == 0 ? lastIndex : check - 1;
                int nextIndex = check == lastIndex ? 0 : check + 1;
                int prevVal = this[prevIndex];
                int midVal = this[check];
                int nextVal = this[nextIndex];
                // Removing the current entry leaves check unchanged, so the entry that shifts into
                // its place is examined next.
                if(midVal == prevVal)
                {
                    RemoveAt(check);
                }
                else if(prevVal == nextVal)
                {
                    // For a spike such as 1,2,1 at check 2 in [0,1,2,1,3], the first removal gives
                    // [0,2,1,3] and the second removes the 2 at index 1, leaving [0,1,3]; check
                    // then steps back so the new neighbours are checked.
                    RemoveAt(prevIndex);
                    RemoveAt(Math.Min(prevIndex, check));
                    if(check > 0)
                    {
                        check--;
                    }
                }
                else
                {
                    check++;
                }
            }
            // True means the ring is degenerate, with fewer than three entries or a triangle with
            // a repeated vertex.
            return Count < 3 || (Count == 3 && (this[0] == this[1] || this[0] == this[2] || this[1] == this[2]));
        }
    }

    public class EdgeIntersectionPoint : IComparable
    {
        public int Edge;
        public Point Point;
        /// <summary>
        /// The constructor leaves VertexIndex, EdgeStart and EdgeEnd at 0 until a caller sets them.
        /// </summary>
        public int VertexIndex;
        public int EdgeStart;
        public int EdgeEnd;

        public EdgeIntersectionPoint(int edge, Point point)
        {
            this.Edge = edge;
            this.Point = point;
        }

        public int CompareTo(object obj)
        {
            EdgeIntersectionPoint p = obj as EdgeIntersectionPoint;
            // Null or an object of another type compares as equal rather than throwing.
            if (p == null)
            {
                return 0;
            }
            // Orders by X first and uses Y only to break ties between equal X values.
            if (Point.X > p.Point.X)
            {
                return 1;
            }
            if (Point.X < p.Point.X)
            {
                return -1;
            }
            if (Point.Y > p.Point.Y)
            {
                return 1;
            }
            if (Point.Y < p.Point.Y)
            {
                return -1;
            }
            return 0;
        }
    }

    /// <summary>
    /// Fields start out null and are public, so callers must fill each list before use.
    /// </summary>
    public class GeometryState
    {
        public List<Point> Vertices;
        public List<RegionPolygon> Polygons;
        public List<VectorStructures.Boundaries.SingleBoundary> Boundaries;
        public List<int> FeatureIndices;
        public List<double?> Values;
    }
}
