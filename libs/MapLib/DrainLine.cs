using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using MapLib.Design_Tools;

namespace MapLib
{
    /// <summary>
    /// A drain as a 3-D polyline in UTM; automatic drains also keep their unsmoothed points.
    /// </summary>
    public class DrainLine : NotifyPropertyChanged
    {
        /// <summary>
        /// The colour drains are drawn in unless given another.
        /// </summary>
        public static readonly System.Windows.Media.Color DefaultDrainColour = System.Windows.Media.Colors.Blue;

        private IList<XYZPoint> _points = new List<XYZPoint>();
        private List<XYZPoint> _autoDrainRawPoints;

        [XmlIgnore]
        public IList<XYZPoint> Points
        {
            get { return _points; }
            set { setValue(ref _points, value); }
        }

        /// <summary>
        /// The drain's cell-by-cell points before smoothing, kept for drains made automatically.
        /// </summary>
        public List<XYZPoint> AutoDrainRawPoints
        {
            get { return _autoDrainRawPoints; }
            set { setValue(ref _autoDrainRawPoints, value); }
        }
    

        private List<Point> _drainProfile;
        private DrainCreateMethod _createMethod = DrainCreateMethod.FromSurface;
        private bool _isRoad;
        private double _drainBottomWidth;
        private double _batterAnglePercentage = 25;
        private List<Point> _bankBottomPolygon;

        /// <summary>
        /// The long section: for each point, its distance along the drain (X) and the design
        /// height of the drain bottom there (Y); null until worked out.
        /// </summary>
        public List<Point> DrainProfile
        {
            get { return _drainProfile; }
            set { setValue(ref _drainProfile, value); }
        }

        public DrainCreateMethod CreateMethod
        {
            get { return _createMethod; }
            set { setValue(ref _createMethod, value); }
        }

        public bool IsRoad
        {
            get { return _isRoad; }
            set { setValue(ref _isRoad, value); }
        }

        /// <summary>
        /// Width of the drain bottom, in metres.
        /// </summary>
        public double DrainBottomWidth
        {
            get { return _drainBottomWidth; }
            set { setValue(ref _drainBottomWidth, value); }
        }

        /// <summary>
        /// Grade of the drain's side batters, in percent.
        /// </summary>
        public double BatterAnglePercentage
        {
            get { return _batterAnglePercentage; }
            set { setValue(ref _batterAnglePercentage, value); }
        }

        /// <summary>
        /// Outline of the bank bottom, worked out for display; not kept when saved.
        /// </summary>
        [XmlIgnore]
        public List<Point> BankBottomPolygon
        {
            get { return _bankBottomPolygon; }
            set { setValue(ref _bankBottomPolygon, value); }
        }

        /// <summary>
        /// The points the user placed (all the drain's points).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<XYZPoint> RealPoints => _points ?? Enumerable.Empty<XYZPoint>();

        /// <summary>
        /// Sets the long section from the surface under the points, lowered where needed so the
        /// drain falls at least minSlopePercent from each point to the next. With
        /// calcNextPointsUpToDrain a point off the surface takes the height carried down from the
        /// point before it; otherwise the profile is not set.
        /// </summary>
        public void SetDrainProfileFromSurface(RasterStoreFast raster, bool calcNextPointsUpToDrain, double minSlopePercent)
        {
            if (_points == null || _points.Count == 0)
            {
                DrainProfile = null;
                return;
            }
            var profile = new List<Point>(_points.Count);
            double distance = 0;
            double previous = double.NaN;
            for (int i = 0; i < _points.Count; i++)
            {
                if (i > 0)
                    distance += (_points[i].ToPoint() - _points[i - 1].ToPoint()).Length;
                double step = i > 0 ? (_points[i].ToPoint() - _points[i - 1].ToPoint()).Length : 0;
                var ground = raster.GetElevation(_points[i].ToPoint());
                double height;
                if (ground == null)
                {
                    if (!calcNextPointsUpToDrain || double.IsNaN(previous))
                    {
                        DrainProfile = null;
                        return;
                    }
                    height = previous - minSlopePercent / 100 * step;
                }
                else
                {
                    height = double.IsNaN(previous) ? ground.Value : Math.Min(ground.Value, previous - minSlopePercent / 100 * step);
                }
                profile.Add(new Point(distance, height));
                previous = height;
            }
            DrainProfile = profile;
        }

