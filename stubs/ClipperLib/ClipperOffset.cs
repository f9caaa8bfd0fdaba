// Stand-in for clipper_library's ClipperLib.ClipperOffset: the offsetting is handed to the served
// Clipper2 (Clipper2Lib.ClipperOffset).
using System.Collections.Generic;
using System.Linq;

namespace ClipperLib
{
    /// <summary>
    /// Offsets (grows or shrinks) the paths added to it by a distance.
    /// </summary>
    public class ClipperOffset
    {
        private readonly Clipper2Lib.ClipperOffset _offset;

        /// <param name="miterLimit">how far (in multiples of the distance) a mitred corner may reach before it is squared off</param>
        /// <param name="arcTolerance">how far a rounded edge may stray from the true arc</param>
        public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
        {
            _offset = new Clipper2Lib.ClipperOffset(miterLimit, arcTolerance);
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            var path64 = new Clipper2Lib.Path64(path.Select(p => new Clipper2Lib.Point64(p.X, p.Y)));
            _offset.AddPath(path64, toJoinType(joinType), toEndType(endType));
        }

        /// <summary>
        /// Replaces the solution's paths with the offset of the paths added, by delta.
        /// </summary>
        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            var result = new Clipper2Lib.Paths64();
            _offset.Execute(delta, result);
            solution = result.Select(p => p.Select(q => new IntPoint(q.X, q.Y)).ToList()).ToList();
        }

        private static Clipper2Lib.JoinType toJoinType(JoinType joinType)
        {
            switch (joinType)
            {
                case JoinType.jtSquare:
                    return Clipper2Lib.JoinType.Square;
                case JoinType.jtRound:
                    return Clipper2Lib.JoinType.Round;
                default:
                    return Clipper2Lib.JoinType.Miter;
            }
        }

        private static Clipper2Lib.EndType toEndType(EndType endType)
        {
            switch (endType)
            {
                case EndType.etClosedPolygon:
                    return Clipper2Lib.EndType.Polygon;
                case EndType.etClosedLine:
                    return Clipper2Lib.EndType.Joined;
                case EndType.etOpenButt:
                    return Clipper2Lib.EndType.Butt;
                case EndType.etOpenSquare:
                    return Clipper2Lib.EndType.Square;
                default:
                    return Clipper2Lib.EndType.Round;
            }
        }
    }
}
