using System;
using System.Collections.Generic;
using System.Windows;

namespace Shapes
{
    /// <summary>
    /// The members all map shapes share.
    /// </summary>
    public abstract class Shape : IShape
    {
        public int Id { get; set; }
        public string ShapeName { get; set; }
        public bool DisplayLabel { get; set; }
        public List<Tuple<string, string>> Attributes { get; set; }
        public abstract Rect BoundingBox { get; }

        /// <summary>The smallest rectangle holding the points; Rect.Empty for none.</summary>
        protected static Rect Bounds(IEnumerable<Point> points)
        {
            var rect = Rect.Empty;
            if (points != null)
            {
                foreach (var p in points)
                {
                    rect.Union(p);
                }
            }
            return rect;
        }
    }
}
