using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace MapLib.Design_Tools
{
    public static class EditBoundaryMath
    {
        /// <summary>
        /// The polygons grown outwards by delta (inwards when negative), in the polygons' whole
        /// units, with corners joined as asked; polygons that shrink away are gone from the result.
        /// </summary>
        public static List<List<IntBoundaryPoint>> OffsetPolygons(List<List<IntBoundaryPoint>> polygons, double delta, JoinBoundaryType joinType)
        {
            var paths = new Paths64(polygons.Select(polygon => new Path64(polygon.Select(p => new Point64(p.X, p.Y)))));
            var join = joinType == JoinBoundaryType.Round ? JoinType.Round : joinType == JoinBoundaryType.Miter ? JoinType.Miter : JoinType.Square;
            var offset = Clipper.InflatePaths(paths, delta, join, EndType.Polygon);
            return offset.Select(path => path.Select(p => new IntBoundaryPoint(p.X, p.Y)).ToList()).ToList();
        }
    }
}
