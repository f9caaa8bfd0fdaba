/*
 * Models a terrain profile line drawn over elevation grids, made of end points A and B, a handle D
 * that drags the whole line, and optional interior vertices. The IGeometryLayer edits (move,
 * insert, append, delete and state restore) work on one shared vertex list. Each one clears the
 * cached segment midpoints, bumps a state counter and rebuilds the ProfileInfo text. Edits that
 * move D or shift its index also re-pick the elevation layers found under D. Plot data comes from
 * GetDistancesAndValues and GetDistancesAndSlopes, which walk the line at a fixed spacing, read
 * each grid through the chosen weighting method and can smooth the result with a 7-point
 * Savitzky–Golay filter. SetLines seeds the geometry, and D needs a real position before anything
 * that calls FindSurfacesUnder runs.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using ThreeD;

namespace ControlProfile
{
    /// <summary>
    /// The vertex list holds A first and B last, with the handle D at PointDIndex. When IsPolyline
    /// is false only A, D and B are used, and edits to A, B or the angle place the two ends on
    /// opposite sides of D along one line.
    /// </summary>
    public class ProfileData : LayerVariables, IGeometryLayer, CommonLib.Models.IHasUtmZoneUtmNs, CommonLib.Models.IHasUtmZone, CommonLib.Models.IHasUtmNs
    {
        // 'Const' values...
        public const string MAPPER_ID_PREFIX = "Surface Profile";

        /// <summary>
        /// Three NaN placeholders stand for A, D and B before any geometry is set, and PointDIndex
        /// starts at 1 to match. FindSurfacesUnder throws while D's X is still NaN, so D must get a
        /// real position before it, or any method that calls it, runs.
        /// </summary>
        private List<Point> _points = new List<Point>() { new Point(double.NaN, double.NaN), new Point(double.NaN, double.NaN), new Point(double.NaN, double.NaN) };
        private LayerVariablesCollection _elevationLayers;
        private IEnumerable<NamedLine> _lines;
        /// <summary>
        /// Cache of segment midpoints, built on demand by PotentialPoints. Every vertex edit sets
        /// it back to null so that the next read rebuilds it.
        /// </summary>
        private List<Point> _potentialPoints;
        /// <summary>
        /// Starts false, which means only A, D and B are used and the angle is shown in
        /// ProfileInfo. Within this class the private setter is only ever called with true, by
        /// Points, InsertVertex and AddVertex.
        /// </summary>
        private bool _isPolyline;
        /// <summary>
        /// Spacing between samples along the line in GetDistancesAndValues and
        /// GetDistancesAndSlopes. It is also the baseline of the slope estimate in getSlope.
        /// </summary>
        private double _profileSampleDistance = 10;
        /// <summary>
        /// With the None weighting method, 1 means a single cell lookup and any other value means a
        /// kernel-averaged lookup of that size.
        /// </summary>
        private int _profileSampleKernelSize = 1;
        private bool _savitzkyGolayFilter = false;
        /// <summary>
        /// Backing value for AngleAB. MoveVertex writes it directly when an end is dragged, so the
        /// end positions are not recomputed from it in that case.
        /// </summary>
        private double _angleAB;
        private ElevationLayerVariables _layer1;
        private ElevationLayerVariables _layer2;
        private bool _useTwoLayers;
        private bool _useSecondaryAxis;
        private int _utmZone;

        private PlotModel _plotModelAbsolute;
        private PlotModel _plotModelSlope;

        private bool _lockAbsoluteYAxis;

        private bool _lockAbsoluteY2Axis;

        private ProfileWeightingMethods _weightingMethod = ProfileWeightingMethods.Bilinear;

        private bool _autoselectLayer = true;

        public ControlLayerManagement.Models.LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set { setValue(ref _elevationLayers, value); }
        }

        public IEnumerable<NamedLine> Lines
        {
            get { return _lines; }
            set { setValue(ref _lines, value); }
        }

        /// <summary>
        /// A labelled vertex list taken from selected linework by SetLines. SetLines makes the
        /// first line's list the profile's own vertex list, so profile edits change that list in
        /// place.
        /// </summary>
        public class NamedLine : NotifyPropertyChanged
        {
            private string _name;
            private List<Point> _points;

            public string Name
            {
                get { return _name; }
                set { setValue(ref _name, value); }
            }

            public List<Point> Points
            {
                get { return _points; }
                set { setValue(ref _points, value); }
            }

            public NamedLine(string label, List<Point> points)
            {
                Name = label;
                Points = points;
            }
        }

        public List<Point> Points
        {
            get
            {
                return _points;
            }
            set
            {
                // A null list or one with fewer than two points throws ArgumentException and
                // leaves the current geometry in place.
                if (value == null)
                {
                    throw new ArgumentException("Points cannot be null.");
                }

                if (value.Count < 2)
                {
                    throw new ArgumentException("Points must contain at least 2 points.");
                }

                // A two-point list gets its midpoint inserted into the caller's own list, so D
                // always has a vertex strictly between A and B. For example, (0,0),(10,4) becomes
                // (0,0),(5,2),(10,4).
                if (value.Count == 2)
                {
                    // If there were just 2 points, piggyback the middle one in to make 3.
                    var pA = value[0];
                    var pB = value[1];
                    var p = new Point((pA.X + pB.X) / 2, (pA.Y + pB.Y) / 2);
                    value.Insert(1, p);
                }

                _points = value;

                // D goes to the middle index: 3 points give 1, 4 give 2 and 5 give 2. Since at
                // least three points are stored, this index is never the first or last vertex.
                PointDIndex = _points.Count / 2;

                // Any list assigned here is treated as a polyline, so distances follow every
                // segment and the angle line is left out of ProfileInfo.
                IsPolyline = true;

                OnPropertyChanged("Points");
            }
        }

        public List<Point> PotentialPoints
        {
            get
            {
                // Built lazily with one midpoint per segment, in segment order, so n vertices give
                // n-1 entries. For example, (0,0),(10,0),(10,10) give (5,0) and (10,5).
                if (_potentialPoints == null)
                {
                    _potentialPoints = new List<Point>(_points.Count - 1);

                    for (int i = 0; i < _points.Count - 1; ++i)
                    {
                        var pA = _points[i];
                        var pB = _points[i + 1];

                        var pC = new Point((pA.X + pB.X) / 2, (pA.Y + pB.Y) / 2);

                        _potentialPoints.Add(pC);
                    }
                }

                return _potentialPoints;
            }
        }

        public bool IsPolyline
        {
            get { return _isPolyline; }
            private set
            {
                if (_isPolyline != value)
                {
                    _isPolyline = value;
                    OnPropertyChanged("IsPolyline");
                }
            }
        }

        public Point PointA
        {
            get
            {
                return _points[0];
            }
            // Writes into the vertex list in place and clears the midpoint cache. Unlike the
            // vertex-editing methods, it neither bumps the state counter nor rebuilds ProfileInfo.
            set
            {
                _points[0] = value;
                _potentialPoints = null;
                OnPropertyChanged("PointA");
            }
        }

        public Point PointB
        {
            get
            {
                // B is always the last entry, so appending a vertex moves B.
                return _points[_points.Count - 1];
            }
            set
            {
                _points[_points.Count - 1] = value;
                _potentialPoints = null;
                OnPropertyChanged("PointB");
            }
        }

        public Point PointD
        {
            get
            {
                // D is whichever vertex PointDIndex names. Insert and delete shift the index so
                // that it keeps naming the same vertex where possible.
                return _points[PointDIndex];
            }
            set
            {
                _points[PointDIndex] = value;
                _potentialPoints = null;
                OnPropertyChanged("PointD");
            }
        }

        public int PointDIndex { get; private set; } = 1;

        public double ProfileSampleDistance
        {
            get { return _profileSampleDistance; }
            set
            {
                _profileSampleDistance = value; OnPropertyChanged("ProfileSampleDistance");
            }
        }

        public int ProfileSampleKernelSize
        {
            get { return _profileSampleKernelSize; }
            set { _profileSampleKernelSize = value; OnPropertyChanged("ProfileSampleKernelSize"); }
        }

        public ProfileWeightingMethods WeightingMethod
        {
            get { return _weightingMethod; }
            set { _weightingMethod = value; OnPropertyChanged("WeightingMethod"); }
        }

        public bool SavitzkyGolayFilter
        {
            get { return _savitzkyGolayFilter; }
            set { _savitzkyGolayFilter = value; OnPropertyChanged("SavitzkyGolayFilter"); }
        }

        public double DistanceAB
        {
            get
            {
                // In polyline mode the length is the sum of the segment lengths. Otherwise it is
                // the straight distance from A to B.
                if (IsPolyline)
                {
                    var sum = 0.0;
                    for (var i = 0; i < Points.Count - 1; ++i)
                    {
                        sum += CommonLib.HelperCode.GeoCalcs.Distance(Points[i], Points[i + 1]);
                    }

                    return sum;
                }
                else
                {
                    return CommonLib.HelperCode.GeoCalcs.Distance(PointA, PointB);
                }
            }
        }

        public double DistanceAD
        {
            get
            {
                // Straight distance from A to D, ignoring any intermediate vertices. The AngleAB
                // setter uses it with DistanceBD to keep each end's distance from D when the line
                // is rotated.
                return CommonLib.HelperCode.GeoCalcs.Distance(PointA, PointD);
            }
        }

        public double DistanceBD
        {
            get
            {
                return CommonLib.HelperCode.GeoCalcs.Distance(PointB, PointD);
            }
        }

        public double AngleAB
        {
            get { return _angleAB; }
            set
            {
                // The value is subtracted from 90, the same rule MoveVertex applies to the atan2
                // direction of the line, so an angle set here and one computed there agree. B is
                // placed from D at that direction and A at the opposite one, each at its old
                // distance from D, so the line pivots about D. For example, A at (0,0) and D at
                // (10,0) give atan2 0 and AngleAB 90 in MoveVertex, and setting 90 here gives
                // alpha 0, the same direction.
                _angleAB = value;
                const double ABdir = 90;

                // REF: http://math.stackexchange.com/a/383611/89351
                var alpha = ABdir - _angleAB;
                var pd = PointD;
                // Both distances are read before either end moves. DistanceBD does not involve A,
                // so moving A first leaves it unchanged.
                PointA = Mapper.Utility.MovePoint(pd, DistanceAD, alpha + 180);
                PointB = Mapper.Utility.MovePoint(pd, DistanceBD, alpha);

                _stateCounter++;

                OnPropertyChanged("AngleAB");
                OnPropertyChanged(nameof(PointA));
                OnPropertyChanged(nameof(PointB));
                OnPropertyChanged(nameof(Points));
                OnPropertyChanged("ProfileInfo");
                UpdateProfileInfo();
            }
        }

        public string ProfileInfo { get; private set; } = string.Empty;

        public ControlLayerManagement.Models.ElevationLayerVariables Layer1
        {
            get { return _layer1; }
            set
            {
                // A new layer bumps the state counter and rebuilds ProfileInfo. That text stays
                // empty while Layer1 is null.
                if (_layer1 != value)
                {
                    _layer1 = value;
                    _stateCounter++;
                    OnPropertyChanged("Layer1");
                    OnPropertyChanged("ProfileInfo");
                    UpdateProfileInfo();
                }
            }
        }

        public ControlLayerManagement.Models.ElevationLayerVariables Layer2
        {
            get { return _layer2; }
            set
            {
                // ProfileInfo is not rebuilt here. It lists Layer2 only when UseTwoLayers is true,
                // and that setter does rebuild it.
                if (_layer2 != value)
                {
                    _layer2 = value;
                    _stateCounter++;
                    OnPropertyChanged("Layer2");
                }
            }
        }

        public bool UseTwoLayers
        {
            get { return _useTwoLayers; }
            set
            {
                // Runs on every assignment, even an unchanged one, bumping the counter and
                // rebuilding ProfileInfo. Turning two layers off also turns the secondary axis
                // off.
                _useTwoLayers = value;
                _stateCounter++;
                OnPropertyChanged("UseTwoLayers");
                OnPropertyChanged("ProfileInfo");
                if (!_useTwoLayers)
                {
                    UseSecondaryAxis = false;
                }
                UpdateProfileInfo();
            }
        }

        public bool HasTwoLayersUnder
        {
            get
            {
                // Counts every active elevation layer, not only those that have a value under D as
                // FindSurfacesUnder requires.
                return ActiveSurfaces.Count > 1;
            }
        }

        public bool UseSecondaryAxis
        {
            get { return _useSecondaryAxis; }
            set
            {
                if (_useSecondaryAxis != value)
                {
                    _useSecondaryAxis = value;
                    OnPropertyChanged("UseSecondaryAxis");
                }
            }
        }

        public bool AutoselectLayer
        {
            get { return _autoselectLayer; }
            set
            {
                if (_autoselectLayer != value)
                {
                    _autoselectLayer = value;
                    OnPropertyChanged("AutoselectLayer");

                    // Switching autoselect on immediately re-picks both layers from what lies
                    // under D, replacing any manual choice. Switching it off keeps the current
                    // layers.
                    if (_autoselectLayer)
                    {
                        FindSurfacesUnder();
                    }
                }
            }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); }
        }

        private string _utmNs = "S";
        public string UtmNs
        {
            get { return _utmNs; }
            set { _utmNs = value; OnPropertyChanged(nameof(UtmNs)); }
        }

        public PlotModel PlotModelAbsolute
        {
            get
            {
                // Built on first read with three axes added in the order bottom, left, right, so
                // the Axes[0..2] indices below match those positions. The right axis is hidden and
                // keyed Y2, the other two X and Y1. The unit abbreviation in the titles is read
                // once, when the model is created.
                if (_plotModelAbsolute == null)
                {
                    _plotModelAbsolute = new PlotModel();

                    var title = string.Format("A --> B Distance ({0})", CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation());
                    _plotModelAbsolute.Axes.Add(new LinearAxis() { Title = title, Position = AxisPosition.Bottom });

                    var title2 = string.Format("Value ({0})", CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation());
                    _plotModelAbsolute.Axes.Add(new LinearAxis() { Title = title2, Position = AxisPosition.Left });
                    _plotModelAbsolute.Axes.Add(new LinearAxis() { Position = AxisPosition.Right });
                    _plotModelAbsolute.Axes[2].IsAxisVisible = false;
                    _plotModelAbsolute.Axes[0].Key = "X";
                    _plotModelAbsolute.Axes[1].Key = "Y1";
                    _plotModelAbsolute.Axes[2].Key = "Y2";

                    _plotModelAbsolute.Axes[1].AxisChanged += profileData_AxisChanged;
                }

                return _plotModelAbsolute;
            }
            set
            {
                _plotModelAbsolute = value;
                OnPropertyChanged("PlotModelAbsolute");
            }
        }

        private void profileData_AxisChanged(object sender, AxisChangedEventArgs e)
        {

        }

        public PlotModel PlotModelSlope
        {
            get
            {
                if (_plotModelSlope == null)
                {
                    // Same three-axis layout as the absolute plot, with the left axis in percent
                    // to match getSlope's output.
                    _plotModelSlope = new PlotModel();

                    var title = string.Format("A --> B Distance ({0})", CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation());
                    _plotModelSlope.Axes.Add(new LinearAxis() { Title = title, Position = AxisPosition.Bottom });

                    var title2 = "Slope (%)";
                    _plotModelSlope.Axes.Add(new LinearAxis() { Title = title2, Position = AxisPosition.Left });
                    _plotModelSlope.Axes.Add(new LinearAxis() { Position = AxisPosition.Right });
                    _plotModelSlope.Axes[2].IsAxisVisible = false;
                    _plotModelSlope.Axes[0].Key = "X";
                    _plotModelSlope.Axes[1].Key = "Y1";
                    _plotModelSlope.Axes[2].Key = "Y2";
                }

                return _plotModelSlope;
            }
            set
            {
                _plotModelSlope = value;
                OnPropertyChanged("PlotModelSlope");
            }
        }

        public bool LockAbsoluteYAxis
        {
            get
            {
                return _lockAbsoluteYAxis;
            }
            set
            {
                _lockAbsoluteYAxis = value;
                OnPropertyChanged(nameof(LockAbsoluteYAxis));
            }
        }


        public bool LockAbsoluteY2Axis
        {
            get
            {
                return _lockAbsoluteY2Axis;
            }
            set
            {
                _lockAbsoluteY2Axis = value;
                OnPropertyChanged(nameof(LockAbsoluteY2Axis));
            }
        }


        public List<ElevationLayerVariables> ActiveSurfaces
        {
            get
            {
                // Each active item is cast to ElevationLayerVariables, and Cast throws
                // InvalidCastException if any active item has another type. A new list is built on
                // every read.
                return ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
            }
        }

        private string _mapperId;
        public override string MapperId
        {
            get
            {
                // A null id, whether at start or after null is assigned, falls back to the prefix
                // on the next read.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX;
                }
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        /// <summary>
        /// The general idea is that if the state is exactly the same as when the object was cloned
        /// (e.g., nothing about the analytical object has changed since the clone), we will
        /// update the entire overlay. If the state has decreased (e.g., during undo), we will
        /// also do a full update. However, if it is different we will only update the analytical
        /// properties of the overlay (since that is likely what has changed).
        /// </summary>
        protected volatile int _stateCounter = 0;
        public int StateCounter
        {
            get { return _stateCounter; }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // An index outside the vertex list returns false before anything changes. The feature
            // argument is not read.
            if (vertex < 0 || vertex >= Points.Count)
            {
                return false;
            }

            _potentialPoints = null;

            _stateCounter++;

            // Dragging D moves the whole line, because every other vertex gets D's offset. For
            // example, D moving from (5,5) to (7,4) gives dx 2 and dy -1, so A at (0,0) ends at
            // (2,-1). The layers under the new D are then re-picked.
            if (vertex == PointDIndex)
            {
                var p = PointD;
                var dx = coordinates.X - p.X;
                var dy = coordinates.Y - p.Y;

                for (var i = 0; i < Points.Count; ++i)
                {
                    if (i == PointDIndex)
                    {
                        // Writing through the list indexer raises no per-point notification, so
                        // the three point notifications follow after the loop.
                        Points[i] = coordinates;
                    }
                    else
                    {
                        var p2 = Points[i];
                        p2.X += dx;
                        p2.Y += dy;
                        Points[i] = p2;
                    }
                }

                FindSurfacesUnder();
                OnPropertyChanged("PointD");
                OnPropertyChanged("PointA");
                OnPropertyChanged("PointB");
            }
            else
            {
                if (vertex == 0)
                {
                    PointA = coordinates;

                    // In straight-line mode dragging A turns the line about D. B is put on the ray
                    // from the new A through D, beyond D, at its old distance from D.
                    if (!IsPolyline)
                    {
                        //  calculate Line direction (reverse of current B=>A direction), cover all cases
                        var p = PointD;
                        var dx = p.X - coordinates.X;
                        var dy = p.Y - coordinates.Y;
                        // Worked case: A at (0,0) and D at (10,0) give atan2 0 degrees, so B goes
                        // along +X from D and AngleAB becomes 90. Atan2 yields -180 to 180, so 90
                        // minus it lies between -90 and 270, and only the negative case needs 360
                        // added: 135 gives -45, which is stored as 315.
                        var angle = CommonLib.HelperCode.UnitConversions.Rad2Deg(Math.Atan2(dy, dx));
                        PointB = Mapper.Utility.MovePoint(p, DistanceBD, angle);
                        _angleAB = 90.0 - angle;
                        if (_angleAB < 0.0)
                        {
                            _angleAB += 360.0;
                        }
                        else if (_angleAB > 360.0)
                        {
                            _angleAB -= 360.0;
                        }
                    }

                    OnPropertyChanged("PointA");
                    if (!IsPolyline)
                    {
                        OnPropertyChanged("PointB");
                        OnPropertyChanged("AngleAB");
                    }
                }
                else if (vertex == Points.Count - 1)
                {
                    PointB = coordinates;

                    if (!IsPolyline)
                    {
                        //  calculate Line direction (same as current A=>B direction), cover all cases
                        var p = PointD;
                        // Mirrors the A case. A is put on the ray from the new B through D, beyond
                        // D, at its old distance from D, and AngleAB follows from the D-to-B
                        // direction.
                        var dx = coordinates.X - p.X;
                        var dy = coordinates.Y - p.Y;
                        var angle = CommonLib.HelperCode.UnitConversions.Rad2Deg(Math.Atan2(dy, dx));
                        PointA = Mapper.Utility.MovePoint(p, DistanceAD, angle + 180);
                        _angleAB = 90.0 - angle;
                        if (_angleAB < 0.0)
                        {
                            _angleAB += 360.0;
                        }
                        else if (_angleAB > 360.0)
                        {
                            _angleAB -= 360.0;
                        }
                    }

                    OnPropertyChanged("PointB");
                    if (!IsPolyline)
                    {
                        OnPropertyChanged("PointA");
                        OnPropertyChanged("AngleAB");
                    }
                }
                else
                {
                    // A middle vertex other than D moves alone, and A, B and D stay where they
                    // are.
                    Points[vertex] = coordinates;
                }
            }

            OnPropertyChanged("Points");
            UpdateProfileInfo();
            return true;
        }

        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            // vertex1 names the start of a segment, so it must be from 0 to Count-2. The new point
            // goes right after it, and vertex2 is not read.
            if (vertex1 < 0 || vertex1 >= Points.Count - 1)
            {
                return false;
            }

            Points.Insert(vertex1 + 1, newPoint);

            _potentialPoints = null;

            _stateCounter++;

            var changed = false;
            // Inserting before D pushes D one place right so that it still names the same point.
            // For 5 points with D at 2, inserting after vertex 1 puts the new point at 2 and D at
            // 3. Inserting after D itself, with vertex1 equal to PointDIndex, leaves the index
            // alone.
            if (vertex1 < PointDIndex)
            {
                PointDIndex++;
                changed = true;
            }

            if (changed)
            {
                FindSurfacesUnder();
                OnPropertyChanged("PointD");
            }
            OnPropertyChanged("Points");
            // Inserting always switches to polyline mode, even from the three-point straight line.
            IsPolyline = true;
            UpdateProfileInfo();
            return true;
        }

        /// <summary>
        /// Appends a vertex as the new end point B (a profile is one line).
        /// </summary>
        bool IGeometryLayer.AddVertex(Point coordinates, int feature)
        {
            // D's index is untouched, so it keeps naming the same vertex while the old B becomes
            // an interior vertex.
            Points.Add(coordinates);

            _potentialPoints = null;

            _stateCounter++;

            IsPolyline = true;
            OnPropertyChanged("PointB");
            OnPropertyChanged("Points");
            UpdateProfileInfo();
            return true;
        }

        public bool DeleteVertex(int index)
        {
            var wasPointA = index == 0;
            // The end flags are taken before removal, because afterwards the indices refer to
            // other vertices. There is no range check, and RemoveAt throws
            // ArgumentOutOfRangeException for an index outside the list.
            var wasPointB = index == Points.Count - 1;

            Points.RemoveAt(index);

            _potentialPoints = null;

            _stateCounter++;

            var changed = false;
            // Removing a vertex at or before D shifts D left, and removing D itself hands the role
            // to the vertex before it. For example, with 4 points and D at 2, deleting 0 gives D
            // 1. Deleting 1 with D at 1 gives 0, which is raised back to 1.
            if (index <= PointDIndex)
            {
                PointDIndex--;

                // D cannot be the first (index = 0) or last (index = Points.Count) vertex.
                if (PointDIndex <= 0)
                {
                    PointDIndex = 1;
                }

                changed = true;
            }
            else if (PointDIndex == Points.Count - 1)
            {
                // If PointDIndex == Points.Count - 1, it gets off the end of the list and you can't move the geometry
                PointDIndex--;
                // For A, p1, D, B with D at 2, deleting B leaves 3 points with D at 2, now the
                // last index, so D moves to 1.
                changed = true;
            }

            if (changed)
            {
                FindSurfacesUnder();
                OnPropertyChanged("PointD");
            }

            if (wasPointA)
            {
                OnPropertyChanged("PointA");
            }

            if (wasPointB)
            {
                OnPropertyChanged("PointB");
            }

            if (wasPointA || wasPointB)
            {
                OnPropertyChanged("AngleAB");
            }

            // Below four vertices only a change notice for IsPolyline is raised, and its value is
            // left as it was.
            if (Points.Count < 4)
            {
                OnPropertyChanged("IsPolyline");
            }

            OnPropertyChanged("Points");
            UpdateProfileInfo();
            return true;
        }

        public ControlLayerManagement.Models.GeometryState GetGeometryState()
        {
            // The vertices are copied into a new list, so later edits to this object leave the
            // snapshot unchanged. The index is an int and is copied by value.
            return new ProfileState() { Vertices = new List<Point>(Points), PointDIndex = PointDIndex };
        }

        public void ApplyGeometryState(ControlLayerManagement.Models.GeometryState state)
        {
            // A state of another type makes the as-cast null, and the next line then throws
            // NullReferenceException. The list is cleared and refilled rather than replaced, so
            // anything holding this list, such as a NamedLine whose list was given to Points, sees
            // the restored vertices.
            var localState = state as ProfileState;
            Points.Clear();
            Points.AddRange(localState.Vertices);
            PointDIndex = localState.PointDIndex;
            _stateCounter++;

            _potentialPoints = null;
            // Runs after the index is restored because it reads D. It throws if the restored D has
            // a NaN X.
            FindSurfacesUnder();

            OnPropertyChanged("PointA");
            OnPropertyChanged("PointB");
            OnPropertyChanged("PointD");
            OnPropertyChanged("AngleAB");
            OnPropertyChanged("Points");
            UpdateProfileInfo();
        }

        public CommonLib.HelperCode.GeometryValidityErrors IsGeometryValidAndTryFix()
        {
            return CommonLib.HelperCode.GeometryValidityErrors.Valid;
        }

        public Point GetVertex(int vertex)
        {
            if (vertex < 0 || vertex >= Points.Count)
            {
                // Indices outside the list give (0,0) rather than an exception.
                return new Point(0.0, 0.0);
            }

            return Points[vertex];
        }

        public int VertexCount
        {
            get
            {
                return Points.Count;
            }
        }

        public bool FindSurfacesUnder()
        {
            // Only D is read here; A and B play no part in the layer choice.
            var pd = PointD;
            if (double.IsNaN(pd.X))
            {
                throw new InvalidOperationException("PointD wasn't set");
            }

            ControlLayerManagement.Models.ElevationLayerVariables first = null;
            ControlLayerManagement.Models.ElevationLayerVariables second = null;
            // Layers are tried in GetActive order, and the first two with an elevation at D are
            // taken; the loop stops at the second. Which layers are found does not depend on
            // AutoselectLayer.
            foreach (ControlLayerManagement.Models.ElevationLayerVariables c in ElevationLayers.GetActive())
            {
                var value1 = c.GetElevation(pd, true);
                if (value1 != null)
                {
                    if (first == null)
                    {
                        first = c;
                    }
                    else if (second == null)
                    {
                        second = c;
                        break;
                    }
                }
            }

            // The fields are written directly, skipping the setters, so no state counter bump and
            // no ProfileInfo rebuild happens here, and callers that need new text call
            // UpdateProfileInfo. With autoselect on and nothing under D, both layers become null.
            if (AutoselectLayer)
            {
                if (_layer1 != first)
                {
                    _layer1 = first;
                    OnPropertyChanged("Layer1");
                }

                if (_layer2 != second)
                {
                    _layer2 = second;
                    OnPropertyChanged("Layer2");
                }
            }

            // True when either layer is set, whether it was picked here or chosen by hand with
            // autoselect off.
            return (_layer1 != null || _layer2 != null);
        }

        public void UpdateProfileInfo()
        {
            ProfileInfo = formatProfileInfo();
            OnPropertyChanged("ProfileInfo");
        }

        private string formatProfileInfo()
        {
            // Without Layer1 the whole text is empty, even if Layer2 is set.
            if (Layer1 == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();

            var a = PointA;
            var b = PointB;
            // Elevations come from the layer in meters and are converted to the chosen unit only
            // for display. A missing value prints N/A.
            var aValue1 = Layer1.GetElevation(a, true);
            var bValue1 = Layer1.GetElevation(b, true);

            sb.AppendLine(Layer1.DisplayName);
            sb.AppendLine(string.Format("Point A: {0:N2}, {1:N2}, {2}", PointA.X, PointA.Y, aValue1.HasValue ? CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(aValue1.Value).ToString("N2") : "N/A"));
            sb.AppendLine(string.Format("Point B: {0:N2}, {1:N2}, {2}", PointB.X, PointB.Y, bValue1.HasValue ? CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(bValue1.Value).ToString("N2") : "N/A"));
            sb.AppendLine("Separation: " + CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(DistanceAB, "N2"));

            // Slope is A minus B divided by the full A–B path length, so it is positive when A is
            // higher. For example, A at 110, B at 100 and a length of 500 give 2.000%. In polyline
            // mode that length follows every segment.
            if (aValue1.HasValue && bValue1.HasValue)
            {
                sb.AppendLine(string.Format("Slope: {0:N3}% (between A and B)", ((aValue1 - bValue1) / DistanceAB) * 100));
            }

            if (!IsPolyline)
            {
                // Append adds no line break, so the angle is the last line unless the second-layer
                // block follows, whose leading AppendLine ends it.
                sb.Append("Angle: " + Math.Round(AngleAB, 2) + " deg");
            }

            if (UseTwoLayers && Layer2 != null)
            {
                // The first layer's variables are reused for the second layer's values at the same
                // A and B.
                aValue1 = Layer2.GetElevation(a, true);
                bValue1 = Layer2.GetElevation(b, true);
                sb.AppendLine();
                sb.AppendLine(Layer2.DisplayName);
                sb.AppendLine(string.Format("Point A: {0:N2}, {1:N2}, {2}", PointA.X, PointA.Y, aValue1.HasValue ? CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(aValue1.Value).ToString("N2") : "N/A"));
                sb.AppendLine(string.Format("Point B: {0:N2}, {1:N2}, {2}", PointB.X, PointB.Y, bValue1.HasValue ? CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(bValue1.Value).ToString("N2") : "N/A"));
                if (aValue1.HasValue && bValue1.HasValue)
                {
                    sb.AppendLine(string.Format("Slope: {0:N3}% (between A and B)", ((aValue1 - bValue1) / DistanceAB) * 100));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks the path one segment at a time at ProfileSampleDistance steps and returns points
        /// with a running distance and an elevation, which is null outside the layer's value range.
        /// A segment of 25 with spacing 10 holds floor(2.5) = 2 samples, at 0 and 10 from its
        /// start. The next segment's first sample is then 15 past the last one, so the totals run
        /// on across vertices.
        /// </summary>
        public List<PointData> GetDistancesAndValues(ControlLayerManagement.Models.ElevationLayerVariables elevationLayer)
        {
            var sampleDist = ProfileSampleDistance;
            var data = new List<PointData>();
            var gridLayer = elevationLayer.GridLayer;
            var totalDist = 0.0;
            var dist = 0.0;
            // In straight mode only A and B are walked, so any other stored vertices are ignored.
            var pts = IsPolyline ? Points : new List<Point>() { PointA, PointB };
            var purportedValue = pts[0];

            var toLastPoint = 0.0;
            for (var i = 0; i < pts.Count - 1; ++i)
            {
                var a = pts[i];
                var b = pts[i + 1];

                var wholeSegmentDistance = CommonLib.HelperCode.GeoCalcs.Distance(a, b);
                // A segment shorter than the spacing still gets one sample at its start. If it is
                // the last segment it gets two, and the spacing becomes its length, so the second
                // sample falls on its end.
                var numSamples = (int)Math.Floor(wholeSegmentDistance / sampleDist);
                if (numSamples == 0)
                {
                    numSamples = 1;
                    if (i == pts.Count - 2)
                    {
                        numSamples = 2;
                        // Last segment, but only 1 point to sample?  Probably distance from A to B is less than the
                        // sample distance.  We'll just fake we sampled once from Point A to Point B (result same as if
                        // there were 2 points in polyline).
                        sampleDist = wholeSegmentDistance;
                    }
                }

                toLastPoint = CommonLib.HelperCode.GeoCalcs.Points2Bearing(a, b);
                for (var j = 0; j < numSamples; ++j)
                {
                    var p = CommonLib.HelperCode.GeoCalcs.MovePoint(a, toLastPoint, j * sampleDist);
                    // The first sample of a segment is measured from the last kept sample, not
                    // from the vertex, so the gap between them counts exactly once. Later samples
                    // are one spacing apart.
                    dist = j == 0 ? CommonLib.HelperCode.GeoCalcs.Distance(purportedValue, p) : sampleDist; // Note this may change for the last point in the loop
                    if (dist == 0)
                        continue;// only in weird case where PointA == PointB

                    totalDist = totalDist + dist;
                    var pd = new PointData() { X = p.X, Y = p.Y, Distance = totalDist, Value = getElevationValue(gridLayer, p, toLastPoint) };
                    data.Add(pd);

                    purportedValue = p;
                }
            }

            // The path end is always appended, measured from the last kept sample. It uses the
            // last segment's bearing for the direction-aware method.
            var lastP = pts[pts.Count - 1];
            dist = CommonLib.HelperCode.GeoCalcs.Distance(purportedValue, lastP);
            totalDist = totalDist + dist;

            var pdp = new PointData() { X = lastP.X, Y = lastP.Y, Distance = totalDist, Value = getElevationValue(gridLayer, lastP, toLastPoint) };
            data.Add(pdp);
            // Smoothing, when it is on, runs over the whole list after the end point is added.
            if (SavitzkyGolayFilter)
            {
                data = applySavitzkyGolayFilter(data);
            }

            return data;
        }

        /// <summary>
        /// Reads one grid value by the chosen method and returns null unless it lies within the
        /// layer's statistic minimum and maximum. A NaN fails both comparisons and also gives null.
        /// </summary>
        private double? getElevationValue(SerializableGridLayer gridLayer, Point point, double segmentAngle)
        {
            var grid = gridLayer.Grid;
            var envelope = gridLayer.Envelope;
            var nullValue = gridLayer.NullValue;
            var pixelSize = gridLayer.PixelSize;
            var stats = gridLayer.Stats;
            var min = stats.Minimum;
            var max = stats.Maximum;

            const double FILTER_SIZE = 10;
            double val;
            switch (WeightingMethod)
            {
                case ProfileWeightingMethods.Bilinear:
                    val = MapLib.RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, point.X, point.Y);
                    break;
                case ProfileWeightingMethods.InlineRegression:
                    // The inline method gets the segment bearing and a fixed filter size, whereas
                    // getSlope passes the sample spacing instead.
                    val = MapLib.RasterMorphs.GetRasterValueInlineRegressionWeighted(gridLayer, point, segmentAngle, FILTER_SIZE);
                    break;
                case ProfileWeightingMethods.ClosestTriangle:
                    val = MapLib.RasterMorphs.GetRasterValueClosestTriangle(grid, envelope, pixelSize, nullValue, point.X, point.Y);
                    break;
                case ProfileWeightingMethods.None:
                default:
                    // None, and any value not listed above, take either the plain cell read or the
                    // kernel-averaged read, depending on the kernel size.
                    val = ProfileSampleKernelSize == 1 ? RasterMorphs.GetRasterValue(grid, envelope, nullValue, point.X, point.Y) : RasterMorphs.GetRasterValueKernelAveraged(grid, envelope, nullValue, point.X, point.Y, ProfileSampleKernelSize);
                    break;
            }
            if ((val >= min) && (val <= max))
            {
                return val;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same walk as GetDistancesAndValues, with each value a percent slope from
        /// getSlope. minSlope and maxSlope track only non-null slopes and stay at double.MaxValue
        /// and double.MinValue if there are none.
        /// </summary>
        public List<PointData> GetDistancesAndSlopes(ControlLayerManagement.Models.ElevationLayerVariables elevationLayer, out double minSlope, out double maxSlope)
        {
            var sampleDist = ProfileSampleDistance;
            var data = new List<PointData>();
            var gridLayer = elevationLayer.GridLayer;
            minSlope = double.MaxValue;
            maxSlope = double.MinValue;
            var totalDist = 0.0;
            var dist = 0.0;
            var slopedegs = 0.0;
            var pts = IsPolyline ? Points : new List<Point>() { PointA, PointB };
            var purportedValue = pts[0];
            double? result = null;
            for (var i = 0; i < pts.Count - 1; ++i)
            {
                var a = pts[i];
                var b = pts[i + 1];
                // As in the elevation pass, a segment shorter than the spacing gets one sample, the
                // last one two (at both its ends), so the slopes match the heights point for point.
                var segmentDistance = CommonLib.HelperCode.GeoCalcs.Distance(a, b);
                var numSamples = Math.Max(1, (int)Math.Floor(segmentDistance / sampleDist));
                if (segmentDistance < sampleDist && i == pts.Count - 2)
                {
                    numSamples = 2;
                    sampleDist = segmentDistance;
                }
                // Despite its name, this holds the segment bearing. After the loop, the last
                // segment's bearing is reused for the end point.
                slopedegs = CommonLib.HelperCode.GeoCalcs.Points2Bearing(a, b);
                for (var j = 0; j < numSamples; j++)
                {
                    var p = CommonLib.HelperCode.GeoCalcs.MovePoint(a, slopedegs, j * sampleDist);
                    dist = j == 0 ? CommonLib.HelperCode.GeoCalcs.Distance(purportedValue, p) : sampleDist; // Note this may change for the last point in the loop
                    if (dist == 0)
                        continue;// only in weird case where PointA == PointB

                    totalDist = totalDist + dist;
                    result = getSlope(gridLayer, p, slopedegs);
                    var pd = new PointData() { X = p.X, Y = p.Y, Distance = totalDist, Value = result };
                    data.Add(pd);

                    if (result != null)
                    {
                        var diff = result;
                        minSlope = Math.Min(minSlope, diff.Value);
                        maxSlope = Math.Max(maxSlope, diff.Value);
                    }

                    purportedValue = p;
                }
            }

            var lastP = pts[pts.Count - 1];
            dist = CommonLib.HelperCode.GeoCalcs.Distance(purportedValue, lastP);
            totalDist = totalDist + dist;
            result = getSlope(gridLayer, lastP, slopedegs);

            var pd2 = new PointData() { X = lastP.X, Y = lastP.Y, Distance = totalDist, Value = result };
            data.Add(pd2);

            // The min and max are taken from the raw slopes before any smoothing, so they can
            // differ from the smoothed values that are returned.
            if (result != null)
            {
                var diff = result;
                minSlope = Math.Min(minSlope, diff.Value);
                maxSlope = Math.Max(maxSlope, diff.Value);
            }

            if (SavitzkyGolayFilter)
            {
                data = applySavitzkyGolayFilter(data);
            }

            return data;
        }

        /// <summary>
        /// The centre is checked with a plain cell read whatever the method, and outside the value
        /// range the sample is null. The two ends then lie half a spacing behind and ahead along
        /// the bearing, so the full baseline is one spacing.
        /// </summary>
        private double? getSlope(SerializableGridLayer gridLayer, Point point, double angle)
        {
            var grid = gridLayer.Grid;
            var envelope = gridLayer.Envelope;
            var nullValue = gridLayer.NullValue;
            var pixelSize = gridLayer.PixelSize;
            var stats = gridLayer.Stats;
            var min = stats.Minimum;
            var max = stats.Maximum;

            var val = MapLib.RasterMorphs.GetRasterValue(grid, envelope, nullValue, point.X, point.Y);
            if (val < min || val > max)
            {
                return null;
            }

            // "front" is moved by a negative distance, so it lies toward the segment start and
            // "back" toward its end. The result is the value behind minus the value ahead, which
            // is positive where the ground falls in the walking direction.
            var front = CommonLib.HelperCode.GeoCalcs.MovePoint(point, angle, -0.5 * ProfileSampleDistance);
            var back = CommonLib.HelperCode.GeoCalcs.MovePoint(point, angle, 0.5 * ProfileSampleDistance);

            double v1;
            double v2;
            switch (WeightingMethod)
            {
                case ProfileWeightingMethods.Bilinear:
                    v1 = MapLib.RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, front.X, front.Y);
                    v2 = MapLib.RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, back.X, back.Y);
                    break;
                case ProfileWeightingMethods.InlineRegression:
                    v1 = MapLib.RasterMorphs.GetRasterValueInlineRegressionWeighted(gridLayer, front, angle, ProfileSampleDistance);
                    v2 = MapLib.RasterMorphs.GetRasterValueInlineRegressionWeighted(gridLayer, back, angle, ProfileSampleDistance);
                    break;
                case ProfileWeightingMethods.ClosestTriangle:
                    v1 = MapLib.RasterMorphs.GetRasterValueClosestTriangle(grid, envelope, pixelSize, nullValue, front.X, front.Y);
                    v2 = MapLib.RasterMorphs.GetRasterValueClosestTriangle(grid, envelope, pixelSize, nullValue, back.X, back.Y);
                    break;
                case ProfileWeightingMethods.None:
                default:
                    if (ProfileSampleKernelSize == 1)
                    {
                        v1 = RasterMorphs.GetRasterValue(grid, envelope, nullValue, front.X, front.Y);
                        v2 = RasterMorphs.GetRasterValue(grid, envelope, nullValue, back.X, back.Y);
                    }
                    else
                    {
                        v1 = RasterMorphs.GetRasterValueKernelAveraged(grid, envelope, nullValue, front.X, front.Y, ProfileSampleKernelSize);
                        v2 = RasterMorphs.GetRasterValueKernelAveraged(grid, envelope, nullValue, back.X, back.Y, ProfileSampleKernelSize);
                    }
                    break;
            }

            Point p1;
            double v1val;
            // If one end falls outside the valid range, it is replaced by the centre point. This
            // halves the baseline instead of dropping the sample. If both ends are replaced, p1
            // and p2 are the same point, the distance is 0, and the result is null.
            if (v1 >= min && v1 <= max)
            {
                // Worked case: spacing 10, front 102 and back 100 give 100 × 2 / 10 = 20%. If back
                // is out of range it becomes the centre, say 101, and the baseline is 5, giving
                // 100 × 1 / 5 = 20%.
                p1 = front;
                v1val = v1;
            }
            else
            {
                p1 = point;
                v1val = val;
            }

            Point p2;
            double v2val;
            if (v2 >= min && v2 <= max)
            {
                p2 = back;
                v2val = v2;
            }
            else
            {
                p2 = point;
                v2val = val;
            }

            var baseline = CommonLib.HelperCode.GeoCalcs.Distance(p1, p2);
            return baseline > 0 ? 100.0 * (v1val - v2val) / baseline : (double?)null;
        }

        // ApplySavitzky-Golay filter
        // Add (pretty invalid but useful) points at the end that
        // preserve the slope (so the filter does something useful at the end points)
        private readonly double[] _coeffs = new double[] { -2, 3, 6, 7, 6, 3, -2 };

        /// <summary>
        /// Smooths each value with the 7-point window of weights -2, 3, 6, 7, 6, 3, -2 centred on
        /// it. The weighted sum is divided by the sum of the weights of the neighbours that have a
        /// value, so with all seven present it divides by 21. Lists of three or fewer entries come
        /// back unchanged because the padding needs data[3].
        /// </summary>
        private List<PointData> applySavitzkyGolayFilter(List<PointData> data)
        {
            if (data == null || data.Count <= 3)
            {
                return data;
            }

            var smootheddata = new List<PointData>(data.Count);
            var expanded = new List<PointData>(data.Count + 4);

            // Dummy pad the ends of the data
            expanded.Add(data[3]);
            // The ends are padded by reflection without repeating the end point: d3, d2, d1 come
            // before d0, and the mirror of the last three comes after the end. With four entries
            // the padded list is d3 d2 d1 d0 d1 d2 d3 d2 d1 d0, ten items, so every window fits.
            expanded.Add(data[2]);
            expanded.Add(data[1]);
            foreach (var pd in data)
            {
                expanded.Add(pd);
            }

            expanded.Add(data[data.Count - 2]);
            expanded.Add(data[data.Count - 3]);
            expanded.Add(data[data.Count - 4]);

            for (var i = 0; i < data.Count; i++)
            {
                var smoothed = 0.0;
                var weights = 0.0;
                void accumPoint(double weight, double? value)
                {
                    if (value != null)
                    {
                        weights += weight;
                        smoothed += (weight * value.Value);
                    }
                }

                // expanded[i+3] is data[i], so the window runs from i to i+6 in the padded list.
                // Position and distance in the output come from the centre entry only.
                var middle = expanded[i + 3];
                accumPoint(_coeffs[0], expanded[i].Value);
                accumPoint(_coeffs[1], expanded[i + 1].Value);
                accumPoint(_coeffs[2], expanded[i + 2].Value);
                accumPoint(_coeffs[3], middle.Value);
                accumPoint(_coeffs[4], expanded[i + 4].Value);
                accumPoint(_coeffs[5], expanded[i + 5].Value);
                accumPoint(_coeffs[6], expanded[i + 6].Value);

                // Null values drop out together with their weights. If the remaining weights sum
                // to zero or less, as when only the two outer -2 neighbours have values, the
                // result is null. Constant input stays unchanged: all fives give 5 × 21 / 21.
                double? value = (weights > 0) ? smoothed / weights : (double?)null;
                smootheddata.Add(new PointData() { X = middle.X, Y = middle.Y, Distance = middle.Distance, Value = value});
            }

            return smootheddata;
        }

        /// <summary>
        /// Seeds the geometry either from the selected linework or, when nothing usable is
        /// selected, from the current map view.
        /// </summary>
        internal void SetLines(MapControl mapper, List<IExportToLineworkWithUtmInfo> selected = null)
        {
            // Every label-and-path pair from each selected object becomes a NamedLine, and those
            // with fewer than two points are dropped. A null selection gives null here.
            var lines = selected?.SelectMany(p => p.ExportAsLinework().Select(l => new NamedLine(l.Label, l.Path.To2dPoints().ToList())))
                .Where(p => p.Points.CountIsGreaterOrEqualTo(2))
                .ToList();
            if (lines != null && lines.Any())
            {
                // The lines are rendered in order but we can only choose one to be profiled so we will select the first one at the end.
                // Thus, we reverse the selection order so the profiled line is on top and displayed above the other lines.
                // It would usually be considered more intuitive to reverse the rendering direction but it would make the checkboxes jump around
                // and be confusing. This solution (reversing selection) gives us a relatively good balance of confusion and intuition.
                foreach (var line in Enumerable.Reverse(lines))
                {
                    // MAGIC NUMBER: "huge" considered to be "1000 vertices"
                    line.Points = LineSimplifier.DouglasPeuckerReduction(line.Points, line.Points.CountIsGreaterOrEqualTo(1000) ? 2 : 0);

                    // Duplicates are numbered in reverse order, and each rename stops that line
                    // matching its old name. Three lines named R therefore become, from last to
                    // first, R [2], R [1] and R.
                    if (lines.Count(l => l.Name == line.Name) > 1)
                    {
                        line.Name += $@" [{lines.Count(l => l.Name == line.Name) - 1}]";
                    }

                    // The path length in the chosen unit is appended to every name, after any
                    // duplicate number.
                    line.Name += @" (" + CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(line.Points.Length(), "N0") + @")";
                }

                Lines = lines.ToList();
                // The first line's own list becomes the vertex list. The Points setter may insert
                // a midpoint into it and marks the profile as a polyline.
                Points = lines.First().Points;
            }
            else
            {
                // Fallback: D goes at the view centre, with A and B on either side along Y at a
                // sixth of the smaller view dimension, so a 600 by 300 view gives 50. D is set
                // first, at index 1 of the initial three-point list, and IsPolyline is not
                // changed.
                var mapCenterOfScreenX = (mapper.ViewCoordinatesReal.Left + mapper.ViewCoordinatesReal.Right) / 2;
                var mapCenterOfScreenY = (mapper.ViewCoordinatesReal.Bottom + mapper.ViewCoordinatesReal.Top) / 2;
                var mapCenterOfScreenPad = Math.Min(mapper.ViewCoordinatesReal.Width, mapper.ViewCoordinatesReal.Height) / 6;
                PointD = new Point(mapCenterOfScreenX, mapCenterOfScreenY);
                PointA = new Point(mapCenterOfScreenX, mapCenterOfScreenY - mapCenterOfScreenPad);
                PointB = new Point(mapCenterOfScreenX, mapCenterOfScreenY + mapCenterOfScreenPad);
            }
        }
    }
}
