/*
 * Holds labelled line segments that share one line and text style, and exposes them to map
 * geometry editing as a flat vertex list in which each line gives a start and an end vertex.
 * AddItem clones the given line, appends the copy, selects it and announces Items. RemoveItem
 * moves the selection to the last remaining line when the removed one was selected. Vertex
 * operations map vertex v to item v / 2, with even indices on StartPoint and odd indices on
 * EndPoint. CreateTextGeometry turns a text into a frozen outline in map space. CreateThumbview
 * renders a cached thumbnail through an editor built once on its own map control in the layer's
 * UTM zone.
 */
using System;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using Mapper;
using MapLib;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A line-label guide: labelled lines with optional arrowheads. Vertex 2i is the start and
    /// vertex 2i + 1 the end of line i.
    /// </summary>
    [DataContract]
    public class LineOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs
    {
        /// <summary>
        /// Joined with Id to form the default MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "LineOverlay";

        private ObservableCollection<LineLabel> _items = new ObservableCollection<LineLabel>();
        private LineLabel _selectedItem;
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 2;
        private double _textSize = 10;
        private Color _textColor = Colors.Black;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        private LineOverlayEditor _thumbviewEditor;

        public LineOverlay()
        {
            _displayName = "Line labels";
            OverlayEditor.InitializeProperties(this, nameof(LineColor), nameof(LineThickness), nameof(TextSize), nameof(TextColor));
        }

        public LineOverlay(Point start, Point end, string label, bool arrowAtStart, bool arrowAtEnd)
            : this()
        {
            // Chaining to this() sets the display name and style before the first line is added,
            // and AddItem leaves that line selected.
            AddItem(start, end, label, arrowAtStart, arrowAtEnd);
        }

        #region Properties

        [DataMember]
        public ObservableCollection<LineLabel> Items
        {
            get => _items;
            set
            {
                // A null assignment becomes an empty collection, so Items, VertexCount and
                // GetDistanceTo never have to handle null.
                _items = value ?? new ObservableCollection<LineLabel>();
                // The selection is cleared when the new collection does not hold it, so the
                // control window is never left editing a line outside the layer.
                if (_selectedItem != null && !_items.Contains(_selectedItem))
                {
                    SelectedItem = null;
                }
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// The line the control window edits.
        /// </summary>
        [XmlIgnore]
        public LineLabel SelectedItem
        {
            get => _selectedItem;
            set => setValue(ref _selectedItem, value);
        }

        [DataMember]
        public Color LineColor
        {
            get => _lineColor;
            set => setValue(ref _lineColor, value);
        }

        [DataMember]
        public double LineThickness
        {
            get => _lineThickness;
            set => setValue(ref _lineThickness, value);
        }

        /// <summary>
        /// Label text size in points.
        /// </summary>
        [DataMember]
        public double TextSize
        {
            get => _textSize;
            set => setValue(ref _textSize, value);
        }

        [DataMember]
        public Color TextColor
        {
            get => _textColor;
            set => setValue(ref _textColor, value);
        }

        [DataMember]
        public int UtmZone
        {
            get => _utmZone;
            set => setValue(ref _utmZone, value);
        }

        [DataMember]
        public string UtmNs
        {
            get => _utmNs;
            set => setValue(ref _utmNs, value);
        }

        [XmlIgnore]
        public override string MapperId
        {
            // The id is built on first read from the prefix and Id and then kept, so a later
            // change of Id does not alter it. Setting null makes the next read rebuild it.
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id);
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Line label guide" : $"Line label guide \"{DisplayName}\"";

        /// <summary>
        /// Returns the smallest distance from the query point to any line. With no lines,
        /// DefaultIfEmpty yields positive infinity instead of Min throwing, so an empty layer is
        /// never the nearest.
        /// </summary>
        public override double GetDistanceTo(Point queryLocationUtm) => Items.Select(i =>
            PolyLineUtils.DistanceOfPointToLine(i.StartPoint, i.EndPoint, queryLocationUtm, true)).DefaultIfEmpty(double.PositiveInfinity).Min();

        #endregion

        #region Items

        public LineLabel AddItem(Point start, Point end, string label, bool arrowAtStart, bool arrowAtEnd)
        {
            return AddItem(new LineLabel(start, end, label, arrowAtStart, arrowAtEnd));
        }

        /// <summary>
        /// Adds a copy of the item (items of another layer stay that layer's) and returns the copy.
        /// </summary>
        public LineLabel AddItem(LineLabel item)
        {
            if (item == null)
            {
                return null;
            }
            // The caller's instance is never put in the list. Later edits and removals must use
            // the returned copy, because RemoveItem with the original finds nothing.
            var added = item.Clone();
            Items.Add(added);
            SelectedItem = added;
            OnPropertyChanged(nameof(Items));
            return added;
        }

        public bool RemoveItem(LineLabel item)
        {
            // Remove returns false for a line that is not in this layer's collection, and nothing
            // else changes in that case.
            if (item == null || !Items.Remove(item))
            {
                return false;
            }
            if (SelectedItem == item)
            {
                // Falls back to the last remaining line, or to null when the list is now empty.
                SelectedItem = Items.LastOrDefault();
            }
            OnPropertyChanged(nameof(Items));
            return true;
        }

        public bool RemoveItem(int index)
        {
            // An out-of-range index returns false instead of throwing.
            return index >= 0 && index < Items.Count && RemoveItem(Items[index]);
        }

        #endregion

        #region IGeometryLayer

        /// <summary>
        /// Each line has two vertices, so 3 lines give vertices 0 to 5.
        /// </summary>
        public int VertexCount => Items.Count * 2;

        public Point GetVertex(int vertex)
        {
            if (vertex < 0 || vertex >= VertexCount)
            {
                // An out-of-range index yields the point (0, 0) rather than an exception.
                return new Point();
            }
            // Example: vertex 5 gives item 5 / 2 = 2, and because 5 is odd the result is that
            // line's EndPoint.
            var item = Items[vertex / 2];
            return vertex % 2 == 0 ? item.StartPoint : item.EndPoint;
        }

        /// <summary>
        /// feature is ignored, since the vertex index alone identifies both the line and its end.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (vertex < 0 || vertex >= VertexCount)
            {
                return false;
            }
            var item = Items[vertex / 2];
            if (vertex % 2 == 0)
            {
                item.StartPoint = coordinates;
            }
            else
            {
                item.EndPoint = coordinates;
            }
            // ObservableCollection reports no edits made inside an item, so Items is announced
            // explicitly.
            OnPropertyChanged(nameof(Items));
            return true;
        }

        /// <summary>
        /// Deleting either end of a line deletes the line.
        /// </summary>
        public bool DeleteVertex(int index) => RemoveItem(index / 2);

        /// <summary>
        /// Lines are created only as whole items through AddItem, so adding or inserting a lone
        /// vertex throws.
        /// </summary>
        public bool AddVertex(Point coordinates, int feature) => throw new NotSupportedException();

        public bool InsertVertex(int insertAfter, int insertBefore, Point point) => throw new NotSupportedException();

        /// <summary>
        /// There is no geometry snapshot, and ApplyGeometryState ignores whatever it is given.
        /// </summary>
        public GeometryState GetGeometryState() => null;

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        /// <summary>
        /// The outline of a text as a geometry in map coordinates, for drawings at a given scale:
        /// textSize is in points, pixelWidth the map units per pixel, angle the text's rotation in
        /// degrees counter-clockwise. The text starts at the location; offsetX and offsetY move it
        /// right and up by that many line heights (0.5 up centres one line on the location).
        /// </summary>
        public static Geometry CreateTextGeometry(string text, Point location, double textSize, double angle, double pixelWidth,
            double offsetY, double offsetX)
        {
            // The brush colour does not matter, because only the outline built from this text is
            // returned. The size is converted from points by OverlayEditor.PointsToUnits.
            var formattedText = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), OverlayEditor.PointsToUnits(textSize), Brushes.Black, 1.0);
            // Gives the height of one line: the total height divided by the number of
            // '\n'-separated lines, with a minimum divisor of 1. Example: "A\nB" with a height of
            // 30 gives 15, so offsetY 0.5 places the origin 7.5 pixels up.
            var lineHeight = formattedText.Height / Math.Max(1, (text ?? string.Empty).Split('\n').Length);
            // built in pixels with Y down, then flipped, scaled to map units, turned and placed
            var geometry = formattedText.BuildGeometry(new Point(offsetX * lineHeight, -offsetY * lineHeight));
            var transform = new TransformGroup();
            // The negative Y scale turns the pixel frame (y down) into map units with y up.
            // Rotation comes after the flip, so a positive angle turns counter-clockwise on the
            // map. Translation comes last, so the turn is about the location.
            transform.Children.Add(new ScaleTransform(pixelWidth, -pixelWidth));
            transform.Children.Add(new RotateTransform(angle));
            transform.Children.Add(new TranslateTransform(location.X, location.Y));
            geometry.Transform = transform;
            // Flattening bakes the transform into plain segments. Freezing makes the result
            // unmodifiable and usable from other threads.
            var result = geometry.GetFlattenedPathGeometry();
            result.Freeze();
            return result;
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A thumbnail cached for this size is returned before anything else is checked.
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            // With a zero size or no Editor, nothing is rendered and nothing is cached.
            if (width == 0 || height == 0 || Editor == null)
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                // The editor is built only once, so it keeps the UTM zone and hemisphere that the
                // layer had at that moment.
                _thumbviewEditor = new LineOverlayEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this);
            }
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            // Stored so that later calls for the same size return it from GetCachedThumbview.
            SetCacheThumbview(thumb);
            return thumb;
        }
    }
}
