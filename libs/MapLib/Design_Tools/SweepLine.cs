using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A line (UTM points with the design height of the line at each) along which cross-section
    /// profiles are swept to make a design surface (see SweepDesign). Each profile applies at its
    /// Distance along the line; between two profiles the heights blend from one to the other.
    /// </summary>
    public class SweepLine : NotifyPropertyChanged
    {
        /// <summary>
        /// How a line's design meets the surface: Normal and Priority set the cells they cover,
        /// CutOnly only lowers them.
        /// </summary>
        public enum SweepLineType
        {
            Normal,
            Priority,
            CutOnly,
        }

        private IEnumerable<Point3D> _points = new List<Point3D>();
        private ObservableCollection<SweepProfile> _profiles;
        private string _name;
        private bool _isPolygon;
        private SweepLineType _priority = SweepLineType.Normal;
        private ObservableCollection<double> _guidelines = new ObservableCollection<double>();
        private CutFill[] _importExportValues;
        private double _cutVolumeM3;
        private double _fillVolumeM3;
        private NotifyPropertyChangedRecursive<SweepLine> _recursiveListener;
        private Action<object, string> _propertyChangedRecursive;

        public SweepLine()
            : this(null, false)
        {
        }

        /// <summary>
        /// A line with the given profiles (a new list when null); a polygon line is a closed ring.
        /// </summary>
        public SweepLine(List<SweepProfile> profiles, bool isPolygon)
        {
            _profiles = new ObservableCollection<SweepProfile>(profiles ?? new List<SweepProfile>());
            _isPolygon = isPolygon;
        }

        [XmlIgnore]
        public IEnumerable<Point3D> Points
        {
            get { return _points; }
            set { setValue(ref _points, value?.ToList() ?? new List<Point3D>(), nameof(Points), nameof(Points2D)); }
        }

        /// <summary>
        /// The points as a project file holds them: the list Points keeps.
        /// </summary>
        [JsonIgnore, XmlArray(nameof(Points))]
        public List<Point3D> PointList => (List<Point3D>)_points;

        [JsonIgnore]
        public IEnumerable<Point> Points2D => _points.Select(p => new Point(p.X, p.Y));

        public ObservableCollection<SweepProfile> Profiles
        {
            get { return _profiles; }
            set { setValue(ref _profiles, value ?? new ObservableCollection<SweepProfile>()); }
        }

        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }

        public bool IsPolygon
        {
            get { return _isPolygon; }
            set { setValue(ref _isPolygon, value); }
        }

        public SweepLineType Priority
        {
            get { return _priority; }
            set { setValue(ref _priority, value); }
        }

        /// <summary>
        /// Offsets where guide lines are drawn on the line's profiles.
        /// </summary>
        public ObservableCollection<double> Guidelines
        {
            get { return _guidelines; }
            set { setValue(ref _guidelines, value ?? new ObservableCollection<double>()); }
        }

        /// <summary>
        /// Cut and fill of each stretch of the line one cell long, from its start, set when the line
        /// is applied with detailed statistics.
        /// </summary>
        [JsonIgnore]
        public CutFill[] ImportExportValues
        {
            get { return _importExportValues; }
            set { setValue(ref _importExportValues, value); }
        }

        [JsonIgnore]
        public double CutVolumeM3
        {
            get { return _cutVolumeM3; }
            set { setValue(ref _cutVolumeM3, value); }
        }

        [JsonIgnore]
        public double FillVolumeM3
        {
            get { return _fillVolumeM3; }
            set { setValue(ref _fillVolumeM3, value); }
        }

        /// <summary>
        /// Anything the tool applying the line keeps with it.
        /// </summary>
        [JsonIgnore]
        public object Tag { get; set; }

        /// <summary>
        /// Any change in the line or below it, with its path (see NotifyPropertyChangedRecursive).
        /// </summary>
        public event Action<object, string> PropertyChangedRecursive
        {
            add
            {
                _propertyChangedRecursive += value;
                if (_recursiveListener == null)
                {
                    _recursiveListener = new NotifyPropertyChangedRecursive<SweepLine>(this);
                    _recursiveListener.PropertyChangedRecursive += (s, path) => _propertyChangedRecursive?.Invoke(s, path);
                }
            }
            remove { _propertyChangedRecursive -= value; }
        }

        /// <summary>
        /// A plain SweepLine with the same points, settings and copies of the profiles.
        /// </summary>
        public SweepLine Clone()
        {
            var clone = new SweepLine(_profiles.Select(p => p.Clone()).ToList(), _isPolygon)
            {
                _points = _points.ToList(),
                _name = _name,
                _priority = _priority,
                _guidelines = new ObservableCollection<double>(_guidelines),
                _importExportValues = (CutFill[])_importExportValues?.Clone(),
                Tag = Tag,
            };
            return clone;
        }

        /// <summary>
        /// The guide lines in plan: one per offset of the line's and its profiles' Guidelines,
        /// running beside the line at that offset (positive to the right going along it); each
        /// with whether it is closed, as a polygon line is.
        /// </summary>
        public List<(bool IsClosed, List<Point> Path)> GetGuidelines()
        {
            var guides = new List<(bool, List<Point>)>();
            var geometry = SweepGeometry.Create(this);
            if (geometry == null && Points2D.Count() < 2)
                return guides;
            var line = (geometry?.Line ?? Points2D).ToList();
            bool closed = geometry?.IsClosed ?? false;
            var offsets = _guidelines.Concat(_profiles.SelectMany(p => p.Guidelines)).Select(g => Math.Round(g, 6)).Distinct();
            foreach (var offset in offsets)
            {
                var path = offsetLine(line, offset, closed);
                if (path.Count > 1)
                    guides.Add((closed, path));
            }
            return guides;
        }

        /// <summary>
        /// The line moved sideways by the offset: each vertex along the bisector of the segments
        /// meeting there, so the offset segments stay parallel to the line's.
        /// </summary>
        private static List<Point> offsetLine(List<Point> line, double offset, bool closed)
        {
            var result = new List<Point>();
            int count = closed ? line.Count - 1 : line.Count;
            for (int i = 0; i < count; i++)
            {
                Vector? before = i > 0 ? line[i] - line[i - 1] : closed ? line[i] - line[count - 1] : (Vector?)null;
                Vector? after = i < line.Count - 1 ? line[i + 1] - line[i] : (Vector?)null;
                var right = new Vector();
                foreach (var segment in new[] { before, after })
                {
                    if (segment is Vector d && d.Length > 0)
                    {
                        d.Normalize();
                        right += new Vector(d.Y, -d.X);
                    }
                }
                if (right.Length == 0)
                    continue;
                right.Normalize();
                // On a bend the vertex moves further, by 1 / cos of half the turn (at most 4 times).
                double scale = 1;
                if (before is Vector b && b.Length > 0)
                {
                    b.Normalize();
                    double cos = Math.Abs(right.X * b.Y - right.Y * b.X);
                    scale = cos > 0.25 ? 1 / cos : 4;
                }
                result.Add(line[i] + offset * scale * right);
            }
            if (closed && result.Count > 0)
                result.Add(result[0]);
            return result;
        }

        /// <summary>
        /// The cells the line's profiles cover (between their end nodes), and for a closed line
        /// the cells inside it.
        /// </summary>
        public BitArray2D GetBitmask(RasterStoreFast raster)
        {
            var mask = new BitArray2D(raster.ColumnCount, raster.RowCount);
            var geometry = SweepGeometry.Create(this);
            if (geometry == null)
                return mask;
            for (int x = 0; x < raster.ColumnCount; x++)
            {
                for (int y = 0; y < raster.RowCount; y++)
                {
                    var place = geometry.Locate(raster.GridPoint2UTM(x, y));
                    var (left, right) = geometry.Extent(place.station);
                    if (place.offset >= left && place.offset <= right)
                        mask[x, y] = true;
                }
            }
            if (geometry.IsClosed)
            {
                foreach (var cell in raster.GridPointsInPolygonByScanLineOblique(Points2D.ToList()))
                    mask[cell.X, cell.Y] = true;
            }
            return mask;
        }

        /// <summary>
        /// The design height the line gives a point: the line's height at the nearest point along
        /// it plus the profile's height at the point's offset, the null value of the raster when
        /// the point is outside the profiles. pointReference gets the distance along the line.
        /// </summary>
        public double GetElevationForPoint(RasterStoreFast raster, Point point, out double pointReference)
        {
            pointReference = double.NaN;
            var geometry = SweepGeometry.Create(this);
            if (geometry == null)
                return raster.NullValue;
            var place = geometry.Locate(point);
            pointReference = place.station;
            var (left, right) = geometry.Extent(place.station);
            if (place.offset < left || place.offset > right)
                return raster.NullValue;
            return place.lineHeight + geometry.ProfileHeight(place.station, place.offset);
        }
    }
}
