/*
 * Describes a rectangular grid of parallel strips crossed by segments, centred on a UTM point and
 * turned by a bearing, and turns it into map geometry. The constructor restores cached properties
 * first and then applies the segment length, zone, hemisphere and centre passed in. SliceLines
 * returns the interior cut lines, and Boundary returns the closed outer ring. Both lay the grid
 * out with strips across x and segments along y, rotate each point by Bearing around the origin,
 * and then shift it by UtmCenter.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlGradeDesign.Windows.MultiSplitRegion
{
    public class StripsAndSegments : NotifyPropertyChanged, IHasUTMZoneUTMNS, ICacheable
    {
        private bool _allowMultipleSegments;

        private double _stripWidth;
        private double _segmentLength;
        private int _stripCount;
        /// <summary>
        /// Starts at 1, which gives no segment cut lines in SliceLines. Unlike StripCount it is not
        /// clamped, and values of 0 or below also give none.
        /// </summary>
        private int _segmentCount = 1;
        private double _bearing = 90;
        private int _uTMZone = -1;
        private string _uTMNS = "N";
        private Point _utmCenter;

        public StripsAndSegments(double segmentLength, Point centerUtm, int uTMZone, string uTMNS)
        {
            // Restoring comes first so that the constructor arguments set afterwards win over
            // anything the cache restores for the same properties.
            CacheUtil.RestoreFromCache(this);
            SegmentLength = segmentLength;
            UTMZone = uTMZone;
            UTMNS = uTMNS;
            UtmCenter = centerUtm;
        }

        /// <summary>
        ///     Allow or disable multiple segments
        /// </summary>
        public bool AllowMultipleSegments
        {
            get => _allowMultipleSegments;
            set => setValue(ref _allowMultipleSegments, value);
        }

        /// <summary>
        ///     Width of strip in meters
        /// </summary>
        [Cache(100)]
        public double StripWidth
        {
            get => _stripWidth;
            set => setValue(ref _stripWidth, value);
        }

        /// <summary>
        ///     Length of segn=ment in meters
        /// </summary>
        public double SegmentLength
        {
            get => _segmentLength;
            set => setValue(ref _segmentLength, value);
        }

        /// <summary>
        ///     Number of strips
        /// </summary>
        [Cache(10)]
        public int StripCount
        {
            get => _stripCount;
            // Values below 2 are raised to 2, so there is always at least one interior strip line;
            // setting 0 stores 2.
            set => setValue(ref _stripCount, Math.Max(value, 2));
        }

        /// <summary>
        ///     Number of Segments
        /// </summary>
        public int SegmentCount
        {
            get => _segmentCount;
            set => setValue(ref _segmentCount, value);
        }

        /// <summary>
        ///     Bearing, in degrees, of strips
        /// </summary>
        [Cache]
        public double Bearing
        {
            get => _bearing;
            set => setValue(ref _bearing, value);
        }

        /// <summary>
        ///     Center of grid
        /// </summary>
        public Point UtmCenter
        {
            get => _utmCenter;
            set => setValue(ref _utmCenter, value);
        }

        public int UTMZone
        {
            get => _uTMZone;
            set => setValue(ref _uTMZone, value, nameof(UtmCenter));
        }

        public string UTMNS
        {
            get => _uTMNS;
            set => setValue(ref _uTMNS, value, nameof(UtmCenter));
        }

        /// <summary>
        ///     Generate the lines defining the strips and segment boundaries
        /// </summary>
        /// <returns></returns>
        public List<List<Point>> SliceLines()
        {
            // Strip lines are added first and segment lines after, (StripCount - 1) +
            // (SegmentCount - 1) two-point lists in total.
            var lines = new List<List<Point>>();

            var stripsExcludingOuter = StripCount - 1;
            var segmentsExcludingOuter = SegmentCount - 1;

            // The full extents set how far each cut line reaches. With StripCount 4 and StripWidth
            // 10, initialX below is -10, so the strip lines fall at -10, 0 and 10 inside outer
            // edges at -20 and 20. At the minimum StripCount of 2, initialX is 0 and the single
            // line runs through the centre.
            var totalWidth = StripCount * StripWidth;
            var totalLength = SegmentCount * SegmentLength;

            // initial must be negative
            var initialX = -0.5 * StripWidth * (stripsExcludingOuter - 1);
            // Same centring for segments: with SegmentCount 3 and SegmentLength 20, initialY is
            // -10, giving lines at -10 and 10 inside edges at -30 and 30.
            var initialY = -0.5 * SegmentLength * (segmentsExcludingOuter - 1);

            double x, y;

            // Each strip line spans the full length along y before rotation; both ends are rotated
            // by Bearing and then offset by UtmCenter.
            for (var i = 0; i < stripsExcludingOuter; i++)
            {
                //-0.5x,-0.5y
                x = initialX + i * StripWidth;
                y = -0.5 * totalLength;
                var p0 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

                //-0.5x, +0.5y
                x = initialX + i * StripWidth;
                y = 0.5 * totalLength;
                var p1 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

                lines.Add(new List<Point>
                {
                    new Point(UtmCenter.X + p0.X, UtmCenter.Y + p0.Y),
                    new Point(UtmCenter.X + p1.X, UtmCenter.Y + p1.Y)
                });
            }

            // Segment lines span the full width at each interior y; when SegmentCount is 1 or less
            // this loop does not run.
            for (var i = 0; i < segmentsExcludingOuter; i++)
            {
                //-0.5x,-0.5y
                x = -0.5 * totalWidth;
                y = initialY + i * SegmentLength;
                var p0 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

                //-0.5x, +0.5y
                x = 0.5 * totalWidth;
                y = initialY + i * SegmentLength;
                var p1 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

                lines.Add(new List<Point>
                {
                    new Point(UtmCenter.X + p0.X, UtmCenter.Y + p0.Y),
                    new Point(UtmCenter.X + p1.X, UtmCenter.Y + p1.Y)
                });
            }

            return lines;
        }

        /// <summary>
        /// Reads every value from the argument rather than from this instance. Before rotation the
        /// corners go (-w/2,-l/2), (-w/2,+l/2), (+w/2,+l/2), (+w/2,-l/2), and the first corner is
        /// repeated at the end to close the ring. For example, 3 strips of 10 and 2 segments of 25
        /// give w 30 and l 50.
        /// </summary>
        public List<Point> Boundary(StripsAndSegments sliceVariables)
        {
            //Create vertices to outer region
            var width = sliceVariables.StripCount * sliceVariables.StripWidth;
            var length = sliceVariables.SegmentCount * sliceVariables.SegmentLength;

            double x, y;
            x = -0.5 * width;
            y = -0.5 * length;
            var p0 = CommonLib.HelperCode.UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

            y = 0.5 * length;
            var p1 = CommonLib.HelperCode.UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

            x = 0.5 * width;
            y = 0.5 * length;
            var p2 = CommonLib.HelperCode.UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

            y = -0.5 * length;
            var p3 = CommonLib.HelperCode.UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

            return new List<Point>
            {
                new Point(sliceVariables.UtmCenter.X + p0.X, sliceVariables.UtmCenter.Y + p0.Y),
                new Point(sliceVariables.UtmCenter.X + p1.X, sliceVariables.UtmCenter.Y + p1.Y),
                new Point(sliceVariables.UtmCenter.X + p2.X, sliceVariables.UtmCenter.Y + p2.Y),
                new Point(sliceVariables.UtmCenter.X + p3.X, sliceVariables.UtmCenter.Y + p3.Y),
                new Point(sliceVariables.UtmCenter.X + p0.X, sliceVariables.UtmCenter.Y + p0.Y)
            };
        }
    }
}
