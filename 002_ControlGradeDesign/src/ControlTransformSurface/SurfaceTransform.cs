/*
 * Holds the editable inputs of a surface transform. A base point and a tip point define a rotation
 * axis, a fixed vertical offset shifts the surface, and a tip offset is kept in step with a tip
 * grade, which is a percentage of the base-to-tip distance. Most setters increment a shared state
 * counter and raise change notifications, so observers can detect edits by comparing StateCounter
 * values. The UTM, statistics and mapper id setters do not increment the counter. The class also
 * acts as a two-vertex geometry layer whose vertices are the base and tip points, and it stores
 * the selected boundary, region, part and surface as one group.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using Mapper;

namespace ControlTransformSurface
{
    /// <summary>
    /// Rotation/offset transformation to a design surface.
    /// </summary>
    public class SurfaceTransform : LayerVariables, IGeometryLayer, IHasUtmZone, IHasUtmZoneUtmNs, IHasUtmNs
    {
        #region Private fields

        /// <summary>
        /// MapperId falls back to this text whenever no id has been assigned.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "Temporary Surface Transform";

        /// <summary>
        /// Vertex indices accepted by MoveVertex and GetVertex; VertexCount reports exactly these
        /// two.
        /// </summary>
        public const int VERTEX_BASE = 0;
        public const int VERTEX_TIP = 1;

        private ProjectVariables _projVars;

        private double _verticalOffset = 0;
        /// <summary>
        /// _tipOffset and _tipGrade describe the same quantity, and each setter recomputes the
        /// other from the current BaseToTipDistance. Moving the points through BasePoint or
        /// TipPoint leaves both stored values as they are.
        /// </summary>
        private double _tipOffset;
        private double _tipGrade;

        private Point _basePoint;
        private Point _tipPoint;

        /// <summary>
        /// Replacing this through the PotentialSelection property clears PotentialSelectionPart,
        /// while SetPotentialSelection replaces the layer and the part together.
        /// </summary>
        private GeometryLayerVariables _potentialSelection;

        /// <summary>
        /// Matches the SelectionPropertyGroup property name, so raising it from SetSelection
        /// refreshes anything bound to that grouped property.
        /// </summary>
        public const string WORKING_SELECTION_NAME = "SelectionPropertyGroup";

        private int _utmZone;
        private bool _showCutFillSurface;
        private bool _haveTransform;

        private string _designSurfaceStatistics;
        private string _noStatisticsHint;
        private string _partStatistics;
        private string _mapperId;

        /// <summary>
        /// Read through StateCounter; a changed value means some transform or selection input has
        /// been set since the last read.
        /// </summary>
        protected volatile int _stateCounter;
        #endregion Private fields

        #region Public properties

        /// <summary>
        /// Cached values or other helpers.
        /// </summary>
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Assigning an equal value returns early, so neither the counter nor the
                // notification fires; most of the following setters repeat this guard.
                if (_projVars == value)
                {
                    return;
                }
                _projVars = value;
                _stateCounter++;
                OnPropertyChanged("ProjVars");
            }
        }

        private SelectionMode _selectionMode = SelectionMode.RegionPart;

        public SelectionMode SelectionMode
        {
            get { return _selectionMode; }
            set
            {
                if (_selectionMode == value)
                {
                    return;
                }
                _selectionMode = value;
                _stateCounter++;
                OnPropertyChanged("SelectionMode");
            }
        }

        public double VerticalOffset
        {
            get { return _verticalOffset; }
            set
            {
                if (_verticalOffset == value)
                {
                    return;
                }
                _verticalOffset = value;
                _stateCounter++;
                OnPropertyChanged("VerticalOffset");
            }
        }

        public double TipOffset
        {
            get { return _tipOffset; }
            set
            {
                if (_tipOffset == value)
                {
                    return;
                }
                _tipOffset = value;
                double d = BaseToTipDistance;
                // Converts the offset to a percent grade over the axis length; for example, an
                // offset of 1.5 over a distance of 30 gives 1.5 / 30 * 100 = 5. A zero distance
                // yields a grade of 0 instead of dividing by zero.
                _tipGrade = (d != 0.0) ? _tipOffset / d * 100.0 : 0.0;
                _stateCounter++;
                OnPropertyChanged("TipOffset");
                // Both names are raised because setting one value silently changed the other.
                OnPropertyChanged("TipGrade");
            }
        }

        public double TipGrade
        {
            get { return _tipGrade; }
            set
            {
                if (_tipGrade == value)
                {
                    return;
                }
                _tipGrade = value;
                // This is the inverse of the TipOffset conversion: a grade of 5 over a distance of
                // 30 gives an offset of 5 * 30 / 100 = 1.5. A zero distance makes the offset 0.
                _tipOffset = _tipGrade * BaseToTipDistance / 100.0;
                _stateCounter++;
                OnPropertyChanged("TipGrade");
                OnPropertyChanged("TipOffset");
            }
        }

        public Point BasePoint
        {
            get { return _basePoint; }
            set
            {
                if (_basePoint == value)
                {
                    return;
                }
                _basePoint = value;
                _stateCounter++;
                OnPropertyChanged("BasePoint");
            }
        }

        public Point TipPoint
        {
            get { return _tipPoint; }
            set
            {
                if (_tipPoint == value)
                {
                    return;
                }
                _tipPoint = value;
                _stateCounter++;
                OnPropertyChanged("TipPoint");
            }
        }

        public double RotationAxisAngle
        {
            get
            {
                double num = TipPoint.X - BasePoint.X;
                // Atan2 of the tip-minus-base vector, in degrees, which lies between -180 and 180
                // before the sign flip. A tip straight along +X gives 0.
                double num2 = UnitConversions.Rad2Deg(Math.Atan2(TipPoint.Y - BasePoint.Y, num));
                // The angle is negated and then wrapped by adding 360 to negative results. For
                // example, a tip straight along +Y gives atan2 90, negated to -90, stored as 270.
                num2 = 0.0 - num2;
                if (num2 < 0.0)
                {
                    num2 += 360.0;
                }
                return num2;
            }
            set
            {
                // Only the tip moves: the current base-to-tip distance and the negated angle go to
                // Utility.MovePoint from the unchanged base point. The setter writes _tipPoint
                // directly, so it raises the notifications itself, and it has no equality guard,
                // so every assignment bumps the counter.
                double num = BaseToTipDistance;
                double num2 = 0.0 - value;
                _tipPoint = Utility.MovePoint(BasePoint, num, num2);

                _stateCounter++;
                OnPropertyChanged("TipPoint");
                OnPropertyChanged("RotationAxisAngle");
            }
        }

        public double BaseToTipDistance
        {
            get
            {
                double num = TipPoint.X - BasePoint.X;
                double num2 = TipPoint.Y - BasePoint.Y;
                // Plain Euclidean length; it is zero when base and tip coincide, which the grade
                // conversions check for.
                return Math.Sqrt(num * num + num2 * num2);
            }
        }

        public Point AxisPoint1
        {
            get
            {
                // AxisPoint1 and AxisPoint2 use headings 180 degrees apart from the base point, at
                // the base-to-tip distance. For example, an axis angle of 0 gives headings of 270
                // and 90.
                double num = 90.0 - RotationAxisAngle + 180.0;
                return Utility.MovePoint(BasePoint, BaseToTipDistance, num);
            }
        }

        public Point AxisPoint2
        {
            get
            {
                double num = 90.0 - RotationAxisAngle;
                return Utility.MovePoint(BasePoint, BaseToTipDistance, num);
            }
        }

        public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part, ElevationLayerVariables surface)
        {
            // All four parts are replaced together with no equality check, so every call bumps the
            // counter. Any argument may be null, and a null surface makes HaveSelectedSurface
            // false.
            SelectedBoundary = boundary;
            SelectedRegion = region;
            SelectedRegionPart = part;
            SelectedSurface = surface;
            _stateCounter++;
            OnPropertyChanged(WORKING_SELECTION_NAME);
            OnPropertyChanged("HaveSelectedSurface");
        }

        /// <summary>
        /// The selected area and surface, announced together under this name by SetSelection.
        /// </summary>
        public Tuple<BoundaryLayerVariables, RegionLayerVariables, RegionPolygon, ElevationLayerVariables> SelectionPropertyGroup
        {
            // A new tuple is built on every read from the four current selection properties.
            get { return Tuple.Create(SelectedBoundary, SelectedRegion, SelectedRegionPart, SelectedSurface); }
        }

        public BoundaryLayerVariables SelectedBoundary { get; private set; }

        public RegionLayerVariables SelectedRegion { get; private set; }

        public ElevationLayerVariables SelectedSurface { get; private set; }

        public bool HaveSelectedSurface
        {
            get
            {
                return SelectedSurface != null;
            }
        }

        public double MaximumVerticalOffsetMeters
        {
            get
            {
                // Fixed bounds exposed for the vertical offset; the VerticalOffset setter itself
                // does not apply them.
                return 1000;
            }
        }

        public double MinimumVerticalOffsetMeters
        {
            get
            {
                return -1000;
            }
        }

        public RegionPolygon SelectedRegionPart { get; private set; }

        public GeometryLayerVariables PotentialSelection
        {
            get
            {
                return _potentialSelection;
            }
            set
            {
                // Compared by reference, so an equal but distinct layer object still counts as a
                // change and clears the part.
                if (ReferenceEquals(_potentialSelection, value))
                {
                    return;
                }
                _potentialSelection = value;
                PotentialSelectionPart = null;
                _stateCounter++;
                OnPropertyChanged("PotentialSelection");
            }
        }

        public RegionPolygon PotentialSelectionPart { get; private set; }

        public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
        {
            // The call is skipped only when both the layer and the part are the same references; a
            // change to either raises just the PotentialSelection notification.
            if (ReferenceEquals(_potentialSelection, layer) && ReferenceEquals(part, PotentialSelectionPart))
            {
                return;
            }
            _potentialSelection = layer;
            PotentialSelectionPart = part;
            _stateCounter++;
            OnPropertyChanged("PotentialSelection");
        }

        /// <summary>
        /// Eg. 13, 14, 15
        /// </summary>
        public int UtmZone
        {
            get
            {
                return _utmZone;
            }
            set
            {
                // Unlike the transform inputs, this setter has no equality guard and does not
                // touch the state counter.
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }
        /// <summary>
        /// Hemisphere letter; it defaults to "S" until assigned.
        /// </summary>
        private string _utmNs = "S";

        /// <summary>
        /// Either N or S.
        /// </summary>
        public string UtmNs
        {
            get
            {
                return _utmNs;
            }
            set
            {
                _utmNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        public bool ShowCutFillSurface
        {
            get
            {
                return _showCutFillSurface;
            }
            set
            {
                if (_showCutFillSurface != value)
                {
                    _showCutFillSurface = value;
                    _stateCounter++;
                    OnPropertyChanged("ShowCutFillSurface");
                }
            }
        }

        /// <summary>
        /// Indicates that a transform has been successfully applied to the design surface.
        /// </summary>
        public bool HaveTransform
        {
            get
            {
                return _haveTransform;
            }
            set
            {
                if (_haveTransform != value)
                {
                    _haveTransform = value;
                    _stateCounter++;
                    OnPropertyChanged("HaveTransform");
                }
            }
        }

        /// <summary>
        /// Ground design cut/fill statistics. Not includeing staging and top soill plannng.
        /// </summary>
        public bool HaveStatistics
        {
            // Depends only on DesignSurfaceStatistics; PartStatistics does not affect this value,
            // although its setter raises the notification too.
            get { return _designSurfaceStatistics != null; }
        }

        /// <summary>
        /// Cut/fill statistics for the entire boundary - not including staging and top soil planning.
        /// </summary>
        public string DesignSurfaceStatistics
        {
            get
            {
                return _designSurfaceStatistics;
            }
            set
            {
                if (_designSurfaceStatistics != value)
                {
                    _designSurfaceStatistics = value;
                    OnPropertyChanged("DesignSurfaceStatistics");
                    OnPropertyChanged("HaveStatistics");
                    // A non-null statistics text clears the hint, while resetting the statistics
                    // to null leaves any hint unchanged.
                    if (value != null)
                    {
                        NoStatisticsHint = null;
                    }
                }
            }
        }

        public string NoStatisticsHint
        {
            get
            {
                return _noStatisticsHint;
            }
            set
            {
                setValue(ref _noStatisticsHint, value);
            }
        }

        /// <summary>
        /// Cut/fill statistics for the selected region part shape - if any.
        /// </summary>
        public string PartStatistics
        {
            get
            {
                return _partStatistics;
            }
            set
            {
                if (_partStatistics != value)
                {
                    _partStatistics = value;
                    OnPropertyChanged("PartStatistics");
                    OnPropertyChanged("HaveStatistics");
                }
            }
        }

        public override string MapperId
        {
            get
            {
                // The default is applied lazily, so assigning null restores the prefix on the next
                // read.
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

        public int StateCounter
        {
            get
            {
                return _stateCounter;
            }
        }

        /// <summary>
        /// Starts at 1.0.
        /// </summary>
        private double _compactionRatio = 1.0;

        /// <summary>
        /// Fraction.
        /// </summary>
        public double CompactionRatio
        {
            get
            {
                return _compactionRatio;
            }
            set
            {
                if (_compactionRatio != value)
                {
                    _compactionRatio = value;
                    _stateCounter++;
                    OnPropertyChanged("CompactionRatio");
                }
            }
        }

        #endregion Public properties

        public SurfaceTransform()
        {
            OverlayEditor.InitializeProperties(this, "SelectionMode");
        }


        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Handle dragging a vertex.
        /// </summary>
        /// <returns>Return true if dragging changed the active geometry.</returns>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_BASE:
                    // Get drag distance vector.
                    double x = coordinates.X - _basePoint.X;
                    double y = coordinates.Y - _basePoint.Y;

                    // Move both points (to keep the tip point offset the same (also moves rotation axis if shown).
                    _basePoint = coordinates;
                    // Shifting the tip by the same vector keeps the axis length and angle
                    // unchanged, so RotationAxisAngle is not raised here. For example, base
                    // (10,10) and tip (20,10) with the base dragged to (12,15) gives a delta of
                    // (2,5) and a tip of (22,15).
                    _tipPoint = new Point(_tipPoint.X + x, _tipPoint.Y + y);

                    _stateCounter++;
                    OnPropertyChanged("BasePoint");
                    OnPropertyChanged("TipPoint");
                    break;
                case VERTEX_TIP:
                    // Only the tip moves, which changes the angle and the distance; the stored tip
                    // offset and grade are not recomputed.
                    _tipPoint = coordinates;
                    _stateCounter++;
                    OnPropertyChanged("TipPoint");
                    OnPropertyChanged("RotationAxisAngle");
                    break;
                default:
                    // Unknown vertex indices change nothing and report false.
                    return false;
            }
            return true;
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            throw new NotSupportedException();
        }

        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            throw new NotSupportedException();
        }

        public bool DeleteVertex(int index)
        {
            throw new NotSupportedException();
        }

        public GeometryState GetGeometryState()
        {
            return null;
        }

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix()
        {
            return GeometryValidityErrors.Valid;
        }

        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_BASE:
                    return BasePoint;
                case VERTEX_TIP:
                    return TipPoint;
                default:
                    // Indices other than the two vertex constants return the origin rather than
                    // failing.
                    return new Point(0, 0);
            }
        }

        public int VertexCount
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Set the values for the base (pivot) point and the tip (averagePoint + rotationVector) point.
        /// </summary>
        public void SetBaseTip(Point basePoint, Point tipPoint)
        {
            // A base X of zero is taken to mean no base has been set yet; it is captured before
            // the overwrite so the rotation angle is initialised on the first call only.
            bool isUninitialized = _basePoint.X == 0;

            _basePoint = basePoint;
            _tipPoint = tipPoint;
            _stateCounter++;
            OnPropertyChanged("BasePoint");
            OnPropertyChanged("TipPoint");
            if (isUninitialized)
            {
                OverlayEditor.InitializeProperties(this, "RotationAxisAngle");
            }
        }

        /// <summary>
        /// Set raw values. (Will update the _tipGrade value as well.)
        /// </summary>
        public void SetTransform(double fixedVerticalOffset, double tipOffset)
        {
            // Both offsets are stored without equality checks. The grade is derived from the
            // current points, so calling SetBaseTip first makes the grade reflect the new axis;
            // with coincident points the grade becomes 0.
            _verticalOffset = fixedVerticalOffset;
            _tipOffset = tipOffset;
            double d = BaseToTipDistance;
            _tipGrade = (d != 0.0) ? _tipOffset / d * 100.0 : 0.0;
            _stateCounter++;
            OnPropertyChanged("VerticalOffset");
            OnPropertyChanged("TipOffset");
            OnPropertyChanged("TipGrade");
        }
    }
}
