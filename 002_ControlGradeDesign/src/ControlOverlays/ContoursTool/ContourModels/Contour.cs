using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using Shapes;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// One contour bank: where it starts on its set's start line (StartDistance, a rise or a
    /// distance along the line), the paths traced from there to its left and right at the set's
    /// grade, the bank swept along them, and the water it carries.
    /// </summary>
    public class Contour : NotifyPropertyChanged
    {
        private double _startDistance;
        private List<XYZPoint> _pathLeft;
        private List<XYZPoint> _pathRight;
        private ContourStopReason _leftStopReason = ContourStopReason.NotStopped;
        private ContourStopReason _rightStopReason = ContourStopReason.NotStopped;
        private Handedness _direction = Handedness.Both;
        private SweepLineForContour _sweepLine;
        private List<Point> _leftAccumulations;
        private List<Point> _rightAccumulations;
        private List<Point> _accumulatedAreaDataUserUnits;
        private bool _hasWaterBreach;
        private bool _hasWaterErosion;
        private string _summary;
        private readonly Dictionary<SweepProfile, SectionFlow> _flows = new Dictionary<SweepProfile, SectionFlow>();

        public Contour()
        {
            SweepLine = new SweepLineForContour();
            SweepLine.Profiles.Add(CreateDefaultProfile());
        }

        public Contour(double startDistance)
            : this()
        {
            _startDistance = startDistance;
        }

        /// <summary>
        /// A bank on the downhill side (left) of a channel whose floor is the contour: the crest
        /// 2 m wide and 0.6 m up, the channel floor 2 m wide, batters of 3 to 1.
        /// </summary>
        public static SweepProfile CreateDefaultProfile()
        {
            double batter = Math.Atan(1.0 / 3) * 180 / Math.PI;
            return new SweepProfile(new[] { new Point(-4, 0.6), new Point(-2, 0.6), new Point(0, 0), new Point(2, 0) })
            {
                UserEnteredContourDistance = 0,
                BatterLeft = new SweepBatter { Cut = batter, Fill = batter },
                BatterRight = new SweepBatter { Cut = batter, Fill = batter },
            };
        }

        #region Paths

        public double StartDistance
        {
            get => _startDistance;
            set => setValue(ref _startDistance, value);
        }

        public List<XYZPoint> PathLeft
        {
            get => _pathLeft;
            set => setValue(ref _pathLeft, value, nameof(PathLeft), nameof(PathLeft2D), nameof(HasLeftResults));
        }

        public List<XYZPoint> PathRight
        {
            get => _pathRight;
            set => setValue(ref _pathRight, value, nameof(PathRight), nameof(PathRight2D), nameof(HasRightResults));
        }

        [JsonIgnore]
        public List<Point> PathLeft2D => PathLeft?.Select(p => p.ToPoint()).ToList() ?? new List<Point>();

        [JsonIgnore]
        public List<Point> PathRight2D => PathRight?.Select(p => p.ToPoint()).ToList() ?? new List<Point>();

        public ContourStopReason LeftStopReason
        {
            get => _leftStopReason;
            set => setValue(ref _leftStopReason, value);
        }

        public ContourStopReason RightStopReason
        {
            get => _rightStopReason;
            set => setValue(ref _rightStopReason, value);
        }

        public bool HasLeftResults => PathLeft?.Count > 1;

        public bool HasRightResults => PathRight?.Count > 1;

        /// <summary>
        /// The sides traced.
        /// </summary>
        public Handedness Direction
        {
            get => _direction;
            set => setValue(ref _direction, value);
        }

        /// <summary>
        /// The whole contour from its left end through its start to its right end; reversed when
        /// the start line runs downhill, so that uphill is always on the same side of it.
        /// </summary>
        public List<XYZPoint> GetPath(bool isUphill)
        {
            var path = new List<XYZPoint>();
            if (HasLeftResults)
                path.AddRange(Enumerable.Reverse(PathLeft));
            if (HasRightResults)
                path.AddRange(HasLeftResults ? PathRight.Skip(1) : PathRight);
            if (!isUphill)
                path.Reverse();
            return path;
        }

        /// <summary>
        /// The bank's sweep line: the path, reversed (uphill to its right), with the sections.
        /// </summary>
        public SweepLineForContour SweepLine
        {
            get => _sweepLine;
            set => setValue(ref _sweepLine, value ?? new SweepLineForContour());
        }

        /// <summary>
        /// Puts the path on the sweep line and each section where the user placed it along the
        /// contour.
        /// </summary>
        public void UpdateSweepLine(bool isUphill)
        {
            var path = GetPath(isUphill).Select(p => p.ToPoint3D()).Reverse().ToList();
            SweepLine.Points = path;
            foreach (var profile in SweepLine.Profiles)
                profile.Distance = ContourSweepDistance.Convert(this, isUphill, profile.UserEnteredContourDistance.GetValueOrDefault());
        }

        public string GetNameForStats(string lengthUnits)
        {
            return $"Contour @ {StartDistance.Meters2ChosenLengthUnits():0.##}{lengthUnits}";
        }

        #endregion

        #region Summary

        /// <summary>
        /// The contour's length and fall and the ground along it (see UpdateSummary).
        /// </summary>
        public string Summary
        {
            get => _summary;
            set => setValue(ref _summary, value);
        }

        /// <summary>
        /// Works out the summary against the surface: length, fall of the design, and how far the
        /// design lies below or above the ground on average; with the water, the catchment.
        /// </summary>
        public void UpdateSummary(RasterStoreFast raster, bool withHydraulics)
        {
            var path = GetPath(true);
            if (path.Count < 2)
            {
                Summary = null;
                return;
            }
            double length = path.Select(p => p.ToPoint()).ToList().Length();
            double fall = path.Max(p => p.Z) - path.Min(p => p.Z);
            var differences = raster == null ? new List<double>()
                : path.Select(p => raster.GetElevation(p.ToPoint()) is double ground ? (double?)(p.Z - ground) : null).Where(d => d.HasValue).Select(d => d.Value).ToList();
            var sb = new StringBuilder();
            sb.Append($"Length {length.FormatAsChosenLengthUnits("N1")}, fall {fall.FormatAsChosenLengthUnits("N2")}");
            if (differences.Count > 0)
                sb.Append($", design to ground {differences.Average().FormatAsChosenLengthUnits("N2")} on average");
            if (withHydraulics && AccumulatedAreaDataUserUnits?.Count > 0)
                sb.Append($", catchment {AccumulatedAreaDataUserUnits.Max(p => p.Y):N2} {Units.CurrentAreaUnitAbbreviation()}");
            Summary = sb.ToString();
        }

        /// <summary>
        /// The contour's points (with the design and ground heights and the distance along it)
        /// as a table; interpolated, a point every sampleDistance instead of the traced ones.
        /// </summary>
        public void AppendGeometrySummary(StringBuilder sb, RasterStoreFast sourceRaster, string delimiter, bool showUnits, bool interpolate, double sampleDistance)
        {
            string length = showUnits ? " (" + Units.CurrentLengthUnitAbbreviation() + ")" : string.Empty;
            sb.AppendLine(GetNameForStats(showUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty));
            sb.AppendLine(string.Join(delimiter, "Point", "Easting", "Northing", "Distance" + length, "Design" + length, "Ground" + length));
            var path = GetPath(true);
            if (path.Count == 0)
                return;
            var points = path;
            if (interpolate && sampleDistance > 0)
                points = samplePath(path, sampleDistance);
            double distance = 0;
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0)
                    distance += (points[i].ToPoint() - points[i - 1].ToPoint()).Length;
                var ground = sourceRaster?.GetElevation(points[i].ToPoint());
                sb.AppendLine(string.Join(delimiter,
                    (i + 1).ToString(),
                    points[i].X.ToString("F2"),
                    points[i].Y.ToString("F2"),
                    distance.Meters2ChosenLengthUnits().ToString("F2"),
                    points[i].Z.Meters2ChosenLengthUnits().ToString("F3"),
                    ground.HasValue ? ground.Value.Meters2ChosenLengthUnits().ToString("F3") : "-"));
            }
        }

        /// <summary>
        /// Points every step along the path, the heights read linearly between its points.
        /// </summary>
        private static List<XYZPoint> samplePath(List<XYZPoint> path, double step)
        {
            var result = new List<XYZPoint> { path[0] };
            double carried = 0;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                double segment = (b.ToPoint() - a.ToPoint()).Length;
                double at = step - carried;
                while (at <= segment)
                {
                    double f = segment == 0 ? 0 : at / segment;
                    result.Add(new XYZPoint(a.X + f * (b.X - a.X), a.Y + f * (b.Y - a.Y), a.Z + f * (b.Z - a.Z)));
                    at += step;
                }
                carried = segment - (at - step);
            }
            var last = path[path.Count - 1];
            if (!result[result.Count - 1].Equals(last))
                result.Add(last);
            return result;
        }

        /// <summary>
        /// The sections of the bank: where each is and its nodes, and with the water the flow
        /// through it.
        /// </summary>
        public void AppendSectionSummary(StringBuilder sb, bool withHydraulics, string delimiter, bool showUnits)
        {
            string unit = showUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty;
            sb.AppendLine(GetNameForStats(unit));
            foreach (var profile in SweepLine.Profiles)
            {
                var at = profile.UserEnteredContourDistance.GetValueOrDefault();
                sb.Append(profile.Name).Append(" @ ").Append(delimiter).Append(at.Meters2ChosenLengthUnits().ToString("0.##")).Append(unit);
                sb.Append(delimiter).Append("nodes:");
                foreach (var node in profile.Nodes)
                    sb.Append(delimiter).Append($"({node.X.Meters2ChosenLengthUnits():0.##} {node.EffectiveY.Meters2ChosenLengthUnits():0.##})");
                if (withHydraulics && _flows.TryGetValue(profile, out var flow))
                    sb.Append(delimiter).Append(flow.Describe(delimiter, showUnits));
                sb.AppendLine();
            }
        }

        /// <summary>
        /// The catchment on each side and the flow through each section.
        /// </summary>
        public void AppendWaterSummary(StringBuilder sb, string delimiter, bool showUnits)
        {
            string area = showUnits ? " " + Units.CurrentAreaUnitAbbreviation() : string.Empty;
            sb.AppendLine(GetNameForStats(showUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty));
            if (AccumulatedAreaDataUserUnits?.Count > 0)
            {
                var left = AccumulatedAreaDataUserUnits.Where(p => p.X <= 0).Select(p => p.Y).DefaultIfEmpty(0).Max();
                var right = AccumulatedAreaDataUserUnits.Where(p => p.X >= 0).Select(p => p.Y).DefaultIfEmpty(0).Max();
                sb.Append("Catchment left: ").Append(delimiter).AppendLine($"{left:N2}{area}");
                sb.Append("Catchment right: ").Append(delimiter).AppendLine($"{right:N2}{area}");
            }
            if (HasWaterBreach)
                sb.AppendLine("Water breaches the bank");
            if (HasWaterErosion)
                sb.AppendLine("Water flows fast enough to erode");
            foreach (var profile in SweepLine.Profiles)
            {
                if (_flows.TryGetValue(profile, out var flow))
                    sb.Append(profile.Name).Append(": ").Append(delimiter).AppendLine(flow.Describe(delimiter, showUnits));
            }
        }

        #endregion

        #region Water

        /// <summary>
        /// The catchment area (m²) whose water has reached each distance (m) along the left path,
        /// as (distance, area).
        /// </summary>
        [JsonIgnore]
        public List<Point> LeftAccumulations
        {
            get => _leftAccumulations;
            set => setValue(ref _leftAccumulations, value);
        }

        [JsonIgnore]
        public List<Point> RightAccumulations
        {
            get => _rightAccumulations;
            set => setValue(ref _rightAccumulations, value);
        }

        /// <summary>
        /// The accumulated catchment along the whole contour in the chosen units: X the distance
        /// from the start (negative to the left), Y the area.
        /// </summary>
        [JsonIgnore]
        public List<Point> AccumulatedAreaDataUserUnits
        {
            get => _accumulatedAreaDataUserUnits;
            set => setValue(ref _accumulatedAreaDataUserUnits, value);
        }

        [JsonIgnore]
        public bool HasWaterBreach
        {
            get => _hasWaterBreach;
            set => setValue(ref _hasWaterBreach, value);
        }

        [JsonIgnore]
        public bool HasWaterErosion
        {
            get => _hasWaterErosion;
            set => setValue(ref _hasWaterErosion, value);
        }

        /// <summary>
        /// Whether the water data covers every traced side.
        /// </summary>
        [JsonIgnore]
        public bool HasAccumulations => (!HasLeftResults || LeftAccumulations != null) && (!HasRightResults || RightAccumulations != null);

        /// <summary>
        /// The catchment (m²) drained to the contour at a distance along it (negative to the
        /// left), read linearly between the accumulation points.
        /// </summary>
        public double AccumulatedAreaAt(double contourDistance)
        {
            var side = contourDistance < 0 || (contourDistance == 0 && !HasRightResults) ? LeftAccumulations : RightAccumulations;
            if (side == null || side.Count == 0)
                return 0;
            return PolyLineUtils.InterpolateForY(side, Math.Abs(contourDistance), out _);
        }

        /// <summary>
        /// Rebuilds the accumulations in the chosen units from the ones in metres.
        /// </summary>
        public void RefreshAccumulatedAreaDataUserUnits()
        {
            var data = new List<Point>();
            if (LeftAccumulations != null)
                data.AddRange(LeftAccumulations.Select(p => new Point(-p.X.Meters2ChosenLengthUnits(), p.Y.SquareMeters2ChosenAreaUnits())).Reverse());
            if (RightAccumulations != null)
                data.AddRange(RightAccumulations.Select(p => new Point(p.X.Meters2ChosenLengthUnits(), p.Y.SquareMeters2ChosenAreaUnits())));
            AccumulatedAreaDataUserUnits = data;
        }

        /// <summary>
        /// Works out the water in each section: the flow from the rainfall on the catchment
        /// there, the depth at which the section carries it at the grade (Manning), and whether
        /// the water tops the bank (breach) or runs faster than erodes. The sections get the water
        /// and breach outlines and the text shown with them.
        /// </summary>
        public void RecalculateSectionFlows(double rainfallMetersPerHour, double manningsRoughness, double gradePercent, double maxVelocityMetersPerSecond)
        {
            _flows.Clear();
            bool breach = false, erosion = false;
            foreach (var profile in SweepLine.Profiles)
            {
                var flowRate = rainfallMetersPerHour / 3600 * AccumulatedAreaAt(profile.UserEnteredContourDistance.GetValueOrDefault());
                var flow = SectionFlow.Solve(profile, flowRate, manningsRoughness, gradePercent, maxVelocityMetersPerSecond);
                _flows[profile] = flow;
                profile.WaterShapes = flow.WaterShape == null ? null : new List<List<Point>> { flow.WaterShape };
                profile.BreachShapes = flow.BreachShape == null ? null : new List<List<Point>> { flow.BreachShape };
                profile.WaterAnnotation = flow.Describe("\n", true);
                profile.staleWaterSolution = false;
                breach |= flow.Breached;
                erosion |= flow.Eroding;
            }
            HasWaterBreach = breach;
            HasWaterErosion = erosion;
        }

        /// <summary>
        /// Clears the water of the sections.
        /// </summary>
        public void ClearSectionFlows()
        {
            _flows.Clear();
            foreach (var profile in SweepLine.Profiles)
            {
                profile.WaterShapes = null;
                profile.BreachShapes = null;
                profile.WaterAnnotation = null;
            }
            HasWaterBreach = false;
            HasWaterErosion = false;
        }

        /// <summary>
        /// Markers on the map at the sections the water breaches (red) or erodes (orange).
        /// </summary>
        public List<IShape> GetBreachAndErodePaths(bool isUphill, ref int shapeId)
        {
            var shapes = new List<IShape>();
            var line = SweepLine.Points2D.ToList();
            if (line.Count < 2)
                return shapes;
            foreach (var profile in SweepLine.Profiles)
            {
                if (!_flows.TryGetValue(profile, out var flow) || !(flow.Breached || flow.Eroding))
                    continue;
                double distance = ContourSweepDistance.Convert(this, isUphill, profile.UserEnteredContourDistance.GetValueOrDefault());
                var at = line.PointAtDistanceAlongLine(Math.Max(0, distance));
                var brush = new SolidColorBrush(flow.Breached ? Colors.Red : Colors.Orange);
                shapes.Add(new ShapeCircle(at, 8, brush, flow.Breached ? "breach" : "erosion") { Id = shapeId++ });
            }
            return shapes;
        }

        /// <summary>
        /// The water in one section.
        /// </summary>
        private class SectionFlow
        {
            public double FlowRate;
            public double Velocity;
            public double Depth;
            public bool Breached;
            public bool Eroding;
            public List<Point> WaterShape;
            public List<Point> BreachShape;

            public string Describe(string delimiter, bool showUnits)
            {
                string velocityUnit = showUnits ? " " + Units.CurrentVelocityUnitAbbreviation() : string.Empty;
                string flow = $"{FlowRate:N3}" + (showUnits ? " m³/s" : string.Empty);
                string depth = showUnits ? Depth.FormatAsChosenLengthUnits("N2") : Depth.Meters2ChosenLengthUnits().ToString("N2");
                var text = string.Join(delimiter, "Flow " + flow, $"Velocity {Velocity.MetersPerSecond2ChosenVelocityUnits():N2}{velocityUnit}", "Depth " + depth);
                if (Breached)
                    text += delimiter + "Breached";
                else if (Eroding)
                    text += delimiter + "Eroding";
                return text;
            }

            /// <summary>
            /// The section as heights across it (offsets in metres, 0 the contour): the profile's
            /// nodes, and past its ends its batters running to the ground, which rises across the
            /// section at the prevailing slope (towards positive offsets).
            /// </summary>
            private static double height(SweepProfile profile, double x)
            {
                var first = profile.Nodes[0];
                var last = profile.Nodes[profile.Nodes.Count - 1];
                double ground(double at) => profile.PrevailingSlope / 100 * at;
                if (x >= first.X && x <= last.X)
                    return profile.GetElevationAtOffset(x);
                bool right = x > last.X;
                var end = right ? last : first;
                var batter = right ? profile.BatterRight : profile.BatterLeft;
                double distance = Math.Abs(x - end.X);
                double groundThere = ground(x);
                bool cutting = groundThere > end.EffectiveY;
                double slope = Math.Tan(Math.Max(0.1, Math.Min(89.9, cutting ? batter.Cut : batter.Fill)) * Math.PI / 180);
                double design = cutting ? end.EffectiveY + distance * slope : end.EffectiveY - distance * slope;
                return cutting ? Math.Min(design, groundThere) : Math.Max(design, groundThere);
            }

            public static SectionFlow Solve(SweepProfile profile, double flowRate, double roughness, double gradePercent, double maxVelocity)
            {
                var result = new SectionFlow { FlowRate = flowRate };
                if (profile.Nodes.Count < 2 || flowRate <= 0)
                    return result;
                const int samples = 400;
                const double reach = 30;
                double x0 = profile.Nodes[0].X - reach, x1 = profile.Nodes[profile.Nodes.Count - 1].X + reach;
                var section = new List<Point>(samples + 1);
                for (int i = 0; i <= samples; i++)
                {
                    double x = x0 + (x1 - x0) * i / samples;
                    section.Add(new Point(x, height(profile, x)));
                }
                // The channel is the lowest point within the profile's own nodes.
                int lowest = -1;
                for (int i = 0; i < section.Count; i++)
                {
                    if (section[i].X >= profile.Nodes[0].X && section[i].X <= profile.Nodes[profile.Nodes.Count - 1].X
                        && (lowest < 0 || section[i].Y < section[lowest].Y))
                        lowest = i;
                }
                double leftCrest = section.Take(lowest + 1).Max(p => p.Y);
                double rightCrest = section.Skip(lowest).Max(p => p.Y);
                double top = Math.Min(leftCrest, rightCrest);
                double bottom = section[lowest].Y;
                double slope = Math.Max(1e-5, Math.Abs(gradePercent) / 100);
                double n = roughness > 0 ? roughness : 0.03;

                double capacity(double level, out double area, out List<Point> shape)
                {
                    shape = wetted(section, lowest, level, out area, out double perimeter);
                    return area <= 0 || perimeter <= 0 ? 0 : area * Math.Pow(area / perimeter, 2.0 / 3) * Math.Sqrt(slope) / n;
                }

                double full = capacity(top, out double fullArea, out var fullShape);
                if (full < flowRate)
                {
                    result.Breached = true;
                    result.Depth = top - bottom;
                    result.WaterShape = fullShape;
                    result.Velocity = fullArea > 0 ? full / fullArea : 0;
                    result.BreachShape = spill(section, lowest, top, leftCrest <= rightCrest);
                }
                else
                {
                    double low = bottom, high = top, area = 0;
                    List<Point> shape = null;
                    for (int i = 0; i < 60; i++)
                    {
                        double level = (low + high) / 2;
                        if (capacity(level, out area, out shape) < flowRate)
                            low = level;
                        else
                            high = level;
                    }
                    capacity(high, out area, out shape);
                    result.Depth = high - bottom;
                    result.WaterShape = shape;
                    result.Velocity = area > 0 ? flowRate / area : 0;
                }
                result.Eroding = maxVelocity > 0 && result.Velocity > maxVelocity;
                return result;
            }

            /// <summary>
            /// The water below the level around the lowest point: its outline (along the section
            /// from one water's edge to the other), area and wetted perimeter.
            /// </summary>
            private static List<Point> wetted(List<Point> section, int lowest, double level, out double area, out double perimeter)
            {
                area = 0;
                perimeter = 0;
                int left = lowest, right = lowest;
                while (left > 0 && section[left - 1].Y < level)
                    left--;
                while (right < section.Count - 1 && section[right + 1].Y < level)
                    right++;
                var shape = new List<Point>();
                shape.Add(left > 0 ? edge(section[left - 1], section[left], level) : new Point(section[left].X, level));
                for (int i = left; i <= right; i++)
                    shape.Add(section[i]);
                shape.Add(right < section.Count - 1 ? edge(section[right + 1], section[right], level) : new Point(section[right].X, level));
                for (int i = 1; i < shape.Count; i++)
                {
                    var a = shape[i - 1];
                    var b = shape[i];
                    area += (b.X - a.X) * ((level - a.Y) + (level - b.Y)) / 2;
                    perimeter += (b - a).Length;
                }
                return shape;
            }

            /// <summary>
            /// Where the section between dry point a and wet point b meets the level.
            /// </summary>
            private static Point edge(Point dry, Point wet, double level)
            {
                double f = dry.Y == wet.Y ? 0 : (level - wet.Y) / (dry.Y - wet.Y);
                return new Point(wet.X + f * (dry.X - wet.X), level);
            }

            /// <summary>
            /// The water running over the lower crest and down the far side of it.
            /// </summary>
            private static List<Point> spill(List<Point> section, int lowest, double crest, bool overLeft)
            {
                var shape = new List<Point>();
                int step = overLeft ? -1 : 1;
                int i = lowest;
                while (i + step >= 0 && i + step < section.Count && section[i].Y < crest)
                    i += step;
                for (int count = 0; i >= 0 && i < section.Count && count < 40; i += step, count++)
                    shape.Add(new Point(section[i].X, section[i].Y + 0.05));
                return shape.Count > 1 ? shape : null;
            }
        }

        #endregion
    }
}
