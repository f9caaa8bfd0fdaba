/*
 * Holds a map layer of one or more polylines stored flat: every vertex sits in one shared list, a
 * second list gives the index where each polyline starts, and a third list gives per-vertex
 * elevations that may be shorter than the vertices. Editing methods insert, split, cut, delete and
 * append vertices, shift the start offsets in step and drop any cached smoothing source, while
 * geometry snapshots feed the undo stack. Smoothing and simplification rebuild the flat lists from
 * a cached copy of the unsmoothed lines. Export methods walk the same start offsets to produce KML
 * placemarks, shapefile features, CSV rows, linework paths and a WPF drawing, and a thumbnail is
 * rendered through a private map control.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using ImportExportLib;
using Mapper;
using MapLib;
using NGettext.Wpf;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using LineString = DotSpatial.Topology.LineString;

namespace ControlOverlays.Models {
    /// <summary>
    /// With DataContract, only members marked DataMember are serialized; the XmlIgnore marks affect
    /// XML serialization alone.
    /// </summary>
    [DataContract]
    public class PolylineOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasElevationLayers, IExportToKml, IExportToShapefile, IExportToCsv, IExportToLineworkWithUtmInfo, IDrawing {
        public const string MAPPER_ID_PREFIX = "PolylineOverlay";
        /// <summary>
        /// Every vertex of every polyline in order; the vertices of one polyline are contiguous.
        /// </summary>
        private readonly List<Point> _vertices = new List<Point>();
        /// <summary>
        /// Start index in _vertices of each polyline, ascending; polyline i ends just before entry
        /// i+1, and the last one ends at the end of _vertices. Several methods treat an empty list
        /// as one polyline 0 and add that 0 when they need it.
        /// </summary>
        private readonly List<int> _polylineIndices = new List<int>();
        /// <summary>
        /// Elevation for the vertex at the same index; the list may be empty or shorter than
        /// _vertices, and GetVertexValue yields null past its end.
        /// </summary>
        private readonly List<double?> _values = new List<double?>();
        private LayerVariablesCollection _elevationLayers;
        private string _utmZoneNs = "S";
        private int _utmZone;
        private Color _lineColor = Colors.Blue;
        private Brush _lineBrush;
        private double _lineThickness = 2.0;
        private bool _showDistances = true;
        private bool _showAngles = true;
        private bool _showSlopes;
        private string _mapperId;
        private int _smoothStrength;
        private double _dPTolerance;
        /// <summary>
        /// Unsmoothed copy of each polyline, filled by the first Smooth call and cleared by
        /// resetSmoothing after a direct edit, so every strength and tolerance is applied to the
        /// same source rather than to lines that were already smoothed.
        /// </summary>
        private readonly List<Point[]> _originalLines = new List<Point[]>();
        /// <summary>
        /// Index last passed to MoveVertex, exposed through LastModifiedVertex.
        /// </summary>
        protected int _lastModifiedVertex;
        private MapControl _thumbviewMapControl_;

        /// <summary>
        /// Sets editor defaults for the style properties; the display-name constructor on its own
        /// does not.
        /// </summary>
        public PolylineOverlay()
            : this("Polyline") {
            OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(ShowDistances), nameof(ShowAngles), nameof(ShowSlopes));
        }

        public PolylineOverlay(string displayName) {
            this._displayName = displayName ?? "Polyline";
        }

        /// <summary>
        /// Both lists are copied into the layer's own lists; a null polylineIndices leaves the
        /// start offsets empty.
        /// </summary>
        public PolylineOverlay(List<Point> vertices, List<int> polylineIndices = null)
            : this() {
            Vertices = vertices;
            PolylineIndices = polylineIndices;
        }

        /// <summary>
        /// Each path becomes one polyline starting at the running total. Example: paths of 3 and 2
        /// points give vertices 0..4 and offsets [0, 3]. An empty path still gets an offset, equal
        /// to the next path's.
        /// </summary>
        public PolylineOverlay(IList<List<Point>> paths)
            : this() {
            var vertices = new List<Point>();
            var polylineIndices = new List<int>();
            var totalCount = 0;
            foreach (var path in paths) {
                vertices.AddRange(path);
                polylineIndices.Add(totalCount);
                totalCount += path.Count;
            }
            //Now commit polylines
            Vertices = vertices;
            PolylineIndices = polylineIndices;
        }

        /// <summary>
        /// Same layout as the point-path constructor, but each Z is kept in Values at its vertex
        /// index; above 100 points in total, the distance, angle and slope labels are turned off.
        /// </summary>
        public PolylineOverlay(IList<List<XYZPoint>> paths)
            : this() {
            var vertices = new List<Point>();
            var polylineIndices = new List<int>();
            var totalCount = 0;
            foreach (var path in paths) {
                vertices.AddRange(path.To2dPoints());
                polylineIndices.Add(totalCount);
                Values.AddRange(path.Select((p) => (double?)p.Z));
                totalCount += path.Count;
            }
            //Now commit polylines
            Vertices = vertices;
            PolylineIndices = polylineIndices;
            if (paths.Sum(P => P.Count) > 100) {
                ShowAngles = false;
                ShowDistances = false;
                ShowSlopes = false;
            }
        }

        [DataMember]
        public virtual List<Point> Vertices {
            get => _vertices;
            set {
                _vertices.Clear();
                if (value != null)
                    _vertices.AddRange(value);
            }
        }

        [DataMember]
        public virtual List<int> PolylineIndices {
            get => _polylineIndices;
            set {
                _polylineIndices.Clear();
                if (value != null)
                    _polylineIndices.AddRange(value);
            }
        }

        [DataMember]
        public virtual List<double?> Values {
            get => _values;
            set {
                _values.Clear();
                if (value != null)
                    _values.AddRange(value);
            }
        }

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        /// <summary>
        /// Zone number and hemisphere letter are joined, e.g. 33 and "S" into "33S", wherever
        /// coordinates are converted or projected.
        /// </summary>
        [DataMember]
        public int UtmZone {
            get => _utmZone;
            set {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        [DataMember]
        public string UtmNs {
            get => _utmZoneNs;
            set {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        [DataMember]
        public Color LineColor {
            get => _lineColor;
            set {
                if (_lineColor == value)
                    return;
                _lineColor = value;
                _lineBrush = null;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        /// <summary>
        /// Built lazily from LineColor and reused; the LineColor setter drops it so the next read
        /// picks up the new colour.
        /// </summary>
        [XmlIgnore]
        public Brush LineBrush => _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor));

        [DataMember]
        public double LineThickness {
            get => _lineThickness;
            set {
                if (_lineThickness == value)
                    return;
                _lineThickness = value;
                OnPropertyChanged(nameof(LineThickness));
            }
        }

        [DataMember]
        public bool ShowDistances {
            get => _showDistances;
            set {
                _showDistances = value;
                OnPropertyChanged(nameof(ShowDistances));
            }
        }

        [DataMember]
        public bool ShowAngles {
            get => _showAngles;
            set {
                _showAngles = value;
                OnPropertyChanged(nameof(ShowAngles));
            }
        }

        [DataMember]
        public bool ShowSlopes {
            get => _showSlopes;
            set {
                _showSlopes = value;
                OnPropertyChanged(nameof(ShowSlopes));
            }
        }

        /// <summary>
        /// Defaults to the prefix followed by Id on first read and is then kept; assigning a value
        /// replaces it, and assigning null makes the next read build the default again.
        /// </summary>
        [XmlIgnore]
        public override string MapperId {
            get {
                if (_mapperId == null) {
                    _mapperId = MAPPER_ID_PREFIX.ToString() + Id.ToString();
                }
                return _mapperId;
            }
            set => _mapperId = value;
        }

        /// <summary>
        /// Setter copies into the backing list and null clears it.
        /// </summary>
        [DataMember]
        public List<Point[]> OriginalLines {
            get => _originalLines;
            set {
                _originalLines.Clear();
                if (value != null)
                    _originalLines.AddRange(value);
            }
        }

        /// <summary>
        /// In Edit mode of an OverlayEditor, a new strength re-runs Smooth with the current
        /// tolerance under a busy status and records the geometry before and after as one undo
        /// step; in any other mode only the number is stored and the vertices stay as they are.
        /// </summary>
        [DataMember]
        public int SmoothStrength {
            get => _smoothStrength;
            set {
                if (_smoothStrength != value) {
                    if (Editor is OverlayEditor overlayEditor && overlayEditor.EditMode == OverlayEditMode.Edit) {
                        var geometryStateOld = GetGeometryState();
                        using (BusyStatus.Start(_("Smoothing"))) {
                            Smooth(value, _dPTolerance);
                        }
                        pushChangeToUndoStack(geometryStateOld);
                    }
                    _smoothStrength = value;
                    OnPropertyChanged(nameof(SmoothStrength));
                    OnPropertyChanged("ContourLinesCount");
                    OnPropertyChanged("ContourPointsCount");
                    OnPropertyChanged(nameof(Vertices));
                }
            }
        }

        /// <summary>
        /// Same flow as SmoothStrength, re-running Smooth with the new tolerance and the current
        /// strength.
        /// </summary>
        [DataMember]
        public double DPTolerance {
            get => _dPTolerance;
            set {
                if (_dPTolerance != value) {
                    if (Editor is OverlayEditor overlayEditor && overlayEditor.EditMode == OverlayEditMode.Edit) {
                        var geometryStateOld = GetGeometryState();
                        using (BusyStatus.Start(_("Simplifying"))) {
                            Smooth(_smoothStrength, value);
                        }
                        pushChangeToUndoStack(geometryStateOld);
                    }
                    _dPTolerance = value;
                    OnPropertyChanged(nameof(DPTolerance));
                    OnPropertyChanged("ContourLinesCount");
                    OnPropertyChanged("ContourPointsCount");
                    OnPropertyChanged(nameof(Vertices));
                }
            }
        }

        [XmlIgnore]
        public int LastModifiedVertex {
            get => _lastModifiedVertex;
        }

        /// <summary>
        /// Created on first use with the layer's UTM zone at that moment, together with a thumbnail
        /// editor bound to this layer and to the layer's own editor.
        /// </summary>
        [XmlIgnore]
        private MapControl _thumbviewMapControl {
            get {
                if (_thumbviewMapControl_ == null) {
                    _thumbviewMapControl_ = new MapControl() {
                        UTMZone = UtmZone,
                        UTMNS = UtmNs,
                    };
                    _thumbviewEditor = new PolylineOverlayEditor(_thumbviewMapControl_, this, Editor as PolylineOverlayEditor);
                }
                return _thumbviewMapControl_;
            }
        }

        [XmlIgnore]
        private PolylineOverlayEditor _thumbviewEditor { get; set; }

        private bool _useRealUnitWidth;
        /// <summary>
        /// Switching to pixel widths clamps LineThickness to the last entry of
        /// OverlayEditor.LineThicknesses, so the thickness stays within that list once it is read
        /// as pixels again.
        /// </summary>
        [DataMember]
        public bool UseRealUnitWidth {
            get => _useRealUnitWidth;
            set {
                if (_useRealUnitWidth == value)
                    return;
                _useRealUnitWidth = value;
                OnPropertyChanged(nameof(UseRealUnitWidth));
                if (!_useRealUnitWidth) {
                    // We want to convert to legacy line thickness (pixels)
                    var maximumThickness = OverlayEditor.LineThicknesses[OverlayEditor.LineThicknesses.Count - 1];
                    if (LineThickness > maximumThickness) {
                        LineThickness = maximumThickness;
                    }
                }
            }
        }

        /// <summary>
        /// Reports "Contour" whenever HackyContoursOverlay holds an object, otherwise the base
        /// value.
        /// </summary>
        [XmlIgnore]
        public override string SurfaceTypeLetter {
            get {
                if (HackyContoursOverlay is object) {
                    return "Contour";
                }
                return base.SurfaceTypeLetter;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public LayerVariables HackyContoursOverlay { get; set; }

        /// <summary>
        /// Merges into the first layer itself, not a copy: it is renamed "Polylines" and each later
        /// layer's vertices are appended to it through AddPolylines. The result holds that one
        /// layer, or nothing when layers is empty.
        /// </summary>
        public static List<PolylineOverlay> ConsolidateLinework(IEnumerable<PolylineOverlay> layers) {
            var result = new List<PolylineOverlay>();
            PolylineOverlay newLayer = null;
            foreach (var layer in layers) {
                if (newLayer == null) {
                    newLayer = layer;
                    newLayer.DisplayName = "Polylines";
                } else {
                    newLayer.AddPolylines(layer);
                }
            }
            if (newLayer != null) {
                result.Add(newLayer);
            }
            return result;
        }

        #region Thumbview
        /// <summary>
        /// Returns the cached bitmap for this size when there is one; otherwise lays out the
        /// private map control at width by height, redraws the thumbnail editor, zooms to the
        /// content with a 1.2 factor, renders at 96 DPI and caches the bitmap.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height) {
            // Look in the cache first
            var res = base.GetCachedThumbview(width, height);
            if (res != null) {
                return res;
            }
            // Otherwise measure
            if (width == 0 || height == 0) {
                return null;
            }
            // The thumbnail editor is built from Editor, so without it there is nothing to draw.
            if (Editor is null) {
                return null;
            }
            // Reading this property creates the control and _thumbviewEditor on first use, which
            // the next check relies on.
            var mapControl = _thumbviewMapControl;
            if (_thumbviewEditor is null) {
                return null;
            }
            var thumbSize = new Size(width, height);
            // Measure, Arrange and UpdateLayout give the control, which is not in any visual tree,
            // its size before it is rendered.
            mapControl.Measure(thumbSize);
            mapControl.Arrange(new Rect(thumbSize));
            mapControl.UpdateLayout();
            _thumbviewEditor.Clear();
            _thumbviewEditor.Update();
            // Top level
            mapControl.ZoomToScaledExtent(1.2);
            // Render
            var rendered = new RenderTargetBitmap((int)thumbSize.Width, (int)thumbSize.Height, 96, 96, PixelFormats.Default);
            rendered.Render(mapControl);
            // Save in cache
            res = rendered;
            if (res != null) {
                base.SetCacheThumbview(res);
            }
            return res;
        }
        #endregion Thumbview

        #region Vertices
        /// <summary>
        /// The feature argument is not used; the vertex index alone picks the point. Any manual
        /// move discards the cached smoothing source and settings.
        /// </summary>
        public virtual bool MoveVertex(int vertex, int feature, Point coordinates) {
            Vertices[vertex] = coordinates;
            _lastModifiedVertex = vertex;
            OnPropertyChanged("Vertex");
            resetSmoothing();
            return true;
        }

        /// <summary>
        /// Only vertex1 is used: the new point goes in at that index, moving that vertex and every
        /// later one up by one.
        /// </summary>
        public virtual bool InsertVertex(int vertex1, int vertex2, Point newPoint) {
            InsertVertex(vertex1, newPoint);
            return true;
        }

        /// <summary>
        /// Inserts the point twice at index, ends the containing polyline with the first copy and
        /// starts a new polyline at the second. Example: one polyline 0..3 split at 2 gives offsets
        /// [0, 3], polyline 0 being old 0, old 1, new point and polyline 1 being new point, old 2,
        /// old 3. Returns false for an index outside the vertex list.
        /// </summary>
        public bool SplitVertex(int index, Point coordinates) {
            var polyline = findPolyline(index);
            if (polyline == -1) {
                return false;
            }
            InsertVertex(index, coordinates);
            InsertVertex(index, coordinates);
            // With no offsets, InsertVertex had nothing to shift, and the new start must land
            // after an explicit polyline 0.
            if (PolylineIndices.Count == 0) {
                // Add polyline zero manually
                PolylineIndices.Add(0);
            }
            // The two InsertVertex calls have already moved the offsets of later polylines up by
            // two.
            PolylineIndices.Insert(polyline + 1, index + 1);
            OnPropertyChanged("Geometry");
            OnPropertyChanged(nameof(Vertices));
            resetSmoothing();
            return true;
        }

        /// <summary>
        /// Splits each polyline wherever one of its segments crosses the segment from lineStart to
        /// lineEnd; returns true when at least one crossing was found.
        /// </summary>
        public bool CutPolylines(Point lineStart, Point lineEnd) {
            var changes = new List<Tuple<int, Point>>();
            var testline = new List<Point>() { lineStart, lineEnd };
            // counter tracks the flat index of the end vertex of the segment being tested: it is
            // bumped once before each polyline's first segment to step past its first vertex, then
            // once per segment.
            var counter = 0;
            for (int polylineIndex = 0; polylineIndex < PolylineIndices.Count; polylineIndex++) {
                var polyline = GetPolylinePoints(polylineIndex);
                if (!Vertices?.Any() ?? true) {
                    continue;
                }
                counter++; // because line uses two vertices instead of one
                for (var j = 1; j < polyline.Count; j++) {
                    var intersectionPoint = PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(polyline[j - 1], polyline[j], lineStart, lineEnd);
                    if (intersectionPoint is not null) {
                        // The splits run in the order recorded, and each earlier one adds two
                        // vertices in front, hence two per change already recorded. Example:
                        // crossings on segments ending at vertices 2 and 5 are split at 2 and then
                        // at 7.
                        changes.Add(new Tuple<int, Point>(counter + changes.Count * 2, (Point)intersectionPoint));
                    }
                    counter++;
                }
            }
            if (changes.Any()) {
                foreach (var change in changes) {
                    SplitVertex(change.Item1, change.Item2);
                }
                OnPropertyChanged("Geometry");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes one vertex, or the whole polyline when fewer than two would remain, and moves
        /// the start of every later polyline down by the number removed. Returns false for an index
        /// outside the vertex list.
        /// </summary>
        public virtual bool DeleteVertex(int index) {
            var polyline = findPolyline(index);
            if (polyline == -1) {
                return false;
            }
            if (PolylineIndices.Count == 0) {
                // Add polyline zero manually
                PolylineIndices.Add(0);
            }
            // Check if there are at least 2 vertices in the polyline after deleting one
            var firstIndex = PolylineIndices[polyline];
            // lastIndex is the vertex before the next polyline's start, or the last vertex for the
            // final polyline.
            var lastIndex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
            var polylineCount = lastIndex - firstIndex + 1;
            int toreduce;
            if (polylineCount > 2) {
                // Remove just the vertex
                Vertices.RemoveAt(index);
                if (index < Values.Count) {
                    Values.RemoveAt(index);
                }
                toreduce = 1;
            } else {
                // Remove whole polyline
                for (var i = 0; i < polylineCount; i++) {
                    Vertices.RemoveAt(firstIndex);
                    if (firstIndex < Values.Count) { 
                        Values.RemoveAt(firstIndex);
                    }
                }
                toreduce = polylineCount;
                // Example: offsets [0, 3, 5] over 7 vertices and deleting vertex 4 removes
                // vertices 3 and 4 and offset 3, and the loop below turns 5 into 3.
                PolylineIndices.RemoveAt(polyline);
                // Stepping back starts the shift at the slot the removed polyline held, which now
                // belongs to the next polyline.
                polyline--;
            }
            // Shift polyline indices
            for (var i = polyline + 1; i < PolylineIndices.Count; i++) {
                PolylineIndices[i] -= toreduce;
            }
            OnPropertyChanged("Vertices");
            OnPropertyChanged("Geometry");
            resetSmoothing();
            return true;
        }

        /// <summary>
        /// Finds the polyline by a linear scan of the offsets; gives -1 for an index outside the
        /// vertex list and 0 when there are no offsets, so an undivided vertex list counts as one
        /// polyline.
        /// </summary>
        private int findPolyline(int vertexIndex) {
            if (vertexIndex < 0 || vertexIndex >= Vertices.Count) {
                return -1;
            }

            var polylinesCount = PolylineIndices.Count;
            if (polylinesCount == 0) {
                return 0;
            }
            for (var i = 0; i < polylinesCount; i++) {
                var firstIndex = PolylineIndices[i];
                var lastIndex = i < polylinesCount - 1 ? PolylineIndices[i + 1] - 1 : Vertices.Count - 1;
                if (firstIndex <= vertexIndex && vertexIndex <= lastIndex) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends the other layer's vertices and its offsets raised by this layer's vertex count;
        /// its Values are not copied. Example: 5 vertices here and offsets [0, 2] there add offsets
        /// 5 and 7. Both layers get an explicit 0 offset first when they have none, so the argument
        /// is changed too.
        /// </summary>
        public bool AddPolylines(PolylineOverlay polylines) {
            if (PolylineIndices.Count == 0) {
                // Add polyline zero manually
                PolylineIndices.Add(0);
            }
            if (polylines.PolylineIndices.Count == 0) {
                // Add polyline zero manually
                polylines.PolylineIndices.Add(0);
            }
            var delta = Vertices.Count;
            Vertices.AddRange(polylines.Vertices);
            foreach (var index in polylines.PolylineIndices) {
                PolylineIndices.Add(delta + index);
            }
            return true;
        }

        /// <summary>
        /// Adds path as a new polyline together with its Z values; a path under two points returns
        /// false, although an existing layer without offsets still gets its 0 first.
        /// </summary>
        public bool AddPolyline(IEnumerable<XYZPoint> path) {
            if (PolylineIndices.Count == 0 && Vertices.Count > 0) {
                // Add polyline zero manually if not added yet
                PolylineIndices.Add(0);
            }
            if (path.CountIsLesserThan(2)) {
                return false;
            }
            // Earlier vertices without elevations get null values so the new values line up.
            while (Values.Count < Vertices.Count) {
                Values.Add(null);
            }
            // The new polyline starts at the current vertex count, taken before its points are
            // added.
            PolylineIndices.Add(Vertices.Count);
            foreach (var point in path) {
                Vertices.Add(point.ToPoint());
                Values.Add(point.Z);
            }
            return true;
        }
        #endregion Vertices

        #region GeometryState
        /// <summary>
        /// Returns a GeometryStatePolyline holding copies of the three lists plus the smoothing
        /// settings, so later edits leave a stored state unchanged.
        /// </summary>
        public virtual GeometryState GetGeometryState() {
            return GetGeometryStateTyped();
        }

        public virtual GeometryState GetGeometryStateTyped() {
            return new GeometryStatePolyline {
                Vertices = Vertices.ToList(),
                FeatureIndices = PolylineIndices.ToList(),
                Values = Values.ToList(),
                SmoothStrength = this.SmoothStrength,
                DPTolerance = this.DPTolerance,
            };
        }

        /// <summary>
        /// Restores a snapshot through the list setters, which copy it, and writes the smoothing
        /// fields directly so the SmoothStrength and DPTolerance setters neither re-smooth nor push
        /// another undo step. Other state types are ignored, and OriginalLines stays as it is.
        /// </summary>
        public virtual void ApplyGeometryState(GeometryState geometry) {
            if (geometry is GeometryStatePolyline geometryCasted) {
                Vertices = geometryCasted.Vertices;
                PolylineIndices = geometryCasted.FeatureIndices;
                Values = geometryCasted.Values;
                _smoothStrength = geometryCasted.SmoothStrength;
                _dPTolerance = geometryCasted.DPTolerance;
                OnPropertyChanged(nameof(DPTolerance));
                OnPropertyChanged(nameof(SmoothStrength));
                OnPropertyChanged("Geometry");
                OnPropertyChanged(nameof(Vertices));
            }
        }

        /// <summary>
        /// Sends the old state and a fresh snapshot as one UpdateGeometryParameters command to the
        /// editor's map control; Editor has to be a PolylineOverlayEditor here.
        /// </summary>
        private void pushChangeToUndoStack(GeometryState geometryStateOld) {
            Commands.UpdateGeometryParameters.Execute(Tuple.Create<LayerVariables, GeometryState, GeometryState>(this, geometryStateOld, GetGeometryState()), (Editor as PolylineOverlayEditor).MapControl);
        }

        /// <summary>
        /// Always reports no errors and changes nothing.
        /// </summary>
        public GeometryValidityErrors IsGeometryValidAndTryFix() {
            return GeometryValidityErrors.None;
        }

        /// <summary>
        /// Adds the smoothing settings to the base state so that undo brings them back with the
        /// geometry.
        /// </summary>
        public class GeometryStatePolyline : GeometryState {
            public int SmoothStrength { get; set; }
            public double DPTolerance { get; set; }
        }
        #endregion GeometryState

        public virtual Point GetVertex(int vertex) {
            return Vertices[vertex];
        }
        /// <summary>
        /// Null for a negative index or one at or past the end of Values, which covers vertices
        /// stored without elevation.
        /// </summary>
        public double? GetVertexValue(int vertex) {
            if (vertex < 0 || vertex >= Values.Count) {
                return null;
            }
            return Values[vertex];
        }
        /// <summary>
        /// OriginalLines and the smoothing settings are left untouched.
        /// </summary>
        public void Clear() {
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            OnPropertyChanged("Geometry");
            OnPropertyChanged("Vertices");
        }
        /// <summary>
        /// Inserts at index, moving that vertex and later ones up. Values gets a null at the same
        /// index only while its count equals the vertex count; a non-empty Values of another length
        /// is logged and emptied instead.
        /// </summary>
        public void InsertVertex(int index, Point coordinates) {
            try {

                //clear values if number of values does not match the number of vertices anymore
                if (Values?.Count > 0 && Values?.Count == Vertices.Count) {
                    Values?.Insert(index, null);
                }
                else if(Values?.Count > 0) {
                    Telemetry.Info("Polyline-Values and Vertices are not matching",
                        ("index", index),
                        ("coordinates", coordinates),
                        ("valuesCount", Values?.Count),
                        ("vertexCount", Vertices?.Count));
                    Values.Clear();
                }

                Vertices.Insert(index, coordinates);
            }
            catch (ArgumentOutOfRangeException ex) {
                Telemetry.TrackException(ex, false, 
                        ("index", index.ToString()),
                        ("coordinates", coordinates.ToString()),
                        ("valuesCount", Values?.Count.ToString()),
                        ("vertexCount", Vertices?.Count.ToString()));
                throw;
            }
            // Offset 0 never moves. A later polyline starting at or after index moves up by one,
            // so a point inserted exactly at a polyline's start becomes the end of the polyline
            // before it; IGeometryLayer.AddVertex relies on this.
            for (int i = 1; i < PolylineIndices.Count; i++) {
                if (PolylineIndices[i] >= index)
                    PolylineIndices[i]++;
            }
            OnPropertyChanged("Geometry");
            OnPropertyChanged("Vertices");
            resetSmoothing();
        }
        /// <summary>
        /// Appends to the end of the vertex list, extending the last polyline, and returns the new
        /// vertex's index; Values gets no entry.
        /// </summary>
        public int AddVertex(Point coordinates) {
            var added = Vertices.Count;
            Vertices.Add(coordinates);
            OnPropertyChanged("Geometry");
            OnPropertyChanged("Vertices");
            resetSmoothing();
            return added;
        }
        /// <summary>
        /// Appends a vertex to the end of polyline feature; a feature past the last polyline (or a
        /// layer without polylines) gets it at the end of the vertex list.
        /// </summary>
        bool IGeometryLayer.AddVertex(Point coordinates, int feature) {
            // Example: offsets [0, 4, 9] and feature 1 insert at 9, after vertex 8, the last of
            // polyline 1, and offset 9 becomes 10.
            if (feature < 0 || feature >= PolylineIndices.Count - 1) {
                AddVertex(coordinates);
                return true;
            }
            InsertVertex(PolylineIndices[feature + 1], coordinates);
            return true;
        }
        public virtual int VertexCount {
            get {
                return Vertices.Count;
            }
        }
        #region Exporting
        /// <summary>
        /// Builds one style shared by every placemark and one placemark per offset, each line
        /// string made by CreateKmlLineString from the polyline's vertices, its elevations and the
        /// layer's zone.
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles) {

            var placemarkStyle = new Style() { Id = "lineStyle" + startStyleId };
            var lineStyle = new LineStyle();

            // Channels go in as alpha, blue, green, red, the byte order KML colours use.
            lineStyle.Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R);
            lineStyle.Width = LineThickness;
            lineStyle.LabelVisibility = ShowDistances;
            placemarkStyle.Line = lineStyle;
            var lineStyle1 = placemarkStyle;
            styles = new List<Style>() { lineStyle1 };

            var folder = new Folder() { Name = string.IsNullOrEmpty(DisplayName) ? "Polyline" : DisplayName };
            var utmZone = string.Format("{0}{1}", UtmZone, UtmNs);

            var styleUrl = new Uri($"#{lineStyle1.Id}", UriKind.Relative);
            var polylinesCount = PolylineIndices.Count;
            {
                for (var i = 0; i < polylinesCount; i++) { 
                    var polylinePoints = GetPolylinePoints(i, out var elevationValues, false);
                    var placemark = new Placemark() {
                        StyleUrl = styleUrl,
                        Geometry = CreateKmlLineString(polylinePoints, elevationValues, utmZone)
                    };
                    // The base name is identical for every polyline, so the numeric suffix i + 1
                    // is what tells the placemarks apart.
                    var polylineName = GetPolylineName(i);
                    if (polylinesCount == 0)
                        placemark.Name = polylineName;
                    else
                        placemark.Name = FileHelpers.RestrictNameLengthAndAlwaysAddSuffix(polylineName, i + 1); //Each polyline has a different name
                    folder.AddFeature(placemark);
                }
            }
            return folder;
        }

        /// <summary>
        /// Labels polylines with the display name and a 1-based number, e.g. "Road 1" and "Road 2".
        /// </summary>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode) {
            var names = PolylineIndices.Select((val, i) => $"{DisplayName} {i + 1}");
            return GetShapesNamed(ref featureSet, csvExportMode, names);
        }

        /// <summary>
        /// Adds one line feature per polyline to featureSet, creating the set when null with Layer,
        /// Color and Label columns, a WGS 1984 or UTM projection and Z coordinates; passing the
        /// same set again collects several layers in it under the projection chosen when it was
        /// created.
        /// </summary>
        public List<IFeature> GetShapesNamed(ref FeatureSet featureSet, CsvExportMode csvExportMode, IEnumerable<string> names) {
            List<string> namesList = names is not null ? [.. names] : null;
            if (featureSet is null) {
                featureSet = new FeatureSet(FeatureType.Line);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Label", typeof(string)));

                if (csvExportMode == CsvExportMode.LatLon) {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                } else if (csvExportMode == CsvExportMode.UTM) {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                } else {
                    // Modes other than LatLon and UTM are refused only when the set is created
                    // here.
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }

                featureSet.CoordinateType = CoordinateType.Z;
            }
            string zone = $"{UtmZone}{UtmNs}";
            // Coordinates are built for all vertices at once, and each polyline then takes its own
            // slice of them.
            var coords = csvExportMode == CsvExportMode.LatLon ?
                                GetShapeCoordinatesLatLon(zone, Vertices) :
                                GetShapeCoordinates(Vertices);
            // Vertices without an elevation keep the Z the coordinate helpers produced.
            for (int i = 0; i < Vertices.Count; i++) {
                var z = GetVertexValue(i);
                if (z.HasValue) {
                    coords[i].Z = (double)z;
                }
            }
            var shapes = new List<IFeature>();

            {
                var polylineCount = PolylineIndices.Count;
                for (int polyline = 0; polyline < polylineCount; polyline++) {
                    int firstIndex = PolylineIndices[polyline];
                    int lastIndex = polyline < polylineCount - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;

                    var lineLineString = new LineString(coords.GetRange(
                                                        firstIndex,
                                                        lastIndex - firstIndex + 1));
                    var shape = featureSet.AddFeature(lineLineString);
                    shape.DataRow.BeginEdit();
                    shape.DataRow[0] = DisplayName;
                    shape.DataRow[1] = FormatColor(LineColor);
                    // When namesList is null or too short, the lifted comparison is false and the
                    // label is empty.
                    shape.DataRow[2] = (polyline < namesList?.Count) ? namesList[polyline] : string.Empty;
                    shape.DataRow.EndEdit();
                    shapes.Add(shape);
                }
            }
            return shapes;
        }

        /// <summary>
        /// Every index gets the same name: the display name, or "Polyline" when it is empty.
        /// </summary>
        public virtual string GetPolylineName(int polyline) {
            return !string.IsNullOrEmpty(DisplayName) ? DisplayName : "Polyline";
        }

        /// <summary>
        /// Returns a new list holding the polyline's vertices, or null for an index outside the
        /// offsets, which includes every index when there are no offsets. With asLatLon each point
        /// carries longitude in X and latitude in Y, converted from UTM with the layer's zone.
        /// </summary>
        public virtual List<Point> GetPolylinePoints(int polyline, bool asLatLon = false) {
            if (polyline < 0 || polyline >= PolylineIndices.Count) {
                return null;
            }
            var firstIndex = PolylineIndices[polyline];
            var lastIndex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
            var polylinePoints = Vertices.GetRange(firstIndex, lastIndex - firstIndex + 1); //[firstIndex..lastIndex] is not supported
            if (asLatLon) {
                var utmZone = string.Format("{0}{1}", UtmZone, UtmNs);
                var x = 0.0;
                var y = 0.0;
                for (int i = 0; i < polylinePoints.Count; i++) {
                    // The first out value is latitude and the second longitude, as in
                    // GetCsvString, so the new point swaps them to put longitude in X.
                    CoordsConvert.IUTM2LatLon(polylinePoints[i].Y, polylinePoints[i].X, utmZone, ref x, ref y);
                    polylinePoints[i] = new Point(y, x);
                }
            }
            return polylinePoints;
        }

        /// <summary>
        /// Also returns the elevations for the same vertex range, null where one is missing; values
        /// stays null for an invalid polyline index.
        /// </summary>
        public virtual List<Point> GetPolylinePoints(int polyline, out List<double?> values, bool asLatLon = false) {
            values = null;
            var vertices = GetPolylinePoints(polyline, asLatLon);
            if (vertices != null) {
                values = new List<double?>(vertices.Count);
                var firstIndex = PolylineIndices[polyline];
                var lastIndex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
                for (var i = firstIndex; i <= lastIndex; i++) {
                    values.Add(GetVertexValue(i));
                }
            }
            return vertices;
        }

        /// <summary>
        /// Missing elevations become 0 here; null for an invalid polyline index.
        /// </summary>
        public IEnumerable<XYZPoint> GetPolylinePointsWithZ(int polyline, bool asLatLon = false) {
            var vertices = GetPolylinePoints(polyline, out var values, asLatLon);
            if (vertices != null) {
                var ret = new List<XYZPoint>(vertices.Count);
                for (var i = 0; i < vertices.Count; i++) {
                    ret.Add(new XYZPoint(vertices[i].X, vertices[i].Y, !values[i].HasValue ? 0 : (double)values[i]));
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Returns all polylines and their elevation lists in matching order; entries that come
        /// back null are left out of both.
        /// </summary>
        public virtual List<List<Point>> GetPolylines(out List<List<double?>> values) {
            var polylinesCount = PolylineIndices.Count;
            var polylines = new List<List<Point>>(polylinesCount);
            values = new List<List<double?>>(polylinesCount);
            for (var i = 0; i < polylinesCount; i++) {
                var vertices = GetPolylinePoints(i, out var elevationValues, false);
                if (vertices != null) {
                    polylines.Add(vertices);
                    values.Add(elevationValues);
                }
            }
            return polylines;
        }


        /// <summary>
        /// Asks the elevation layers in order and returns the first non-null height from an active
        /// real surface; null when there are no layers or none gives a height. Stored Values are
        /// not consulted.
        /// </summary>
        public double? GetElevation(Point point) {
            if (ElevationLayers is null) {
                return null;
            }
            foreach (var layer in ElevationLayers) {
                var elevationLayer = layer as ElevationLayerVariables;
                if (elevationLayer.IsActiveRealSurface) {
                    var elevation = elevationLayer.GetElevation(point);
                    if (elevation is not null) {
                        return elevation;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Percent slope between two vertices from surface heights, not stored Values, positive
        /// when the second point is lower. Example: 50 units apart with heights 10 and 8 gives -(8
        /// - 10) / 50 * 100 = 4. Null for an invalid index, coincident points or a missing height.
        /// </summary>
        public double? GetSegmentSlope(int vertex1, int vertex2) {
            if (vertex1 < 0 || vertex1 >= Vertices.Count) {
                return null;
            }
            if (vertex2 < 0 || vertex2 >= Vertices.Count) {
                return null;
            }
            var point1 = Vertices[vertex1];
            var point2 = Vertices[vertex2];
            var length = (point1 - point2).Length;
            if (length == 0) {
                return null;
            }
            var z1 = GetElevation(point1);
            var z2 = GetElevation(point2);
            if (z1 is null || z2 is null) {
                return null;
            }
            return -((double)z2 - (double)z1) / length * 100;
        }

        /// <summary>
        /// Lazily yields a header when asked, then one line per vertex with an empty line between
        /// polylines. LatLon writes longitude then latitude converted from the layer's zone, UTM
        /// writes the stored X and Y, and an elevation column in the chosen length unit is added
        /// only when the vertex has a value.
        /// </summary>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false) {
            var utmZone = string.Format("{0}{1}", UtmZone, UtmNs);

            double lat = 0;
            double lon = 0;


            if (includeHeaders) {
                yield return "Longitude" + delimiter + "Latitude" + delimiter + "Elevation (" + Units.CurrentLengthUnitAbbreviation() + ")";
            }
            var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            var polylinesCount = PolylineIndices.Count;
            for (var polyline = 0; polyline < polylinesCount; polyline++) {
                var firstIndex = PolylineIndices[polyline];
                var lastIndex = polyline < PolylineIndices.Count - 1 ? PolylineIndices[polyline + 1] - 1 : Vertices.Count - 1;
                {
                    if (polyline > 0)
                        yield return string.Empty;
                }
                for (var i = firstIndex; i <= lastIndex; i++) {
                    var vertex = Vertices[i];
                    var value = GetVertexValue(i);
                    // vertex is a copy of the stored struct, so overwriting its X and Y leaves
                    // Vertices unchanged.
                    if (csvExportMode == CsvExportMode.LatLon) {
                        CoordsConvert.IUTM2LatLon(vertex.Y, vertex.X, utmZone, ref lat, ref lon);
                        vertex.X = lon;
                        vertex.Y = lat;
                    } else if (csvExportMode != CsvExportMode.UTM) {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }
                    // Numbers use the current culture unless invariant numbers are requested.
                    var res = vertex.X.ToString(culture) + delimiter + vertex.Y.ToString(culture);
                    if (value is not null) {
                        res += delimiter;
                        res += Convert.ToString(Units.Meters2ChosenLengthUnits((double)value), culture);
                    }
                    yield return res;
                }
            }
        }
        #endregion Exporting

        #region Smoothing
        /// <summary>
        /// On the first call OriginalLines is filled from the current polylines, and later calls
        /// reuse it. Strength 0 with tolerance 0 restores those lines; otherwise each is densified,
        /// smoothed both ways with factor smoothStrength / 100 and reduced by Douglas-Peucker. The
        /// flat lists are then rebuilt without lines under two points, and Values ends up empty.
        /// </summary>
        public void Smooth(int smoothStrength, double simplifyToleranceInMeters) {
            var originalLines = OriginalLines;
            if (!originalLines.Any()) {
                if (!PolylineIndices.Any()) {
                    return;
                }
                // Only the index of each tuple is used to fetch the polyline.
                foreach (var (index, lastIndex) in PolylineIndices.Select((x, i) => (i, (i < PolylineIndices.Count - 1) ? PolylineIndices[i + 1] - 1 : PolylineIndices.Count - 1))) {
                    var originalLine = GetPolylinePoints(index);
                    if (originalLine is null)
                        continue;
                    OriginalLines.Add(originalLine.ToArray());
                }
                originalLines = OriginalLines;
            }
            var newLines = new List<Point[]>();
            if (smoothStrength == 0 && simplifyToleranceInMeters == 0.0) {
                // This is the OriginalLines list itself, not a copy.
                newLines = OriginalLines;
            } else {
                var minimalTolerance = 0.0001;
                // Example: strength 30 with tolerance 0 runs with factor 0.3 and tolerance 0.0001,
                // so points the smoothing leaves on top of each other are merged.
                if (smoothStrength > 0 && simplifyToleranceInMeters < minimalTolerance) {
                    // Automatically scrape same points
                    simplifyToleranceInMeters = minimalTolerance;
                }
                foreach (var line in originalLines) {
                    // Homogenize distances between points
                    var vertices = PolyLineUtils.LimitSegmentLength(line, 2).ToArray();
                    // Smooth
                    PolyLineUtils.SmoothPointsTwoWay(ref vertices, smoothStrength / 100.0, smoothStrength / 100.0);
                    // Scrape same points
                    vertices = LineSimplifier.DouglasPeuckerReductionMaybeRing(vertices.ToList(), simplifyToleranceInMeters).ToArray();
                    newLines.Add(vertices);
                }
            }
            Vertices.Clear();
            PolylineIndices.Clear();
            Values.Clear();
            // index1 counts the vertices added so far, which gives each kept line its start
            // offset.
            var index1 = 0;
            for (var i = 0; i < newLines.Count; i++) {
                var line = newLines[i];
                if (line.Length < 2) {
                    continue;
                }
                PolylineIndices.Add(index1);
                for (var j = 0; j < line.Length; j++) {
                    Vertices.Add(line[j]);
                    index1++;
                }
            }
            OnPropertyChanged("Geometry");
        }
        /// <summary>
        /// Called after direct edits: dropping OriginalLines makes the next Smooth start from the
        /// edited geometry, and the fields are written directly so the property setters don't run
        /// Smooth again.
        /// </summary>
        private void resetSmoothing() {
            _originalLines.Clear();
            _smoothStrength = 0;
            _dPTolerance = 0;
            OnPropertyChanged(nameof(SmoothStrength));
            OnPropertyChanged(nameof(DPTolerance));
        }
        #endregion Smoothing

        /// <summary>
        /// Builds one open, unfilled figure per polyline into a StreamGeometry and strokes it with
        /// LineBrush and bevelled joins.
        /// </summary>
        public Drawing GetDrawing() {
            var count = PolylineIndices.Count;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open()) {
                for (var polyline = 0; polyline < count; polyline++) {
                    var polylinePoints = GetPolylinePoints(polyline);
                    if (polylinePoints is not null) {
                        ctx.BeginFigure(polylinePoints[0], false, false);
                        // GetPolylinePoints returns a fresh list, so dropping its start point here
                        // leaves Vertices intact.
                        polylinePoints.RemoveAt(0);
                        ctx.PolyLineTo(polylinePoints, true, true);
                    }
                }

            }
            // Frozen geometry and drawings can't change afterwards and can be used from other
            // threads.
            geometry.Freeze();
            var lineDrawing = new GeometryDrawing() {
                Geometry = geometry,
            };
            var lineThickness = LineThickness;
            // Unless UseRealUnitWidth is set, LineThickness is treated as a pixel count and
            // multiplied by the editor's GetPixelWidth value.
            if (Editor is OverlayEditor editor && !UseRealUnitWidth) {
                lineThickness *= editor.GetPixelWidth();
            }
            lineDrawing.Pen = new Pen(LineBrush, lineThickness) { LineJoin = PenLineJoin.Bevel };
            lineDrawing.Freeze();
            return lineDrawing;
        }

        /// <summary>
        /// Keeps only paths of two or more points, each as one polyline with its Z values, and
        /// returns null when none qualifies; otherwise sets the UTM zone, display name, and turns
        /// angle and distance labels off.
        /// </summary>
        public static PolylineOverlay CreatePolyline(List<List<XYZPoint>> pathsWithElevation, int columnCount, int rowCount, int utmZone, string utmNs, string displayName) {
            var polyline = new PolylineOverlay();
            var totalCount = 0;
            foreach (var path in pathsWithElevation) {
                if (path.Count >= 2) {
                    polyline.PolylineIndices.Add(totalCount);
                    polyline.Vertices.AddRange(path.Select(p => new Point(p.X, p.Y)).ToList());
                    foreach (var p in path) {
                        polyline.Values.Add(p.Z);
                    }
                    totalCount += path.Count;
                }
            }
            if (polyline.Vertices.Count == 0) {
                return null;
            }
            polyline.UtmZone = utmZone;
            polyline.UtmNs = utmNs;
            polyline.DisplayName = displayName;
            polyline.ShowAngles = false;
            polyline.ShowDistances = false;
            return polyline;
        }

        /// <summary>
        /// Lazily yields one LineworkPath per polyline with Z taken from Values, 0 where missing; a
        /// " [n]" suffix is added only when there are several polylines. Nothing is yielded when
        /// the layer has no offsets or no vertices.
        /// </summary>
        public IEnumerable<LineworkPath> ExportAsLinework() {
            if (PolylineIndices is not null && Vertices?.Any() == true) {
                for (int polylineIndex = 0; polylineIndex < PolylineIndices.Count; polylineIndex++) {
                    var linework = new LineworkPath {
                        Label = DisplayName,
                        LineColor = LineColor,
                        Width = LineThickness,
                        Path = GetPolylinePointsWithZ(polylineIndex).Select(p => new XYZPoint<double>(p.X, p.Y, p.Z)).ToList(),
                    };
                    if (PolylineIndices.Count > 1) {
                        linework.Label += $" [{polylineIndex + 1}]";
                    }
                    yield return linework;
                }
            }
        }

        /// <summary>
        /// Display name in double quotes after "Polyline", or just "Polyline" when the name is
        /// empty.
        /// </summary>
        public override string TypeAndName {
            get {
                if (!string.IsNullOrEmpty(DisplayName)) {
                    return "Polyline " + $"\"{DisplayName}\"";
                }
                return "Polyline";
            }
        }
    }
}
