/*
 * Defines a map layer that lays a rotatable rectangular grid of sample points around a center
 * point and reports surface elevations at each point. Center, Angle, CellSize, AreaLength and
 * AreaWidth fix the grid, and GridPoints, CreateThumbview and GetDrawing all derive the same odd
 * number of rows and columns from them, so the center is always a sample. Every value comes from
 * GetElevations, which filters the attached layer collection by activity, overlay type and source
 * mode. The value mode then picks what is subtracted: nothing, the mean of the layer means, or the
 * value at the center. Six handle vertices let an editor move, resize, rotate and set the cell
 * size, and every persistent setter except UtmZone and UtmNs bumps a shared state counter before
 * raising its notification. The same grid and values are exported as KML placemarks, shapefile
 * point features, markers and CSV lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.Extensions;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using ImportExportLib;
using ImportExportLib.DotSpatial;
using MapLib;
using Mapper;
using SharpKml.Base;
using SharpKml.Dom;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;



namespace ControlOverlays.Models
{
    /// <summary>
    /// Provides a mechanism to create a Grid of Elevation Points.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class ElevationsGridOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasElevationLayers, IExportToKml, IExportAsMarkers, IExportToShapefile, IExportToCsv, IDrawing
    {
        /// <summary>
        /// Joined with Id to build the default MapperId, e.g. Id 7 gives "ElevationsGridOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "ElevationsGridOverlay";
        /// <summary>
        /// Lower bound enforced by the sizing constructor and the CellSize setter; it is static and
        /// writable, so changing it affects every instance from then on.
        /// </summary>
        public static double MIN_CELL_SIZE = 5;
        /// <summary>
        /// Upper clamp for DisplayDecimalPlaces; the setter also clamps below at 0.
        /// </summary>
        public static int MAX_DECIMAL_PLACES = 6;
        #region Vertex Numbers
        /// <summary>
        /// Handle indices shared by MoveVertex and GetVertex; they run 0 to 5, matching VertexCount
        /// of 6.
        /// </summary>
        public const int VERTEX_INDEX_CENTER = 0;
        public const int VERTEX_INDEX_CELL_SIZE = 1;
        public const int VERTEX_LENGTH = 2;
        public const int VERTEX_WIDTH = 3;
        /// <summary>
        /// The second length handle sits opposite VERTEX_LENGTH; unlike that handle, dragging it
        /// only resizes and never rotates.
        /// </summary>
        public const int VERTEX_LENGTH2 = 4;
        public const int VERTEX_WIDTH2 = 5;
        #endregion
        #region Variables
        /// <summary>
        /// Reused for every thumbnail render; CreateThumbview overwrites its pixel size, origin and
        /// geographic size each time before converting any point.
        /// </summary>
        readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();

        /// <summary>
        /// Created on the first thumbnail render and cleared and refilled on each later one.
        /// </summary>
        Canvas _thumbviewCanvas;
        LayerVariablesCollection _elevationLayers;
        Point _center;
        /// <summary>
        /// Hemisphere part of the zone text, appended to UtmZone when converting points, e.g. zone
        /// 33 with "S" gives "33S".
        /// </summary>
        string _utmZoneNs_ = "S";
        int _utmZone;
        /// <summary>
        /// Compass bearing in degrees; the default of 90 makes the value passed to MovePoint (90 -
        /// Angle) equal 0.
        /// </summary>
        double _angle = 90;
        double _cellSize = 100;
        /// <summary>
        /// Both area sizes stay 0 under the parameterless constructor until a setter or the
        /// CellSize setter raises them to at least twice the cell size.
        /// </summary>
        double _areaWidth;
        double _areaLength;
        string _textFont = "Arial";
        double _textSize = 8;
        int _displayDecimalPlaces = 2;
        bool _displayUnits = true;
        ElevationsGridValueMode _elevationsGridValueMode;
        ElevationsGridSourceMode _elevationsSourceMode;
        /// <summary>
        /// Exposed as StateCounter, so a caller can compare two readings to tell whether any
        /// persistent property changed in between.
        /// </summary>
        protected volatile int _stateCounter; // increments each time a persistent property is changed. Used to make sure we do not loose movement when edidting.
        /// <summary>
        /// Stays null until MapperId is first read, unless it is set explicitly.
        /// </summary>
        string _mapperId;
        #endregion

        #region Constructors
        /// <summary>
        /// Registers the editable property names with OverlayEditor and marks the layer as linked
        /// to surfaces.
        /// </summary>
        public ElevationsGridOverlay()
        {
            _displayName = "Elevations Grid";
            LinkedToSurfaces = true;
            OverlayEditor.InitializeProperties(this, nameof(Angle), nameof(CellSize), nameof(TextFont), nameof(TextSize), nameof(DisplayDecimalPlaces),
                 nameof(ElevationsValueMode), nameof(ElevationsSourceMode), nameof(LinkedToSurfaces), nameof(DisplayUnits));
        }


        /// <summary>
        /// Writes the fields directly, so no notification fires and the counter is not bumped; only
        /// the cell size is clamped here, and the area sizes are not raised to twice the cell size,
        /// e.g. cellSize 2 becomes 5 while an areaWidth of 4 stays 4.
        /// </summary>
        public ElevationsGridOverlay(LayerVariablesCollection elevationLayers, Point center, double cellSize, double angle, double areaLength, double areaWidth) : this()
        {
            _elevationLayers = elevationLayers;
            _center = center;
            _cellSize = cellSize;
            if (_cellSize < MIN_CELL_SIZE)
            {
                _cellSize = MIN_CELL_SIZE;
            }
            _angle = angle;
            _areaWidth = areaWidth;
            _areaLength = areaLength;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the collection of layers, from which the elevations are derived.
        /// </summary>
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set
            {
                // The comparison is by reference, so assigning the same collection raises nothing;
                // changing the collection never bumps the state counter.
                if (_elevationLayers == value) return;
                _elevationLayers = value;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Point Center
        {
            get { return _center; }
            set
            {
                // No equality check, so even an unchanged value bumps the counter and raises a
                // notification.
                _center = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int UtmZone
        {
            get { return _utmZone; }
            // The zone and hemisphere setters neither compare values nor bump the state counter.
            set { _utmZone = value; OnPropertyChanged(); }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UtmNs
        {
            get { return _utmZoneNs_; }
            set { _utmZoneNs_ = value; OnPropertyChanged(); }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]

        // Angle is 0 to 360 with North 0 and angle incresing clockwise.
        public double Angle
        {
            get { return _angle; }
            set
            {
                // An equal value returns early, so re-setting the same bearing neither bumps the
                // counter nor notifies.
                if (_angle == value)
                    return;
                _angle = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the distance between gridpoints
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CellSize
        {
            get { return _cellSize; }
            set
            {
                // Values below MIN_CELL_SIZE are clamped up, e.g. 3 becomes 5.
                var cellSize = value < MIN_CELL_SIZE ? MIN_CELL_SIZE : value;
                _cellSize = cellSize;
                var recalcLength = false;
                // Keeps each area at least one cell either side of the center: with cell size 60
                // and length 100, 60 > 50, so the length becomes 120 and the grid keeps at least 3
                // rows.
                if (_cellSize > _areaLength / 2)
                {
                    _areaLength = _cellSize * 2;
                    recalcLength = true;
                }
                var recalcWidth = false;
                if (_cellSize > _areaWidth / 2)
                {
                    _areaWidth = _cellSize * 2;
                    recalcWidth = true;
                }
                // The counter and CellSize notification come first; AreaLength and AreaWidth are
                // announced only when this setter enlarged them, since the fields were changed
                // without going through their setters.
                _stateCounter++;
                OnPropertyChanged();
                if (recalcLength)
                    OnPropertyChanged(nameof(AreaLength));
                if (recalcWidth)
                    OnPropertyChanged(nameof(AreaWidth));
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AreaWidth
        {
            get { return _areaWidth; }
            set
            {
                // Clamped to twice the current cell size, e.g. 150 with cell size 100 becomes 200;
                // no equality check, so every assignment bumps the counter.
                var minArw = 2 * _cellSize;
                var width = value < minArw ? minArw : value;
                _areaWidth = width;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AreaLength
        {
            get { return _areaLength; }
            set
            {
                // Same rule as AreaWidth: the length never drops below two cells, keeping at least
                // one row either side of the center.
                var minArl = 2 * _cellSize;
                var len = value < minArl ? minArl : value;
                _areaLength = len;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TextFont
        {
            get { return _textFont; }
            set
            {
                // Text settings only affect labels in GetDrawing and the KML label scale, but they
                // still bump the counter so a redraw can be detected.
                if (_textFont == value)
                    return;
                _textFont = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double TextSize
        {
            get { return _textSize; }
            set
            {
                if (_textSize == value)
                    return;
                _textSize = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DisplayDecimalPlaces
        {
            get { return _displayDecimalPlaces; }
            set
            {
                // Clamps into 0..MAX_DECIMAL_PLACES before the equality check, e.g. 9 becomes 6
                // and -1 becomes 0, so setting 9 when already 6 changes nothing.
                int val = value > MAX_DECIMAL_PLACES ? MAX_DECIMAL_PLACES : value;
                if (val < 0) val = 0;
                if (_displayDecimalPlaces == val) return;
                _displayDecimalPlaces = val;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DisplayUnits
        {
            get { return _displayUnits; }
            set
            {
                // Unlike the decimal places, there is no equality check: every assignment bumps
                // the counter.
                _displayUnits = value; _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public ElevationsGridValueMode ElevationsValueMode
        {
            get { return _elevationsGridValueMode; }
            set
            {
                // Read by every export and by GetDrawing to choose the subtracted value, and by
                // GetElevations to keep TLS values raw in Offset mode.
                _elevationsGridValueMode = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public ElevationsGridSourceMode ElevationsSourceMode
        {
            get { return _elevationsSourceMode; }
            set
            {
                // Read by GetElevations and GetElevationsMean to pick which layers count and
                // whether to stop at the first value.
                _elevationsSourceMode = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }
        [XmlIgnore]
        public int StateCounter => _stateCounter;

        [XmlIgnore]
        public Point LengthNodePoint => Utility.MovePoint(Center, AreaLength / 2, 90 - Angle);
        [XmlIgnore]
        public Point LengthNodePoint2 => Utility.MovePoint(Center, AreaLength / 2, 270 - Angle);

        [XmlIgnore]
        public Point WidthNodePoint => Utility.MovePoint(Center, AreaWidth / 2, 180 - Angle);
        [XmlIgnore]
        public Point WidthNodePoint2 => Utility.MovePoint(Center, AreaWidth / 2, 360 - Angle);

        [XmlIgnore]
        public Point CellSizeNodePoint => Utility.MovePoint(Center, CellSize, 90 - Angle);

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built once on first read and cached, so a later change of Id does not alter an
                // already built value.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id;
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        [XmlIgnore]
        public Point HCenterLineStart
        {
            get
            {
                var angle = 90 - Angle;
                // Start and end of the center line lie half the length back and forward along the
                // grid direction; GridPoints offsets its columns from this line.
                return Utility.MovePoint(Center, (AreaLength / 2), angle + 180);
            }
        }

        [XmlIgnore]
        public Point HCenterLineEnd
        {
            get
            {
                var angle = 90 - Angle;
                return Utility.MovePoint(Center, (AreaLength / 2), angle);
            }
        }

        [XmlIgnore]
        public Point VCenterLineStart
        {
            get
            {
                var angle = 90 - Angle;
                // The vertical center line spans the width, at right angles to the length
                // direction (plus and minus 90).
                return Utility.MovePoint(Center, (AreaWidth / 2), angle + 90);
            }
        }

        [XmlIgnore]
        public Point VCenterLineEnd
        {
            get
            {
                var angle = 90 - Angle;
                return Utility.MovePoint(Center, (AreaWidth / 2), (angle - 90));
            }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Renders a small preview of the grid lines and valued sample points and caches the bitmap
        /// for reuse.
        /// </summary>
        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            var r = GetCachedThumbview(width, height);
            if (r != null)
                return r;
            // A zero width or height would give a division by zero in the aspect ratio, so nothing
            // is drawn.
            if (width == 0 || height == 0)
                return null;
            if (_thumbviewCanvas == null)
            {
                _thumbviewCanvas = new Canvas { SnapsToDevicePixels = true };
            }

            _thumbviewCanvas.Children.Clear();
            // The preview needs an ElevationsGridOverlayEditor; without one the method returns
            // null after the canvas has already been cleared.
            var editor = Editor as ElevationsGridOverlayEditor;
            if (editor == null)
                return null;
            var geoCenter = Center;
            var angle = 90 - Angle;
            // Midpoints of the four rectangle sides, half the length along the grid direction and
            // half the width across it.
            var geoTopCenter = Utility.MovePoint(geoCenter, (AreaLength / 2), angle + 180);
            var geoBottomCenter = Utility.MovePoint(geoCenter, (AreaLength / 2), angle);
            var geoLeftCenter = Utility.MovePoint(geoCenter, (AreaWidth / 2), angle + 90);
            var geoRightCenter = Utility.MovePoint(geoCenter, (AreaWidth / 2), angle - 90);

            // Offsetting the length center line by half the width to each side yields the four
            // corners that bound the preview extent.
            var hpt1 = Utility.OffsetLine(geoTopCenter, geoBottomCenter, -AreaWidth / 2, angle + 90,
                out Point geoTopLeft, out Point geoBottomLeft);
            var hpt2 = Utility.OffsetLine(geoTopCenter, geoBottomCenter, AreaWidth / 2, angle + 90,
                out Point geoTopRight, out Point geoBottomRight);

            var thumbAspect = width / (double)height;
            _geoToPixelTransform.PixelSize = new Size(width, height);
            // GetAdjustedExtent receives the four corners and the thumbnail's width-to-height
            // ratio and returns the geographic origin and size that the transform maps onto the
            // pixel area.
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(new List<Point> { geoTopLeft, geoTopRight, geoBottomRight, geoBottomLeft }, thumbAspect, 1.2, out Size geoSize);
            _geoToPixelTransform.GeoSize = geoSize;
            var hCount = 0;
            var vCount = 0;
            if (CellSize > 0)
            {
                // Whole cells that fit on each side of the center, e.g. width 450 and cell 100
                // give floor(2.25) = 2, so 5 columns at offsets -200, -100, 0, 100, 200.
                hCount = (int)Math.Floor(AreaWidth / 2 / CellSize);
                vCount = (int)Math.Floor(AreaLength / 2 / CellSize);
            }

            var cols = (1 + (2 * hCount));
            var rows = (1 + (2 * vCount));
            Path path;

            // draw the lines connecting the points first so they are behind 
            var t = (vCount) * -CellSize;
            // One line per row, stepped along the grid direction from -vCount cells to +vCount
            // cells.
            for (var i = 0; i < rows; i++)
            {
                var hpt = Utility.OffsetLine(geoLeftCenter, geoRightCenter, t, angle,
               out geoTopLeft, out geoBottomLeft);
                var br1 = _geoToPixelTransform.GetPixelCoordinate(geoTopLeft);
                var br2 = _geoToPixelTransform.GetPixelCoordinate(geoBottomLeft);

                path = Utility.CreateLinePath(br1, br2, Colors.LightGray, 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(path);
                t += CellSize;
            }

            // draw the lines connecting the grid points
            t = (-hCount) * CellSize;
            // One line per column, stepped across from -hCount cells to +hCount cells; each
            // column's sample dots are added right after its line.
            for (var i = 0; i < cols; i++)
            {
                var hpt = Utility.OffsetLine(geoTopCenter, geoBottomCenter, t, angle + 90,
                out geoTopLeft, out geoBottomLeft);
                var br1 = _geoToPixelTransform.GetPixelCoordinate(geoTopLeft);
                var br2 = _geoToPixelTransform.GetPixelCoordinate(geoBottomLeft);

                path = Utility.CreateLinePath(br1, br2, Colors.LightGray, 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(path);
                var gridLinePoint = Utility.GetCenter(geoTopLeft, geoBottomLeft);

                var jt = -vCount * CellSize;
                for (var j = 0; j < rows; j++)
                {
                    // Steps along the column from its middle point, giving the same points in the
                    // same order as GridPoints.
                    var ellipsePoint = Utility.OffsetPoint(gridLinePoint, jt, angle);

                    // Uses the first value with nothing subtracted, so the dot colour follows the
                    // raw elevation whatever the value mode; points with no value get no dot.
                    var elevation = GetElevation(ellipsePoint);
                    if (elevation != null)
                    {
                        var ellipse = new Ellipse { Width = 2, Height = 2 };
                        ellipsePoint = _geoToPixelTransform.GetPixelCoordinate(ellipsePoint);
                        // Shifts by half the 2-pixel size so the dot is centred on the sample
                        // point.
                        Canvas.SetLeft(ellipse, ellipsePoint.X - 1);
                        Canvas.SetTop(ellipse, ellipsePoint.Y - 1);
                        // Strictly positive values use the positive brush, so a value of exactly 0
                        // is drawn with the negative brush.
                        ellipse.Fill = elevation > 0 ? ElevationsGridOverlayEditor.ElevationPositiveBrush : ElevationsGridOverlayEditor.ElevationNegativeBrush;
                        _thumbviewCanvas.Children.Add(ellipse);
                    }
                    jt += CellSize;
                }
                t += CellSize;
            }

            var bmp = _thumbviewCanvas.RenderToBitmap(new Size(width, height));
            // Only a non-null bitmap is cached, so a failed render is retried on the next call.
            if (bmp != null)
                SetCacheThumbview(bmp);
            return bmp;
        }

        /// <summary>
        /// Applies a handle drag and returns true for the six known handle indices, false for any
        /// other.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER:
                    Center = coordinates;
                    return true;
                case VERTEX_INDEX_CELL_SIZE:
                    // The cell size becomes the straight distance from the center; the CellSize
                    // setter then clamps it and may enlarge the area sizes.
                    var d = (Center - coordinates).Length;
                    CellSize = d;
                    return true;
                case VERTEX_LENGTH:
                    // This handle both rotates and resizes: the returned angle is turned into a
                    // bearing with 90 - ang and wrapped into 0..360, e.g. 30 gives 60 and 120
                    // gives -30, then 330.
                    d = Utility.GetDistanceAngle(Center, coordinates, out var ang);
                    ang = 90 - ang;
                    if (ang < 0) ang += 360;
                    var recalcAngle = false;
                    // The field is written directly, so the notification is held back until
                    // AreaLength has been set, and both changes are in place when the Angle
                    // notification fires.
                    if (_angle != ang)
                    {
                        _angle = ang; _stateCounter++;
                        recalcAngle = true;
                    }
                    // The handle sits half the length from the center, so the new length is twice
                    // the drag distance.
                    AreaLength = d * 2;
                    if (recalcAngle) OnPropertyChanged(nameof(Angle));
                    return true;
                case VERTEX_LENGTH2:
                    d = (Center - coordinates).Length;
                    AreaLength = d * 2;
                    return true;
                case VERTEX_WIDTH:
                case VERTEX_WIDTH2:
                    // Either width handle resizes symmetrically about the center; neither rotates
                    // the grid.
                    d = (Center - coordinates).Length;
                    AreaWidth = d * 2;
                    return true;
                default: return false;
            }
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            // The grid has a fixed set of six handles, so adding, inserting or deleting vertices
            // is refused with NotSupportedException.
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
            // No geometry snapshot is produced, and ApplyGeometryState below ignores whatever it
            // is given.
            return null;
        }

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix()
        {
            // The geometry is always reported valid; the setters' clamps keep the cell size and
            // area sizes in range.
            return GeometryValidityErrors.None;
        }
        #endregion

        #region IVertexGeometry Inplementation

        /// <summary>
        /// Maps each handle index to its current position, derived each time from Center, Angle and
        /// the sizes.
        /// </summary>
        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER:
                    return Center;
                case VERTEX_INDEX_CELL_SIZE:
                    return CellSizeNodePoint;
                case VERTEX_LENGTH:
                    return LengthNodePoint;
                case VERTEX_WIDTH:
                    return WidthNodePoint;
                case VERTEX_LENGTH2:
                    return LengthNodePoint2;
                case VERTEX_WIDTH2:
                    return WidthNodePoint2;
                // Unknown indices yield the origin instead of throwing.
                default: return new Point(0, 0);
            }
        }

        public int VertexCount => 6;


        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the elevations for all active mappable elevation layers.
        /// </summary>
        /// <param name="location">The location at which the elevations are sampled</param>
        /// <param name="offsetFrom">A value to subtract from each elevation</param>
        /// <returns>An IEnumerable of doubles with as many items a thsers as active Mappable Elevation layers</returns>
        public List<double> GetElevations(Point location, double offsetFrom)
        {
            // Reads the layer collection and source mode once into locals, so a change made during
            // the loop does not switch filters halfway.
            var elevationLayers = ElevationLayers;
            var srcMode = ElevationsSourceMode;
            // Returns null when there are no layers, but an empty list when layers exist and none
            // gives a value; callers check both.
            if (elevationLayers == null || elevationLayers.Count == 0)
                return null;
            var eList = new List<double>();
            var ct = elevationLayers.Count;
            for (var i = 0; i < ct; i++)
            {
                if (!(elevationLayers[i] is ElevationLayerVariables elv))
                    continue;
                if (!elv.IsActive)
                    continue;
                // Overlay layers count only when they are TLS elevation surfaces; all other
                // overlays are skipped.
                if (elv.IsOverlay && elv.SurfaceType != SurfaceType.TLSElevations)
                    continue;
                if (srcMode == ElevationsGridSourceMode.SelectedLayers && !elv.IsSelected)
                    continue;
                // Values are collected in collection order, so element 0 is always from the
                // earliest qualifying layer that has a value here.
                var elev = elv.GetElevation(location, true);
                if (elev != null)
                {
                    // In Offset mode TLS values are kept as they are, while every other surface
                    // has offsetFrom subtracted, e.g. 102.5 with offset 100 gives 2.5.
                    if (elv.SurfaceType == SurfaceType.TLSElevations && ElevationsValueMode == ElevationsGridValueMode.Offset)
                        eList.Add(elev.Value);
                    else
                        eList.Add(elev.Value - offsetFrom);
                    // In FirstAvailable mode the list returned holds exactly one value, from the
                    // first layer that has one at this location.
                    if (srcMode == ElevationsGridSourceMode.FirstAvailable)
                        return eList;
                }
            }
            return eList;
        }

        /// <summary>
        /// Returns the mean value of elevations for all active mappable elevation layers.
        /// </summary>
        public double GetElevationsMean()
        {
            // Averages each qualifying layer's grid mean, e.g. means of 100 and 110 give 105;
            // every overlay is left out, TLS included, and FirstAvailable does not stop early
            // here.
            var elevationLayers = ElevationLayers;
            var srcMode = ElevationsSourceMode;
            if (elevationLayers == null || elevationLayers.Count == 0)
                return 0;
            var eMean = 0.0;
            var eCt = 0;
            foreach (var lv in elevationLayers)
            {
                if (!(lv is ElevationLayerVariables elv))
                    continue;
                if (!elv.IsActive)
                    continue;
                if (elv.IsOverlay)
                    continue;
                if (srcMode == ElevationsGridSourceMode.SelectedLayers && !elv.IsSelected)
                    continue;
                eMean += elv.GridLayer.Stats.Mean;
                eCt++;
            }
            // If no layer passes the filters, eCt is 0 and the result is 0.
            return eCt == 0 ? 0 : eMean / eCt;
        }

        /// <summary>
        /// Returns an elevation at the supplied location in meters
        /// </summary>
        public double? GetElevation(Point location)
        {
            // Nothing is subtracted, so this is the raw value of the first qualifying layer, or
            // null when none has a value.
            var elevations = GetElevations(location, 0);
            return elevations != null && elevations.Count > 0 ? elevations[0] : (double?)null;
        }

        /// <summary>
        /// Format elevations for display. Explanation line separator must be represented in "\n" notation
        /// to accomodate KML format.
        /// </summary>
        /// <param name="elevations">A collection o elevations</param>
        /// <param name="lineSeparator">The separator placed between the elevation values.</param>
        /// <param name="linesCount">The number of lines generated by concatenating elevation values.</param>
        public string FormatElevations(List<double> elevations, string lineSeparator, out int linesCount)
        {
            // The list must hold at least one value; linesCount ends equal to the number of
            // values, e.g. three values give "a\nb\nc" and 3.
            linesCount = 1;
            if (elevations.Count == 1)
                return Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits);
            var sb = new StringBuilder();
            sb.Append(Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits));
            for (var i = 1; i < elevations.Count; i++)
            {
                sb.Append(lineSeparator);
                sb.Append(Utility.FormatDistance(elevations[i], DisplayDecimalPlaces, DisplayUnits));
                linesCount++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a new list on each read, column by column, each column listed from -vCount to
        /// +vCount cells along the grid direction; e.g. 5 columns and 3 rows give 15 points, and
        /// counts of 0 leave only the center.
        /// </summary>
        [XmlIgnore] 
        public List<Point> GridPoints
        {
            get
            {
                var r = new List<Point>();
                var angle = 90 - Angle;
                var start = HCenterLineStart; //left
                var end = HCenterLineEnd;  // right
                var topCenter = VCenterLineStart;
                var bottomCenter = VCenterLineEnd;
                // Columns are offset across the length center line, so their count comes from
                // AreaWidth and the number of points in each column from AreaLength.
                var hpt1 = Utility.OffsetLine(start, end, -AreaWidth / 2, angle + 90,
                      out var topLeft, out var bottomLeft);

                var hCount = 0;
                var vCount = 0;
                // The guard avoids dividing by zero; with CellSize at or below 0 both counts stay
                // 0.
                if (CellSize > 0)
                {
                    hCount = (int)Math.Floor(AreaWidth / 2 / CellSize);
                    vCount = (int)Math.Floor(AreaLength / 2 / CellSize);
                }

                var cols = 1 + (2 * hCount);
                var rows = 1 + (2 * vCount);

                var offs = (-hCount) * CellSize;
                for (var i = 0; i < cols; i++)
                {
                    // Shifts the length center line sideways by offs and takes its middle, giving
                    // the column point level with Center.
                    Utility.OffsetLine(start, end, offs, angle + 90, out topLeft, out bottomLeft);
                    var gridLinePoint = Utility.GetCenter(topLeft, bottomLeft);

                    double ot;
                    ot = (-vCount) * CellSize;
                    for (var j = 0; j < rows; j++)
                    {
                        var vertPoint = Utility.OffsetPoint(gridLinePoint, ot, angle);
                        r.Add(vertPoint);
                        ot += CellSize;
                    }

                    offs += CellSize;
                }

                return r;
            }
        }
        #endregion

        #region IExportToKml

        /// <summary>
        /// Builds one KML point placemark per grid point that has a value, plus the two styles
        /// those placemarks reference.
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // define the two different styles for the points: above and below existing ground
            var posStyle = new Style
            {
                Id = $"pointBlueStyle{startStyleId}",
                Label = new LabelStyle
                {
                    Color = new Color32(255, 255, 255, 255),
                    Scale = (TextSize / 8) * 0.6
                },
                Icon = new IconStyle
                {
                    Color = new Color32(255, 255, 0, 0),
                    Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png", UriKind.Absolute)),
                    Scale = 0.2,
                },
                Balloon = new BalloonStyle()
            };
            var negStyle = new Style
            {
                Id = $"pointRedStyle{startStyleId}",
                Label = new LabelStyle
                {
                    Color = new Color32(255, 255, 255, 255),
                    Scale = (TextSize / 8) * 0.6
                },
                Icon = new IconStyle
                {
                    Color = new Color32(255, 0, 0, 255),
                    Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png", UriKind.Absolute)),
                    Scale = 0.2,
                },
                Balloon = new BalloonStyle()
            };

            styles = new List<Style> { posStyle, negStyle };

            var f = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Elevations grid" : DisplayName };
            // Zone text such as "33S", used to convert every point from UTM to latitude and
            // longitude.
            var z = $"{UtmZone}{UtmNs}";

            var styleUrlPos = new Uri($"#{posStyle.Id}", UriKind.Relative);
            var styleUrlNeg = new Uri($"#{negStyle.Id}", UriKind.Relative);

            var offsetFrom = 0.0;
            // Offset mode measures from the mean of the layer grid means; RelativeToCenter mode
            // measures from the elevation at the centre, or 0 if there is none there; Absolute
            // mode uses raw values.
            if (ElevationsValueMode == ElevationsGridValueMode.Offset)
                offsetFrom = GetElevationsMean();
            else if (ElevationsValueMode == ElevationsGridValueMode.RelativeToCenter)
                offsetFrom = GetElevation(Center) ?? 0;

            double lat = 0, lon = 0;
            foreach (var p0 in GridPoints)
            {

                // Converts into the reused lat and lon variables before the value check, so points
                // without a value are still converted.
                CoordsConvert.IUTM2LatLon(p0.Y, p0.X, z, ref lat, ref lon);

                // generate description
                var el = GetElevations(p0, offsetFrom);
                if (el == null || el.Count <= 0) continue; // skip this point... no value.

                var pm = new Placemark
                {
                    StyleUrl = el[0] >= 0 ? styleUrlPos : styleUrlNeg,
                    Name = Utility.FormatDistance(el[0], DisplayDecimalPlaces, DisplayUnits),
                    Geometry = new SharpKml.Dom.Point { Coordinate = new SharpKml.Base.Vector(lat, lon) }
                };
                if (el.Count > 1)
                {
                    // The list is built fresh for each point, so removing its first value is
                    // local; the remaining layers' values go into the description separated by
                    // HTML line breaks.
                    el.RemoveAt(0);
                    pm.Description = new Description { Text = FormatElevations(el, "<br/>", out _) };
                }

                f.AddFeature(pm);
            }
            return f;
        }

        #endregion

        #region IExportToShapefile

        /// <summary>
        /// Adds one point feature per grid point with a value to the given feature set, creating
        /// the set with its columns and projection when null.
        /// </summary>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Point);
                // Column order matters: the rows below are filled by index 0 to 6 in this order.
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Label", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Elevation", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("Elevation2", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("Elevation3", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("OffsetType", typeof(int)));
                featureSet.DataTable.Columns.Add(new DataColumn("Positive", typeof(bool)));
                if (csvExportMode == CsvExportMode.WGS84)
                {
                    // WGS84 stores geographic coordinates and UTM stores the layer's own zone; any
                    // other mode throws.
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.UTM)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }
                featureSet.CoordinateType = CoordinateType.Z;
            }

            var r = new List<IFeature>();
            var offsetFrom = 0.0;
            if (ElevationsValueMode == ElevationsGridValueMode.Offset)
                offsetFrom = GetElevationsMean();
            else if (ElevationsValueMode == ElevationsGridValueMode.RelativeToCenter)
                offsetFrom = GetElevation(Center) ?? 0;
            var z = $"{UtmZone}{UtmNs}";
            double lat = 0, lon = 0;
            foreach (var p0 in GridPoints)
            {
                // Values are fetched with nothing subtracted, so the Z coordinate and the
                // Elevation columns hold raw values while only Label and Positive use the offset.
                var el = GetElevations(p0, 0);
                if (el == null || el.Count <= 0) continue; // skip this point... no value.
                DotSpatial.Topology.Point pt;
                if (csvExportMode == CsvExportMode.WGS84)
                {
                    CoordsConvert.IUTM2LatLon(p0.Y, p0.X, z, ref lat, ref lon);
                    // Geographic points are built with longitude as X and latitude as Y.
                    pt = new DotSpatial.Topology.Point(lon, lat, el[0]);
                }
                else if (csvExportMode == CsvExportMode.UTM)
                {
                    pt = new DotSpatial.Topology.Point(p0.X, p0.Y, el[0]);
                }
                else
                {
                    // Repeated inside the loop because a supplied feature set skips the check
                    // above.
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }
                var f = featureSet.AddFeature(pt);
                // e.g. raw 102.5 with a mean of 100: Label shows 2.5, Elevation holds 102.5 and
                // Positive is true.
                var el0 = el[0] - offsetFrom;
                f.DataRow.BeginEdit();
                f.DataRow[0] = DisplayName;
                f.DataRow[1] = Utility.FormatDistance(el0, DisplayDecimalPlaces, DisplayUnits);
                f.DataRow[2] = el[0];
                // Only the first three layers' values are stored; a missing second or third value
                // is written as 0.0, and further layers are dropped.
                f.DataRow[3] = el.Count >= 2 ? el[1] : 0.0;
                f.DataRow[4] = el.Count >= 3 ? el[2] : 0.0;
                // Stores the value mode as its integer so a reader can tell how Label and Positive
                // were derived.
                f.DataRow[5] = (int)ElevationsValueMode;
                f.DataRow[6] = el0 >= 0;
                f.DataRow.EndEdit();
                r.Add(f);
            }
            return r;
        }

        #endregion

        #region IExportAsMarkers
        /// <summary>
        /// Yields one marker per grid point with a value; the offset is worked out when enumeration
        /// starts, not when the method is called.
        /// </summary>
        public IEnumerable<PointLabel> ExportMarkers()
        {
            var offsetOnLabel = 0.0;
            if (ElevationsValueMode == ElevationsGridValueMode.Offset)
                offsetOnLabel = GetElevationsMean();
            else if (ElevationsValueMode == ElevationsGridValueMode.RelativeToCenter)
                offsetOnLabel = GetElevation(Center) ?? 0;

            foreach (var p0 in GridPoints)
            {
                var r = GetElevations(p0, offsetOnLabel);
                if (r == null || !r.Any()) continue;
                // Both the label and the Z of the position hold the value after the offset is
                // subtracted.
                yield return new PointLabel
                {
                    Label = Utility.FormatDistance(r[0], DisplayDecimalPlaces, DisplayUnits),
                    Position = new XYZPoint(p0, r[0])
                };
            }
        }
        #endregion

        #region IExportToCsv

        /// <summary>
        /// Yields one delimited line per grid point with a value: x, y, then one column per layer
        /// value, all raw with no value-mode offset.
        /// </summary>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',',
            bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            ProjectionInfo piUTM = null;
            if (csvExportMode == CsvExportMode.Projection)
            {
                // The layer's UTM projection is built once and reused for every point as the
                // source of reprojection.
                piUTM = GetUTMProjectionInfo(UtmZone, UtmNs);
            }
            foreach (var ptOrg in GridPoints)
            {
                double x = ptOrg.X;
                double y = ptOrg.Y;
                var els = GetElevations(ptOrg, 0);
                if (els == null || !els.Any()) continue;
                switch (csvExportMode)
                {
                    case CsvExportMode.UTM:
                        // nothing to do
                        break;
                    case CsvExportMode.WGS84:
                        //unproject x, y
                        CoordsConvert.IUTM2LatLon(ptOrg.Y, ptOrg.X, UtmZone, UtmNs, ref y, ref x);
                        break;
                    case CsvExportMode.Projection:
                        // reproject to coordSysProj:
                        var pts = DotSpatialHelpers.Reproject(els.Select(z => new XYZPoint(x, y, z)).ToList(), piUTM, pi);
                        x = pts[0].X;
                        y = pts[0].Y;
                        els = pts.Select(pt => pt.Z).ToList();
                        break;
                    default:
                        throw new NotSupportedException($"Sorry! We don't support this here: {csvExportMode}");
                }

                // Numbers use the current culture unless invariant numbers are requested;
                // includeHeaders is not read here, and no header row is written.
                var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
                // e.g. UTM mode with values 102.5 and 98.1 and a ',' delimiter gives
                // "500000,4100000,102.5,98.1" for a point at 500000, 4100000.
                yield return string.Join(delimiter.ToString(), new[] { x, y }.Concat(els).Select(v => v.ToString(culture)));
            }
        }
        #endregion
        #region Implementation of IDrawing

        /// <summary>
        /// Builds a frozen vector drawing of every valued grid point as a coloured dot with its
        /// formatted values as text.
        /// </summary>
        public System.Windows.Media.Drawing GetDrawing()
        {
            var geometry = new DrawingGroup();
            double pixelWidth;
            if (Editor is OverlayEditor editor)
            {
                // Sizes are scaled by the editor's pixel width so dots and text keep a steady
                // on-screen size; with no OverlayEditor a width of 1 is used.
                pixelWidth = editor.GetPixelWidth();
            }
            else
            {
                pixelWidth = 1;
            }
            var hCount = 0;
            var vCount = 0;
            if (CellSize > 0)
            {
                hCount = (int)Math.Floor(AreaWidth / 2 / CellSize);
                vCount = (int)Math.Floor(AreaLength / 2 / CellSize);
            }
            // Values are drawn after the value-mode offset, so colours and labels match the KML
            // and marker exports.
            double offsetFromValue = 0;
            if (ElevationsValueMode == ElevationsGridValueMode.Offset)
                offsetFromValue = GetElevationsMean();
            else if (ElevationsValueMode == ElevationsGridValueMode.RelativeToCenter)
                offsetFromValue = GetElevation(Center) ?? 0;

            var angle = 90 - Angle;

            var start = HCenterLineStart; //left
            var end = HCenterLineEnd; // right

            var cols = 1 + (2 * (int)Math.Floor(AreaWidth / 2 / CellSize));
            var rows = 1 + (2 * (int)Math.Floor(AreaLength / 2 / CellSize));

            // A dot 5 pixels across, in map units; blue for values zero or above and red below.
            var ellipseWidth = 5 * pixelWidth;
            var posBrush = new SolidColorBrush(Colors.Blue);
            var negBrush = new SolidColorBrush(Colors.Red);

            double ot;
            Point topLeft, bottomLeft;
            var offs = (-hCount) * CellSize;
            for (var i = 0; i < cols; i++)
            {
                Utility.OffsetLine(start, end, offs, angle + 90, out topLeft, out bottomLeft);
                var gridLinePoint = Utility.GetCenter(topLeft, bottomLeft);
                ot = (-vCount) * CellSize;
                for (var j = 0; j < rows; j++)
                {
                    var ellipsePoint = Utility.OffsetPoint(gridLinePoint, ot, angle);
                    var el = GetElevations(ellipsePoint, offsetFromValue);
                    if (el != null && el.Count > 0)
                    {
                        var ellipse = new EllipseGeometry(new Rect(ellipsePoint.X - ellipseWidth / 2, ellipsePoint.Y - ellipseWidth / 2, ellipseWidth, ellipseWidth));
                        var elevGlyph = new GeometryDrawing { Geometry = ellipse, Brush = el[0] >= 0 ? posBrush : negBrush };
                        elevGlyph.Freeze();
                        // Dots are inserted at the front and text is appended, so every dot lies
                        // beneath every label whatever the drawing order.
                        geometry.Children.Insert(0, elevGlyph);

                        var txt = FormatElevations(el, "\n", out var linesCount);
                        // Each value gets its own text line, and the vertical placement passed in
                        // grows with the line count: 0.5 for one line, 2.5 for three.
                        var txtGeom = LineOverlay.CreateTextGeometry(txt, ellipsePoint, TextSize, 0, pixelWidth, .5 + linesCount - 1, 0);
                        elevGlyph = new GeometryDrawing { Geometry = txtGeom, Brush = Brushes.Black };
                        elevGlyph.Freeze();
                        geometry.Children.Add(elevGlyph);
                    }
                    ot += CellSize;
                }
                offs += CellSize;
            }
            // Freezing the finished group makes the drawing read-only and lets it be shared across
            // threads.
            geometry.Freeze();
            return geometry;
        }
        #endregion
        #region Implementation of ILayer

        public override string TypeAndName
        {
            get
            {
                // Quotes the display name when there is one, e.g. Elevations grid "North pad".
                if (!string.IsNullOrEmpty(DisplayName))
                    return $"Elevations grid \"{DisplayName}\"";
                return "Elevations grid";
            }
        }
        #endregion Implementation of ILayer

    }
}
