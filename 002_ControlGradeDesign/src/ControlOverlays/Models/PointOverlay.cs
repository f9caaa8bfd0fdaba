/*
 * Holds labelled points, each a PointLabel with its own location, value and label, and maps them
 * one to one onto geometry vertices. AddItem clones a point into Items and selects the copy.
 * Points added through AddItems or AddVertex take their value from the first active real surface
 * in ElevationLayers that has an elevation there, or 0 when none does. The static FindAreaTitle
 * searches all active point guides for a labelled point inside an area. ExportMarkers hands out
 * copies whose Tag carries the symbol, and thumbnails are rendered through an editor built once
 * and cached per size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using Mapper;
using MapLib;
using Shapes2DHelper;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A point-label guide: labelled marker points, each with its own symbol and text style. The
    /// points export as markers (a point labelled "MB" is the master benchmark of a control file).
    /// </summary>
    [DataContract]
    public class PointOverlay : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasElevationLayers, IExportAsMarkers
    {
        /// <summary>
        /// Joined with Id to form the default MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "PointOverlay";

        private ObservableCollection<PointLabel> _items = new ObservableCollection<PointLabel>();
        private PointLabel _selectedItem;
        /// <summary>
        /// This field carries no DataMember and is XmlIgnore, so it must be assigned after loading.
        /// Until then GetElevation returns null and new points get the value 0.
        /// </summary>
        private LayerVariablesCollection _elevationLayers;
        private int _utmZone;
        private string _utmNs = "S";
        private string _mapperId;
        private PointOverlayEditor _thumbviewEditor;

        public PointOverlay()
        {
            _displayName = "Point labels";
        }

        public PointOverlay(Point location, double value, string label, int utmZone, string utmNs)
            : this()
        {
            // The fields are set directly, with no change notification, before the first point is
            // added.
            _utmZone = utmZone;
            _utmNs = utmNs;
            // The given value is stored as it is, with no elevation lookup.
            AddItem(location, value, label);
        }

        #region Properties

        [DataMember]
        public ObservableCollection<PointLabel> Items
        {
            get => _items;
            set
            {
                // A null assignment becomes an empty collection, so the item and vertex members
                // never see null.
                _items = value ?? new ObservableCollection<PointLabel>();
                // The selection is cleared when it does not belong to the new collection.
                if (_selectedItem != null && !_items.Contains(_selectedItem))
                {
                    SelectedItem = null;
                }
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// The point the control window edits.
        /// </summary>
        [XmlIgnore]
        public PointLabel SelectedItem
        {
            get => _selectedItem;
            set => setValue(ref _selectedItem, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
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
            // The id is built on first read from the prefix and Id and then kept. Setting null
            // makes the next read rebuild it.
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id);
            set => _mapperId = value;
        }

        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Point label guide" : $"Point label guide \"{DisplayName}\"";

        #endregion

        #region Items

        public PointLabel AddItem(Point location, double value, string label)
        {
            // The value is stored as given. Only AddItems and AddVertex look it up from the
            // surfaces.
            return AddItem(new PointLabel { Location = location, Value = value, Label = label });
        }

        /// <summary>
        /// Adds a copy of the item (items of another layer stay that layer's) and returns the copy.
        /// </summary>
        public PointLabel AddItem(PointLabel item)
        {
            if (item == null)
            {
                return null;
            }
            // The returned copy is the instance held by the layer. The caller's object is not
            // added.
            var added = item.Clone();
            Items.Add(added);
            SelectedItem = added;
            OnPropertyChanged(nameof(Items));
            return added;
        }

        /// <summary>
        /// Adds one point per location, labelled with the label of the same position.
        /// </summary>
        public void AddItems(IList<Point> locations, IList<string> labels)
        {
            if (locations == null)
            {
                return;
            }
            // Builds one point per location. A missing or short labels list gives empty labels,
            // and extra labels are ignored. Example: 3 locations with 2 labels give the third
            // point an empty label.
            for (var i = 0; i < locations.Count; i++)
            {
                var label = labels != null && i < labels.Count ? labels[i] : string.Empty;
                // Points added here are added directly: they are not cloned and do not change the
                // selection. Items is announced once after the loop.
                Items.Add(new PointLabel { Location = locations[i], Value = GetElevation(locations[i]) ?? 0, Label = label });
            }
            OnPropertyChanged(nameof(Items));
        }

        public bool RemoveItem(PointLabel item)
        {
            if (item == null || !Items.Remove(item))
            {
                return false;
            }
            if (SelectedItem == item)
            {
                // Falls back to the last remaining point, or to null when the list is empty.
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

        public void Clear()
        {
            Items.Clear();
            // The selection is cleared because no points are left.
            SelectedItem = null;
            OnPropertyChanged(nameof(Items));
        }

        /// <summary>
        /// The elevation at a location from the first active real surface that has one there.
        /// </summary>
        public double? GetElevation(Point location)
        {
            if (ElevationLayers == null)
            {
                return null;
            }
            // The order of ElevationLayers decides priority. Entries that are not
            // ElevationLayerVariables are skipped.
            foreach (var layer in ElevationLayers.OfType<ElevationLayerVariables>())
            {
                if (!layer.IsActiveRealSurface)
                {
                    continue;
                }
                var elevation = layer.GetElevation(location);
                // The first non-null elevation wins, and later layers are not consulted.
                if (elevation != null)
                {
                    return elevation;
                }
            }
            return null;
        }

        /// <summary>
        /// The label of the first point of an active point guide lying inside the area, or null.
        /// </summary>
        public static string FindAreaTitle(List<LayerVariables> layers, IEnumerable<Point> areaPoints)
        {
            if (layers == null || areaPoints == null)
            {
                return null;
            }
            // The area is copied to a list once, because it is tested again for every point. Fewer
            // than 3 points enclose no area.
            var polygon = areaPoints.ToList();
            if (polygon.Count < 3)
            {
                return null;
            }
            // Guides are searched in list order and points in item order. The first labelled point
            // inside the area wins, and labels that are empty or whitespace are skipped.
            foreach (var overlay in layers.OfType<PointOverlay>().Where(l => l.IsActive))
            {
                foreach (var item in overlay.Items)
                {
                    if (!string.IsNullOrWhiteSpace(item.Label) && PolygonMath.PointInPolygon(polygon, item.Location))
                    {
                        return item.Label;
                    }
                }
            }
            return null;
        }

        public IEnumerable<PointLabel> ExportMarkers()
        {
            // Each marker is a clone, so setting Tag leaves the layer's points untouched. ToList
            // fixes the result at call time.
            return Items.Select(item =>
            {
                var marker = item.Clone();
                marker.Tag = item.Symbol;
                return marker;
            }).ToList();
        }

        #endregion

        #region IGeometryLayer

        /// <summary>
        /// Each point is one vertex.
        /// </summary>
        public int VertexCount => Items.Count;

        public Point GetVertex(int vertex)
        {
            // An out-of-range index yields (0, 0) rather than an exception.
            return vertex >= 0 && vertex < Items.Count ? Items[vertex].Location : new Point();
        }

        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // feature is ignored, because each point is its own vertex.
            if (vertex < 0 || vertex >= Items.Count)
            {
                return false;
            }
            Items[vertex].Location = coordinates;
            OnPropertyChanged(nameof(Items));
            return true;
        }

        /// <summary>
        /// Deleting the vertex removes the whole point, including its label.
        /// </summary>
        public bool DeleteVertex(int index) => RemoveItem(index);

        public bool AddVertex(Point coordinates, int feature)
        {
            // The new vertex becomes a new, selected point with an empty label and its value
            // looked up from the surfaces, or 0. AddItem returns null only for null input, so this
            // returns true.
            return AddItem(coordinates, GetElevation(coordinates) ?? 0, string.Empty) != null;
        }

        /// <summary>
        /// A point cannot be inserted between two others.
        /// </summary>
        public bool InsertVertex(int insertAfter, int insertBefore, Point point) => throw new NotSupportedException();

        /// <summary>
        /// There is no geometry snapshot, and ApplyGeometryState does nothing.
        /// </summary>
        public GeometryState GetGeometryState() => null;

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValidAndTryFix() => GeometryValidityErrors.None;

        #endregion

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            var cached = GetCachedThumbview(width, height);
            if (cached != null)
            {
                return cached;
            }
            if (width == 0 || height == 0 || Editor == null)
            {
                return null;
            }
            if (_thumbviewEditor == null)
            {
                // The editor is built only once, so it keeps the UTM zone and hemisphere that the
                // layer had at that moment.
                _thumbviewEditor = new PointOverlayEditor(new MapControl { UTMZone = UtmZone, UTMNS = UtmNs }, this);
            }
            var thumb = OverlayEditor.RenderThumbview(_thumbviewEditor, width, height);
            SetCacheThumbview(thumb);
            return thumb;
        }
    }
}