        /// <summary>
        /// Works the long section out again for drains not made from explicit points: from the
        /// working surface, falling from point to point. The length type and name are those the
        /// profile is shown with.
        /// </summary>
        public void RecalculateDrainProfileFromSettings(RasterStoreFast workingRaster, RasterStoreFast selectedSurfaceRaster, LengthTypes lengthType, bool calcNextPointsUpToDrain, string name, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (CreateMethod == DrainCreateMethod.ExplicitPoints)
            {
                double distance = 0;
                DrainProfile = _points.Select((p, i) =>
                {
                    if (i > 0)
                        distance += (p.ToPoint() - _points[i - 1].ToPoint()).Length;
                    return new Point(distance, p.Z);
                }).ToList();
                return;
            }
            SetDrainProfileFromSurface(workingRaster ?? selectedSurfaceRaster, calcNextPointsUpToDrain, 0);
        }

        /// <summary>
        /// The cells of the raster the drain may lower: those within half the bottom width plus the
        /// batter's reach of the drain line, the reach being how far the batter climbs from the
        /// lowest point of the long section to the highest cell near the drain.
        /// </summary>
        public BitArray2D getAffectedPixels(RasterStoreFast raster, CancellationToken cancellationToken)
        {
            var pixels = new BitArray2D(raster.ColumnCount, raster.RowCount);
            if (_points == null || _points.Count == 0 || DrainProfile == null)
                return pixels;
            double grade = Math.Max(1e-6, BatterAnglePercentage / 100);
            double maxHeight = raster.ZStatistics?.Maximum ?? 0;
            double minBottom = DrainProfile.Min(p => p.Y);
            double reach = DrainBottomWidth / 2 + Math.Max(0, maxHeight - minBottom) / grade + raster.CellWidth;
            var line = _points.Select(p => p.ToPoint()).ToList();
            var envelope = raster.Envelope;
            double north = envelope.Y + envelope.Height;
            double minX = line.Min(p => p.X) - reach, maxX = line.Max(p => p.X) + reach;
            double minY = line.Min(p => p.Y) - reach, maxY = line.Max(p => p.Y) + reach;
            int x0 = Math.Max(0, (int)Math.Floor((minX - envelope.X) / raster.CellWidth));
            int x1 = Math.Min(raster.ColumnCount - 1, (int)Math.Floor((maxX - envelope.X) / raster.CellWidth));
            int y0 = Math.Max(0, (int)Math.Floor((north - maxY) / raster.CellHeight));
            int y1 = Math.Min(raster.RowCount - 1, (int)Math.Floor((north - minY) / raster.CellHeight));
            for (int x = x0; x <= x1; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int y = y0; y <= y1; y++)
                {
                    var centre = raster.GridPoint2UTM(x, y);
                    if (nearestOnLine(line, centre).distance <= reach)
                        pixels[x, y] = true;
                }
            }
            return pixels;
        }

        /// <summary>
        /// The height the drain gives the ground at a UTM point: the long section's height at the
        /// nearest point of the drain, level across the bottom width and rising at the batter grade
        /// beyond it; the original height where that is lower. vectorValue gets the distance along
        /// the drain of that nearest point.
        /// </summary>
        public double GetVectorValue(RasterStoreFast raster, Point utm, double originalValue, ref double vectorValue)
        {
            if (_points == null || _points.Count == 0 || DrainProfile == null || DrainProfile.Count != _points.Count)
                return originalValue;
            var line = _points.Select(p => p.ToPoint()).ToList();
            var (distance, station, segment, fraction) = nearestOnLine(line, utm);
            vectorValue = station;
            double bottom = segment + 1 < DrainProfile.Count
                ? DrainProfile[segment].Y + fraction * (DrainProfile[segment + 1].Y - DrainProfile[segment].Y)
                : DrainProfile[segment].Y;
            double design = bottom + Math.Max(0, distance - DrainBottomWidth / 2) * BatterAnglePercentage / 100;
            return Math.Min(originalValue, design);
        }

        /// <summary>
        /// Distance from the point to the polyline, the distance along it of the nearest point, and
        /// that point's segment and place on the segment (0 to 1).
        /// </summary>
        private static (double distance, double station, int segment, double fraction) nearestOnLine(List<Point> line, Point point)
        {
            if (line.Count == 1)
                return ((point - line[0]).Length, 0, 0, 0);
            double best = double.MaxValue, bestStation = 0, bestFraction = 0, start = 0;
            int bestSegment = 0;
            for (int i = 0; i < line.Count - 1; i++)
            {
                var a = line[i];
                var ab = line[i + 1] - a;
                double length2 = ab.LengthSquared;
                double t = length2 > 0 ? Math.Max(0, Math.Min(1, ((point - a) * ab) / length2)) : 0;
                double d = (point - (a + t * ab)).Length;
                if (d < best)
                {
                    best = d;
                    bestSegment = i;
                    bestFraction = t;
                    bestStation = start + t * Math.Sqrt(length2);
                }
                start += Math.Sqrt(length2);
            }
            return (best, bestStation, bestSegment, bestFraction);
        }
    }
}
