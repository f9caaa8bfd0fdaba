using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Where points lie against a sweep line (distance along it, offset across it, positive to
    /// the right going along it) and the profile there, blended between the profiles around.
    /// </summary>
    internal class SweepGeometry
    {
        private readonly List<Point> _line;
        private readonly List<double> _heights;
        private readonly List<double> _stations;
        private readonly List<SweepProfile> _profiles;

        private SweepGeometry(List<Point> line, List<double> heights, List<SweepProfile> profiles)
        {
            _line = line;
            _heights = heights;
            _profiles = profiles;
            _stations = new List<double> { 0 };
            for (int i = 1; i < line.Count; i++)
                _stations.Add(_stations[i - 1] + (line[i] - line[i - 1]).Length);
            IsClosed = line.Count > 3 && (line[0] - line[line.Count - 1]).Length < 1e-9;
        }

        /// <summary>
        /// Null when the line has fewer than two distinct points or no profile with nodes.
        /// </summary>
        public static SweepGeometry Create(SweepLine sweepLine)
        {
            var points = sweepLine.Points?.ToList();
            var profiles = sweepLine.Profiles?.Where(p => p?.Nodes.Count > 0).OrderBy(p => p.Distance).ToList();
            if (points == null || profiles == null || profiles.Count == 0)
                return null;
            var line = new List<Point>();
            var heights = new List<double>();
            foreach (var point in points)
            {
                var flat = new Point(point.X, point.Y);
                if (line.Count > 0 && (flat - line[line.Count - 1]).Length < 1e-9)
                    continue;
                line.Add(flat);
                heights.Add(point.Z);
            }
            if (sweepLine.IsPolygon && line.Count > 2 && (line[0] - line[line.Count - 1]).Length >= 1e-9)
            {
                line.Add(line[0]);
                heights.Add(heights[0]);
            }
            return line.Count < 2 ? null : new SweepGeometry(line, heights, profiles);
        }

        public bool IsClosed { get; }

        public double Length => _stations[_stations.Count - 1];

        public IEnumerable<Point> Line => _line;

        /// <summary>
        /// The nearest point of the line: its distance along, the signed offset to the point, the
        /// line's height there; outside is set when the point lies beyond an open line's ends.
        /// </summary>
        public (double station, double offset, double lineHeight, bool outside) Locate(Point point)
        {
            double best = double.MaxValue;
            (double station, double offset, double lineHeight, bool outside) result = default;
            for (int i = 0; i < _line.Count - 1; i++)
            {
                var a = _line[i];
                var ab = _line[i + 1] - a;
                double length = ab.Length;
                double raw = ((point - a) * ab) / (length * length);
                double t = Math.Max(0, Math.Min(1, raw));
                var foot = a + t * ab;
                double distance = (point - foot).Length;
                if (distance < best - 1e-12)
                {
                    best = distance;
                    // The right of the direction of travel is (dy, -dx).
                    double offset = ((point - a).X * ab.Y - (point - a).Y * ab.X) / length;
                    bool outside = !IsClosed && ((i == 0 && raw < 0) || (i == _line.Count - 2 && raw > 1));
                    result = (_stations[i] + t * length, offset, _heights[i] + t * (_heights[i + 1] - _heights[i]), outside);
                }
            }
            return result;
        }

        /// <summary>
        /// The profiles around a distance along the line and the weight of the second.
        /// </summary>
        private (SweepProfile first, SweepProfile second, double weight) around(double station)
        {
            if (station <= _profiles[0].Distance)
                return (_profiles[0], _profiles[0], 0);
            for (int i = 0; i < _profiles.Count - 1; i++)
            {
                if (station <= _profiles[i + 1].Distance)
                {
                    double span = _profiles[i + 1].Distance - _profiles[i].Distance;
                    return (_profiles[i], _profiles[i + 1], span > 0 ? (station - _profiles[i].Distance) / span : 0);
                }
            }
            var last = _profiles[_profiles.Count - 1];
            return (last, last, 0);
        }

        /// <summary>
        /// The blended profile height at an offset.
        /// </summary>
        public double ProfileHeight(double station, double offset)
        {
            var (first, second, weight) = around(station);
            double a = first.GetElevationAtOffset(offset);
            return weight == 0 ? a : (1 - weight) * a + weight * second.GetElevationAtOffset(offset);
        }

        /// <summary>
        /// The blended offsets of the profile's end nodes.
        /// </summary>
        public (double left, double right) Extent(double station)
        {
            var (first, second, weight) = around(station);
            double left = (1 - weight) * first.Nodes[0].X + weight * second.Nodes[0].X;
            double right = (1 - weight) * first.Nodes[first.Nodes.Count - 1].X + weight * second.Nodes[second.Nodes.Count - 1].X;
            return (left, right);
        }

        /// <summary>
        /// The batter of the nearer profile on the given side.
        /// </summary>
        public SweepBatter Batter(double station, bool left)
        {
            var (first, second, weight) = around(station);
            var profile = weight < 0.5 ? first : second;
            return left ? profile.BatterLeft : profile.BatterRight;
        }

        /// <summary>
        /// The widest reach of the profiles from the line, and the longest batter minimum length.
        /// </summary>
        public (double reach, double minLength) Reach()
        {
            double reach = _profiles.Max(p => Math.Max(Math.Abs(p.Nodes[0].X), Math.Abs(p.Nodes[p.Nodes.Count - 1].X)));
            double minLength = _profiles.Max(p => Math.Max(p.BatterLeft.MinLength, p.BatterRight.MinLength));
            return (reach, minLength);
        }

        public double MinimumBatterAngle()
        {
            return _profiles.Min(p => new[] { p.BatterLeft.Cut, p.BatterLeft.Fill, p.BatterRight.Cut, p.BatterRight.Fill }.Select(Math.Abs).Min());
        }

        public (double min, double max) HeightRange()
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (var profile in _profiles)
            {
                foreach (var node in profile.Nodes)
                {
                    min = Math.Min(min, _heights.Min() + node.EffectiveY);
                    max = Math.Max(max, _heights.Max() + node.EffectiveY);
                }
            }
            return (min, max);
        }
    }
}
