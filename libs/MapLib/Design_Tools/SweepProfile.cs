using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using CommonLib.HelperCode;
using Newtonsoft.Json;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A cross-section swept along a line: nodes by offset from the line (X, negative to its left)
    /// and height relative to it, joined by curves, with a batter at each end. Distance places the
    /// profile along the line, in metres from its start.
    /// </summary>
    public class SweepProfile : NotifyPropertyChanged
    {
        public const string DEFAULT_PROFILE_NAME = "Cross section";

        private ObservableCollection<SweepNode> _nodes;
        private double _distance;
        private string _name = DEFAULT_PROFILE_NAME;
        private ObservableCollection<double> _guidelines = new ObservableCollection<double>();
        private SweepBatter _batterLeft = new SweepBatter();
        private SweepBatter _batterRight = new SweepBatter();
        private double _prevailingSlope;
        private double? _userEnteredContourDistance;
        private double _handleDeltaLeft;
        private double _handleDeltaRight;
        private string _waterAnnotation;
        private List<List<Point>> _waterShapes;
        private List<List<Point>> _breachShapes;
        private NotifyPropertyChangedRecursive<SweepProfile> _recursiveListener;
        private Action<object, string> _propertyChangedRecursive;

        public SweepProfile()
        {
            Nodes = new ObservableCollection<SweepNode>();
        }

        /// <summary>
        /// A profile through the points (offset, height), joined by straight lines.
        /// </summary>
        public SweepProfile(Point[] points)
            : this()
        {
            foreach (var point in points.OrderBy(p => p.X))
                _nodes.Add(new SweepNode(point.X, point.Y));
        }

        /// <summary>
        /// The smallest profile that carries a drain: its bottom width level at the drain's height
        /// (the line), with batters at the drain's batter grade.
        /// </summary>
        public SweepProfile(DrainLine drain)
            : this()
        {
            double halfWidth = Math.Max(0, drain.DrainBottomWidth) / 2;
            if (halfWidth > 0)
            {
                _nodes.Add(new SweepNode(-halfWidth, 0));
                _nodes.Add(new SweepNode(halfWidth, 0));
            }
            else
            {
                _nodes.Add(new SweepNode(0, 0));
            }
            if (drain.BatterAnglePercentage > 0)
            {
                double angle = Math.Atan(drain.BatterAnglePercentage / 100) * 180 / Math.PI;
                _batterLeft.Cut = _batterLeft.Fill = _batterRight.Cut = _batterRight.Fill = angle;
            }
        }

        /// <summary>
        /// The nodes from left to right; adding or removing one joins its neighbours with straight
        /// lines where no curve joins them yet.
        /// </summary>
        public ObservableCollection<SweepNode> Nodes
        {
            get { return _nodes; }
            set
            {
                if (_nodes != null)
                    _nodes.CollectionChanged -= nodes_CollectionChanged;
                setValue(ref _nodes, value ?? new ObservableCollection<SweepNode>());
                _nodes.CollectionChanged += nodes_CollectionChanged;
                relinkCurves();
            }
        }

        public double Distance
        {
            get { return _distance; }
            set { setValue(ref _distance, value); }
        }

        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }

        /// <summary>
        /// Offsets where guide lines are drawn on the profile.
        /// </summary>
        public ObservableCollection<double> Guidelines
        {
            get { return _guidelines; }
            set { setValue(ref _guidelines, value ?? new ObservableCollection<double>()); }
        }

        public SweepBatter BatterLeft
        {
            get { return _batterLeft; }
            set { setValue(ref _batterLeft, value ?? new SweepBatter()); }
        }

        public SweepBatter BatterRight
        {
            get { return _batterRight; }
            set { setValue(ref _batterRight, value ?? new SweepBatter()); }
        }

        /// <summary>
        /// The slope of the ground across the profile, in percent.
        /// </summary>
        public double PrevailingSlope
        {
            get { return _prevailingSlope; }
            set { setValue(ref _prevailingSlope, value); }
        }

        public double? UserEnteredContourDistance
        {
            get { return _userEnteredContourDistance; }
            set { setValue(ref _userEnteredContourDistance, value); }
        }

        public double HandleDeltaLeft
        {
            get { return _handleDeltaLeft; }
            set { setValue(ref _handleDeltaLeft, value); }
        }

        public double HandleDeltaRight
        {
            get { return _handleDeltaRight; }
            set { setValue(ref _handleDeltaRight, value); }
        }

        /// <summary>
        /// The first node's left curve (none unless set).
        /// </summary>
        [JsonIgnore]
        public ISweepCurve CurveLeft => _nodes.FirstOrDefault()?.CurveLeft;

        /// <summary>
        /// The last node's right curve (none unless set).
        /// </summary>
        [JsonIgnore]
        public ISweepCurve CurveRight => _nodes.LastOrDefault()?.CurveRight;

        /// <summary>
        /// Text shown with the water held by the profile, set by the water solution.
        /// </summary>
        [JsonIgnore]
        public string WaterAnnotation
        {
            get { return _waterAnnotation; }
            set { setValue(ref _waterAnnotation, value); }
        }

        /// <summary>
        /// Outlines (offset, height) of the water the profile holds, set by the water solution.
        /// </summary>
        [JsonIgnore]
        public List<List<Point>> WaterShapes
        {
            get { return _waterShapes; }
            set { setValue(ref _waterShapes, value); }
        }

        /// <summary>
        /// Outlines of the water past a breach of the profile, set by the water solution.
        /// </summary>
        [JsonIgnore]
        public List<List<Point>> BreachShapes
        {
            get { return _breachShapes; }
            set { setValue(ref _breachShapes, value); }
        }

        /// <summary>
        /// Set when the water shapes no longer match the nodes.
        /// </summary>
        [JsonIgnore]
        public bool staleWaterSolution { get; set; }

        /// <summary>
        /// Set while the profile's chart is being zoomed to it.
        /// </summary>
        [JsonIgnore]
        public bool IsZoomUpdate { get; set; }

        /// <summary>
        /// Anything the tool that made the profile keeps with it.
        /// </summary>
        [JsonIgnore]
        public object Tag { get; set; }

        /// <summary>
        /// The nodes as (offset, height).
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Point> Points2D => _nodes.Select(n => n.Location);

        /// <summary>
        /// Any change in the profile or below it, with its path (see NotifyPropertyChangedRecursive).
        /// </summary>
        public event Action<object, string> PropertyChangedRecursive
        {
            add
            {
                _propertyChangedRecursive += value;
                if (_recursiveListener == null)
                {
                    _recursiveListener = new NotifyPropertyChangedRecursive<SweepProfile>(this);
                    _recursiveListener.PropertyChangedRecursive += (s, path) => _propertyChangedRecursive?.Invoke(s, path);
                }
            }
            remove { _propertyChangedRecursive -= value; }
        }

        /// <summary>
        /// The profile's height at an offset: on the curve between the nodes around it, level
        /// with the end node beyond the ends. NaN without nodes.
        /// </summary>
        public double GetElevationAtOffset(double x)
        {
            if (_nodes.Count == 0)
                return double.NaN;
            if (x <= _nodes[0].X)
                return _nodes[0].EffectiveY;
            for (int i = 0; i < _nodes.Count - 1; i++)
            {
                if (x <= _nodes[i + 1].X)
                {
                    var curve = _nodes[i].CurveRight;
                    return curve != null ? curve.GetElevation(x) : new StraightCurve { ParentLeft = _nodes[i], ParentRight = _nodes[i + 1] }.GetElevation(x);
                }
            }
            return _nodes[_nodes.Count - 1].EffectiveY;
        }

        /// <summary>
        /// The profile's height at the offset (Item1), and whether the offset lies within its
        /// nodes (Item2); Item1 is null without nodes.
        /// </summary>
        public Tuple<double?, bool> GetElevation(double x)
        {
            if (_nodes.Count == 0)
                return Tuple.Create((double?)null, false);
            bool within = x >= _nodes[0].X && x <= _nodes[_nodes.Count - 1].X;
            return Tuple.Create((double?)GetElevationAtOffset(x), within);
        }

        public void RemoveNode(int index)
        {
            if (index >= 0 && index < _nodes.Count)
                _nodes.RemoveAt(index);
        }

        /// <summary>
        /// Mirrors the profile about the line: offsets change sign, node order and batters swap.
        /// </summary>
        public void FlipHorizontal()
        {
            var flipped = _nodes.Reverse().Select(n => { var c = n.Clone(); c.X = -n.X; return c; }).ToList();
            _nodes.CollectionChanged -= nodes_CollectionChanged;
            _nodes.Clear();
            foreach (var node in flipped)
                _nodes.Add(node);
            _nodes.CollectionChanged += nodes_CollectionChanged;
            relinkCurves();
            (BatterLeft, BatterRight) = (BatterRight, BatterLeft);
            Guidelines = new ObservableCollection<double>(Guidelines.Select(g => -g));
            onPropertyChanged(nameof(Nodes));
        }

        /// <summary>
        /// Moves every node by the distance: east and west across the line, north and south in height.
        /// </summary>
        public void moveNodesBy(double distance, Direction direction)
        {
            foreach (var node in _nodes)
            {
                switch (direction)
                {
                    case Direction.East: node.X += distance; break;
                    case Direction.West: node.X -= distance; break;
                    case Direction.North: node.EffectiveY += distance; break;
                    case Direction.South: node.EffectiveY -= distance; break;
                }
            }
        }

        /// <summary>
        /// A copy with copies of the nodes (joined by straight lines), batters and guide lines.
        /// </summary>
        public SweepProfile Clone()
        {
            return Clone<SweepProfile>();
        }

        public T Clone<T>() where T : SweepProfile, new()
        {
            var copy = new T();
            copyTo(copy);
            return copy;
        }

        protected void copyTo(SweepProfile copy)
        {
            copy._distance = _distance;
            copy._name = _name;
            copy._guidelines = new ObservableCollection<double>(_guidelines);
            copy._batterLeft = _batterLeft.Clone();
            copy._batterRight = _batterRight.Clone();
            copy._prevailingSlope = _prevailingSlope;
            copy._userEnteredContourDistance = _userEnteredContourDistance;
            copy._handleDeltaLeft = _handleDeltaLeft;
            copy._handleDeltaRight = _handleDeltaRight;
            copy.Tag = Tag;
            copy.Nodes = new ObservableCollection<SweepNode>(_nodes.Select(n => n.Clone()));
            // Curves other than straight lines are copied onto the new nodes.
            for (int i = 0; i < _nodes.Count - 1; i++)
            {
                if (_nodes[i].CurveRight is BezierCurveConstrained bezier)
                {
                    var newBezier = new BezierCurveConstrained(copy._nodes[i], copy._nodes[i + 1]);
                    newBezier.HandleLeft = bezier.HandleLeft;
                    newBezier.HandleRight = bezier.HandleRight;
                }
            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            relinkCurves();
        }

        private void nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            relinkCurves();
        }

        /// <summary>
        /// Joins each pair of neighbouring nodes with the curve already between them, or a straight
        /// line; the outer sides of the end nodes get none.
        /// </summary>
        private void relinkCurves()
        {
            for (int i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
                var left = i > 0 ? _nodes[i - 1] : null;
                var right = i < _nodes.Count - 1 ? _nodes[i + 1] : null;
                if (left == null)
                    node.CurveLeft = null;
                if (right == null)
                {
                    node.CurveRight = null;
                    continue;
                }
                var curve = node.CurveRight;
                if (curve == null || curve.ParentLeft != node || curve.ParentRight != right)
                    curve = right.CurveLeft != null && right.CurveLeft.ParentLeft == node ? right.CurveLeft : new StraightCurve();
                SweepCurves.Link(curve, node, right);
            }
        }
    }
}
