/*
 * Keeps the shared per-layer state of a map layer (selection, activity, opacity, display name,
 * surface linkage, busy indicator, thumbnail) and raises change notifications for it. It also
 * holds static helpers that export lists of layers to KML/KMZ, shapefile and CSV, plus geometry
 * helpers for UTM-to-geographic conversion and line/polygon intersection. Property setters send
 * their changes through OnPropertyChanged, which both raises PropertyChanged and posts a system
 * DataCollectorChanged message for everything except thumbnail updates. Thumbnails are produced by
 * the derived class through CreateThumbview and may be cached by pixel size through the protected
 * cache helpers. Each export method dispatches on the interfaces a layer implements (IExportToKml,
 * IExportToShapefile, IExportToCsv) or on its concrete ElevationLayerVariables type.
 */
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using GeoImageLib;
using ImportExportLib;
using ImportExportLib.DotSpatial;
using Ionic.Zip;
using MapLib;
using Messaging;
using Shapes2DHelper;
using ScriptableActions;
using SharpKml.Dom;
using SurfaceLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TopoLib;
using Vector = SharpKml.Base.Vector;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using LineString = SharpKml.Dom.LineString;
using System.Runtime.CompilerServices;
using VectorStructures;
using System.Text;
using System.Xml.Serialization;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// WARNING: We are using [Serializable()] and [OptionalField()] combination to attempt to make older project files compatible - applies to derived classes and new variables!
    /// </summary>
    [Serializable()]
    [DataContract()]
    public abstract class LayerVariables : IdHandler, ILayerVariables, INotifyPropertyChanged
    {
        /// <summary>
        /// Thumbnail cache keyed by "{width}x{height}" pixel size, for example "64x48"; it is
        /// filled only through SetCacheThumbview and emptied by ClearThumbviewCache or
        /// UpdateThumbview.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> _thumbviewCache = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Starts as Size.Empty and is replaced by 0x0 on first read of ThumbviewDimensions, so
        /// later reads never see the empty marker.
        /// </summary>
        private Size _thumbviewDimensions = Size.Empty;
        private BitmapSource _thumbview;
        private bool _isSelected;
        private bool _isActive;
        /// <summary>
        /// Mirrors _isActive whenever IsActive changes, but it can then be set on its own through
        /// IsActiveIn3d.
        /// </summary>
        private bool _isActiveIn3d; // not serialized
        private bool _linkedToSurfaces;
        /// <summary>
        /// Default opacity is 100; the setter raises a notification only when the value actually
        /// changes.
        /// </summary>
        private double _opacity = 100.0;
        private BusyStatus _busyStatus;
        protected string _displayName = string.Empty;
        private object _editor;
        private bool _isTemporaryLayer;

        /// <summary>
        /// Free-form per-layer data keyed by name; the "selection" entry is removed automatically
        /// when the layer is deactivated.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, object> Attachments { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The approach for mapping the layer to the mapper that created it. The value doesn't matter as long as it is unique per mapper (each mapper must specify a value) and consistent for each layer created by it.
        /// </summary>
        [XmlIgnore] public abstract string MapperId { get; set; }

        /// <summary>
        /// Implemented by each derived layer to render its preview at the given pixel size; it is
        /// called from the Thumbview getter, the ThumbviewDimensions setter and UpdateThumbview.
        /// </summary>
        protected abstract BitmapSource CreateThumbview(int width, int height);

        public LayerVariables()
        {
        }

        /// <summary>
        /// Goes through the property setters rather than the fields, so both values raise
        /// PropertyChanged and a DataCollectorChanged message when they differ from the defaults.
        /// </summary>
        public LayerVariables(bool isSelected, double opacity) : this()
        {
            IsSelected = isSelected;
            Opacity = opacity;
        }

        /// <summary>
        /// Full filename as imported, such as for GeotiffFileInfo
        /// </summary>
        [DataMember(Order = 1)]
        public string SourceFile { get; set; }

        [DataMember(Order = 2)]
        public double Opacity
        {
            get => _opacity;
            set
            {
                if (_opacity != value)
                {
                    _opacity = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// For when multiple layers are in in the visible window at once, but only one can be shown as selected.
        /// </summary>
        [DataMember(Order = 3)]
        public bool IsSelected
        {
            get => _isSelected;
            set => setValue(ref _isSelected, value);
        }

        [DataMember(Order = 4)]
        public bool IsActive
        {
            get => _isActive;
            // Runs only on a real change, so setting the same value does not touch IsActiveIn3d or
            // clear attachments.
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    // Deactivating drops any stored selection so that an inactive layer carries no
                    // stale selection.
                    if (!_isActive && Attachments.ContainsKey("selection"))
                    {
                        Attachments.Remove("selection");
                    }
                    // Activation state is copied into the 3D flag on every change, overwriting any
                    // value set separately through IsActiveIn3d.
                    _isActiveIn3d = _isActive;
                    OnPropertyChanged();
                    // IsActiveRealSurface is computed from _isActive, so bindings to it and to
                    // IsActiveIn3d need their own notifications here.
                    OnPropertyChanged(nameof(IsActiveRealSurface));
                    OnPropertyChanged(nameof(IsActiveIn3d));
                }
            }
        }

        [XmlIgnore]
        public bool IsActiveIn3d
        {
            get => _isActiveIn3d;
            set
            {
                if (_isActiveIn3d != value)
                {
                    _isActiveIn3d = value;
                    OnPropertyChanged();
                }
            }
        }

        [XmlIgnore]
        public bool IsActiveRealSurface
        {
            get
            {
                var elevationLayerVariables = this as ElevationLayerVariables;
                // True only for an active elevation layer whose surface type is original or
                // design; every other layer type gives false.
                return (elevationLayerVariables is not null && _isActive && (elevationLayerVariables.SurfaceType == SurfaceType.OriginalSurface || elevationLayerVariables.SurfaceType == SurfaceType.DesignSurface));
            }
        }

        [XmlIgnore]
        public bool IsOverlay
        {
            get
            {
                // An elevation layer counts as an overlay unless it is a height map, original or
                // design surface, so a difference surface, for example, is an overlay;
                // non-elevation layers never are.
                if (this is ElevationLayerVariables elevationLayerVariables)
                {
                    switch (elevationLayerVariables.SurfaceType)
                    {
                        case SurfaceType.HeightMapSurface:
                        case SurfaceType.OriginalSurface:
                        case SurfaceType.DesignSurface:
                            return false;

                        default:
                            return true;
                    }
                }
                return false;
            }
        }

        [XmlIgnore]
        public bool IsActiveOriginalSurface
        {
            get
            {
                var elevationLayerVariables = this as ElevationLayerVariables;
                // Unlike IsActiveRealSurface this reads the IsActive property rather than the
                // field, with the same result.
                return (elevationLayerVariables is not null && IsActive && elevationLayerVariables.SurfaceType == SurfaceType.OriginalSurface);
            }
        }

        [XmlIgnore]
        public bool IsRealSurface
        {
            get
            {
                var elevationLayerVariables = this as ElevationLayerVariables;
                return (elevationLayerVariables is not null && (elevationLayerVariables.SurfaceType == SurfaceType.OriginalSurface || elevationLayerVariables.SurfaceType == SurfaceType.DesignSurface));
            }
        }

        [XmlIgnore]
        public bool IsDifference
        {
            get
            {
                var elevationLayerVariables = this as ElevationLayerVariables;
                return (elevationLayerVariables is not null && elevationLayerVariables.SurfaceType == SurfaceType.DifferenceSurface);
            }
        }

        [DataMember(Order = 5)]
        public string DisplayName
        {
            get => _displayName;
            set => setValue(ref _displayName, value);
        }

        [DataMember]
        public bool LinkedToSurfaces
        {
            get { return _linkedToSurfaces; }
            // Unlike the other setters, this raises notifications even when the value is
            // unchanged.
            set
            {
                _linkedToSurfaces = value;
                OnPropertyChanged();
                // SurfaceTypeLetter returns "A" when linked, so its binding must refresh together
                // with this flag.
                OnPropertyChanged(nameof(SurfaceTypeLetter)); // we have to update the SurfaceTypeLetter as well
            }
        }

        [XmlIgnore]
        public virtual Size ThumbviewDimensions
        {
            get
            {
                // Convert.ToInt32 throws on the infinite sizes held by Size.Empty, so a 0x0 size
                // is substituted before any caller converts the width or height.
                if (_thumbviewDimensions == Size.Empty)
                {
                    _thumbviewDimensions = new Size(0, 0);
                }
                return _thumbviewDimensions;
            }
            set
            {
                // The thumbnail is regenerated only when both width and height differ from the
                // stored size: going from 0x0 to 64x48 rebuilds it, but going from 64x48 to 64x96
                // leaves the stored size and image unchanged.
                if (_thumbviewDimensions.Height != value.Height && _thumbviewDimensions.Width != value.Width)
                {
                    _thumbviewDimensions = value;
                    // Assigning through Thumbview raises its own notification, which
                    // OnPropertyChanged does not forward as a DataCollectorChanged message.
                    Thumbview = CreateThumbview(Convert.ToInt32(_thumbviewDimensions.Width), Convert.ToInt32(_thumbviewDimensions.Height));
                    OnPropertyChanged();
                }
            }
        }

        [XmlIgnore]
        public virtual BitmapSource Thumbview
        {
            get
            {
                // Renders lazily on first read at the current dimensions, which are 0x0 unless set
                // beforehand.
                if (_thumbview == null)
                {
                    _thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                }
                return _thumbview;
            }
            set
            {
                _thumbview = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        public BusyStatus BusyStatus
        {
            get
            {
                // Creates a default status on first read with no display delay, cancellation
                // disabled and a generic processing text; later reads reuse the same instance.
                return _busyStatus ?? (_busyStatus = new BusyStatus()
                {
                    DisplayDelay = new TimeSpan(0),
                    AllowCancel = false,
                    BusyIndicatorText = "Processing..."
                });
            }
            set
            {
                _busyStatus = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        public virtual object Editor
        {
            // Plain storage with no change notification, and virtual so derived layers can supply
            // their own editor.
            get => _editor;
            set => _editor = value;
        }

        [XmlIgnore]
        public bool IsTemporaryLayer
        {
            get => _isTemporaryLayer;
            set => setValue(ref _isTemporaryLayer, value);
        }

        [XmlIgnore]
        public virtual bool IsDesignSurface => false;

        /// <summary>
        /// Derived layers may override this; the base returns "A" only when linked to surfaces and
        /// null otherwise.
        /// </summary>
        [XmlIgnore]
        public virtual string SurfaceTypeLetter => LinkedToSurfaces ? "A" : null;

        [XmlIgnore]
        public virtual string SurfaceTypeToolTip => null;

        /// <summary>
        /// Base layers report false; only derived classes can set it through the protected setter.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsNull { get; protected set; }

        public virtual void UpdateThumbview()
        {
            // The cache is cleared first so that any previously cached bitmap is dropped before
            // CreateThumbview runs at the current dimensions.
            ClearThumbviewCache();
            Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
        }

        protected BitmapSource GetCachedThumbview(int width, int height)
        {
            // The key has the same "{width}x{height}" shape that SetCacheThumbview builds from the
            // bitmap's pixel size; a miss returns null.
            var key = $"{width}x{height}";
            _thumbviewCache.TryGetValue(key, out var result);
            return result;
        }

        protected void SetCacheThumbview(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return;
            var key = $"{bitmapSource.PixelWidth}x{bitmapSource.PixelHeight}";
            // Removing before adding replaces an existing entry of the same size, because
            // Dictionary.Add throws on a duplicate key.
            _thumbviewCache.Remove(key);
            _thumbviewCache.Add(key, bitmapSource);
        }

        protected void ClearThumbviewCache()
        {
            _thumbviewCache.Clear();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            // Thumbnail changes only refresh bindings; every other property change also signals
            // the rest of the system that the layer's data changed.
            if (propName is not (nameof(Thumbview) or nameof(ThumbviewDimensions)))
            {
                Notifier.System(MessageSubtype.DataCollectorChanged, this);
            }
        }

        /// <summary>
        /// Sets the current value and raises OnPropertyChanged if the new value differs from the current value.
        /// </summary>
        /// <param name="currentValue">Current value.</param>
        /// <param name="newValue">New value.</param>
        /// <param name="propName">Property name of the outer property to send OnPropertyChanged.</param>
        /// <param name="dependents">Property names of any dependent properties to send OnPropertyChanged.</param>
        /// <returns>True if values differ and setter was called, False if no action was taken.</returns>
        protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents)
        {
            // Uses object.Equals, so value types compare by value and reference types by their
            // Equals override, and two nulls count as equal.
            if (!Equals(currentValue, newValue))
            {
                currentValue = newValue;
                OnPropertyChanged(propName);
                // Dependent names are notified only after the main property and only when the
                // value changed.
                if (dependents != null)
                {
                    foreach (var prop in dependents)
                    {
                        OnPropertyChanged(prop);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// We only want to create the KML output if the user checks if first. It is a costly calculation and not a concern for those not using the feature.
        /// </summary>
        /// <param name="layers">The list of layers to check.</param>
        /// <returns>True if there are any selected layers, which can be exported to Kml.</returns>
        public static bool CanExportToKml(List<LayerVariables> layers)
        {
            int usefulCount = 0;
            foreach (var layerVariables in layers)
            {
                // Elevation layers count even without IExportToKml because ExportToKml exports
                // them as image overlays.
                if (layerVariables is IExportToKml exportToKml || layerVariables is ElevationLayerVariables)
                {
                    usefulCount++;
                }
            }

            return usefulCount > 0;
        }

        /// <summary>
        /// Builds one KML document from the layers and writes it either as a plain .kml file with
        /// side-by-side overlay images or as a zipped KMZ holding Document.kml and the images.
        /// Elevation layers become ground overlays and IExportToKml layers supply folders and
        /// styles; layers of any other type are skipped.
        /// </summary>
        public static void ExportToKml(string filename, List<LayerVariables> layers, bool exportKmz, string docName = null, string description = null)
        {
            var kml = new Kml();
            var document = new Document
            {
                AtomAuthor = new SharpKml.Dom.Atom.Author() { Name = CommonLib.Telemetry.ApplicationName.ToString() + " v::" + CommonLib.Telemetry.SoftwareVersion },
                Description = new Description() { Text = "Powered by <a href=\"https://www.solrora.com\">SOLRORA</a>. <br/>" + description }
            };
            kml.Feature = document;
            if (!string.IsNullOrEmpty(docName))
            {
                document.Name = docName;
            }

            string kmlFilename;
            string kmzFileName = filename;
            string kmzDir = null;
            // For KMZ every file is first written to a temporary directory, which is zipped and
            // then deleted at the end.
            if (exportKmz)
            {
                kmzDir = FileHelpers.GetTemporaryDirectory();
                kmlFilename = kmzDir + @"\Document.kml";
            }
            else
            {
                kmlFilename = filename;
            }


            var styles = new List<Style>();

            var listOfFolders = new List<Folder>();
            // Each feature layer receives the next free style index and advances it by the number
            // of styles it returned; if the first layer returns three styles, the second starts at
            // index 4.
            int styleIndex = 1; // 0 is reserved for default
            int surfaceCount = 0;
            // Overlays get draw orders 1, 2, 3 in list order, so later elevation layers are drawn
            // above earlier ones.
            int overlayGroundOrderCount = 1;
            var kmzOverlayFiles = new List<Tuple<string, string>>();

            foreach (var layer in layers)
            {
                Folder folder = null;
                var exportFeature = layer as IExportToKml;
                // The elevation check comes first, so an elevation layer that also implements
                // IExportToKml is exported only as an overlay.
                if (layer is ElevationLayerVariables elevationLayerVariables)
                {
                    // Image names are numbered per elevation layer from one: S1.png, S2.png and so
                    // on.
                    string imgFilename = string.Format(@"S{0}.png", (++surfaceCount).ToString());
                    string overlayFilename;
                    if (!exportKmz)
                    {
                        // For plain KML the image sits next to the output, for example "out.kml"
                        // gives "out.kml.S1.png".
                        overlayFilename = string.Format(@"{0}.{1}", filename, imgFilename);
                    }
                    else
                    {
                        overlayFilename = string.Format(@"{0}\{1}", kmzDir, imgFilename);
                        // Remembers the full path and the entry name so the image can be added to
                        // the archive after the KML is written.
                        kmzOverlayFiles.Add(Tuple.Create(overlayFilename, imgFilename));
                    }
                    folder = elevationLayerVariables.GetKmlOverlay(overlayFilename, overlayGroundOrderCount++, false);
                }
                else if (exportFeature != null)
                {
                    folder = exportFeature.GetKmlFeatures(styleIndex, out var styles1);
                    if (styles1 != null)
                    {
                        styles.AddRange(styles1);
                        styleIndex += styles1.Count;
                    }
                }
                if (folder != null)
                {
                    listOfFolders.Add(folder);
                }
            }


            // All styles are added before any folder so that the document lists its shared styles
            // ahead of the features that refer to them.
            foreach (var style in styles)
            {
                document.AddStyle(style);
            }

            foreach (var folder in listOfFolders)
            {
                document.AddFeature(folder);
            }


            var serializer = new SharpKml.Base.Serializer();
            serializer.Serialize(kml);


            // File.CreateText overwrites any existing file at the path.
            using (StreamWriter streamWriter = File.CreateText(kmlFilename))
            {
                streamWriter.Write(serializer.Xml);
                streamWriter.Close();
            }

            if (exportKmz)
            {
                var zip = new ZipFile();
                // The empty directory path puts the KML entry at the archive root; the overlay
                // images are added the same way below.
                zip.AddFile(kmlFilename, "");
                foreach (var tuple in kmzOverlayFiles)
                {
                    string fullFile = tuple.Item1;
                    string name = tuple.Item2;
                    zip.AddFile(fullFile, "");
                }

                zip.Save(kmzFileName);
                zip.Dispose();
                // The temporary directory is deleted recursively only after the archive has been
                // saved.
                Directory.Delete(kmzDir, true);
            }
        }

        /// <summary>
        /// Converts each UTM point to latitude and longitude, passing Y before X to the converter,
        /// and builds the KML line in the same order as the input.
        /// </summary>
        protected LineString CreateKmlLineString(List<Point> points, string utmZoneNs)
        {
            var linestring = new LineString();
            linestring.Coordinates = new CoordinateCollection();

            double latitude = 0;
            double longitude = 0;
            foreach (var p in points)
            {
                CoordsConvert.IUTM2LatLon(p.Y, p.X, utmZoneNs, ref latitude, ref longitude);
                linestring.Coordinates.Add(new Vector(latitude, longitude));
            }

            return linestring;
        }

        protected LineString CreateKmlLineString(List<Point> points, List<double?> values, string utmZoneNs)
        {
            // Without elevation values the line is built in 2D by the overload above.
            if (values == null)
            {
                return CreateKmlLineString(points, utmZoneNs);
            }

            var linestring = new LineString();
            linestring.Coordinates = new CoordinateCollection();

            double latitude = 0;
            double longitude = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                // A values list shorter than the point list leaves the remaining points without
                // altitude instead of throwing.
                double? value = i < values.Count ? values[i] : null;
                CoordsConvert.IUTM2LatLon(p.Y, p.X, utmZoneNs, ref latitude, ref longitude);
                var vector = new Vector(latitude, longitude);
                // Only non-null values set an altitude, so a null entry gives a 2D vertex inside
                // the same line.
                if (value.HasValue) vector.Altitude = value;
                linestring.Coordinates.Add(vector);
            }

            return linestring;
        }

        /// <summary>
        /// Converts a single UTM point the same way as the line helpers and wraps it as a KML point
        /// without altitude.
        /// </summary>
        protected SharpKml.Dom.Point CreateKmlPoint(Point sourcePoint, string utmZoneNs)
        {
            double latitude = 0;
            double longitude = 0;
            CoordsConvert.IUTM2LatLon(sourcePoint.Y, sourcePoint.X, utmZoneNs, ref latitude, ref longitude);
            return new SharpKml.Dom.Point() { Coordinate = new Vector(latitude, longitude) };

        }

        /// <summary>
        /// We only want to create the KML output if the user checks if first. It is a costly calculation and not a concern for those not using the feature. Can't be combined with Kml - no common parent!
        /// </summary>
        /// <param name="layers">The list of layers to check.</param>
        /// <returns>True if there are any selected layers, which can be exported to Shapefile.</returns>
        public static bool CanExportToShapefile(List<LayerVariables> layers)
        {
            // An empty or null list cannot be exported.
            if (layers == null || layers.Count == 0)
            {
                return false;
            }

            int usefulCount = 0;
            // Every later exportable layer must have exactly this type; with layers of types X, Y,
            // X that are all exportable, the check fails on the second layer.
            var firstType = layers[0].GetType();

            if (layers[0] is IExportToShapefile)
            {
                usefulCount++;
            }

            for (var index = 1; index < layers.Count; index++)
            {
                var layerVariables = layers[index];
                if (layerVariables is IExportToShapefile exportToShapefile)
                {
                    // A different exportable type ends the scan at once with false, whatever was
                    // counted before.
                    if (layerVariables.GetType() != firstType)
                    {
                        return false;
                    }

                    usefulCount++;
                }
            }

            return usefulCount > 0;
        }

        /// <summary>
        /// We only want to create the CSV output if the user checks if first. It can be a costly calculation and not a concern for those not using the feature.
        /// Can't be combined with Kml - no common parent!
        /// </summary>
        /// <param name="layers">The list of layers to check.</param>
        /// <returns>True if there are any selected layers, which can be exported to CSV.</returns>
        public static bool CanExportToCsv(List<LayerVariables> layers)
        {
            if (layers == null || layers.Count == 0)
            {
                return false;
            }

            int usefulCount = 0;
            // Follows the same rule as CanExportToShapefile: all exportable layers must share the
            // first layer's type.
            var firstType = layers[0].GetType();

            if (layers[0] is IExportToCsv)
            {
                usefulCount++;
            }

            for (var index = 1; index < layers.Count; index++)
            {
                var layerVariables = layers[index];
                if (layerVariables is IExportToCsv exportToShapefile)
                {
                    if (layerVariables.GetType() != firstType)
                    {
                        return false;
                    }

                    usefulCount++;
                }
            }

            return usefulCount > 0;
        }

        /// <summary>
        /// Checks to see if all the layers that can be exported, are of the same type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="layers"></param>
        /// <returns></returns>
        private static bool areSameType<T>(IEnumerable<T> layers)
        {
            // Null and single-item sequences count as the same type, so exports go ahead for them.
            if (layers == null || layers.CountIsLesserThan(2))
            {
                return true;
            }

            // Unlike the Can-export checks, this compares every item, including layers that cannot
            // be exported.
            var firstType = layers.First().GetType();
            foreach (var l in layers)
            {
                if (l.GetType() != firstType)
                {
                    return false;
                }
            }

            return true;
        }

        public static void ExportToShapefile(string filename, IEnumerable<IExportToShapefile> layers, CsvExportMode csvExportMode, bool isTrimble)
        {
            // The whole export runs inside a telemetry scope tagged with the shapefile flavour.
            using (CommonLib.Telemetry.TrackFunction("Export", isTrimble ? "TrimbleShapefile" : "NormalShapefile"))
            {
                FeatureSet fs = null;
                foreach (var l in layers)
                {
                    // Each layer adds its shapes to the one FeatureSet passed by reference, so all
                    // layers end up in a single shapefile.
                    l.GetShapes(ref fs, csvExportMode);
                    if (isTrimble)
                    {
                        // The extra columns are applied after every layer, to whatever set the
                        // layers have built so far.
                        fs = fs.AddTrimbleColumns();
                    }
                }

                // Nothing is written when no layer produced a feature set.
                if (fs != null)
                {
                    fs.SaveAs(filename, true);
                }
            }
        }

        [Obsolete("Use DotSpatialHelpers.GetUTMProjectionInfo")]
        public static ProjectionInfo GetUTMProjectionInfo(int utmZone, string utmNs)
        {
            return DotSpatialHelpers.GetUTMProjectionInfo(utmZone, utmNs);
        }

        public static List<Coordinate> GetShapeCoordinates(IEnumerable<Point> points)
        {
            var result = new List<Coordinate>();
            foreach (var p in points)
            {
                result.Add(new Coordinate(p.X, p.Y));
            }

            return result;
        }

        public static List<Coordinate> GetShapeCoordinates(params Point[] points)
        {
            var result = new List<Coordinate>();
            foreach (var p in points)
            {
                result.Add(new Coordinate(p.X, p.Y));
            }

            return result;
        }

        /// <summary>
        /// Unlike the KML helpers, the coordinates come out as longitude for X and latitude for Y.
        /// </summary>
        public static List<Coordinate> GetShapeCoordinatesLatLon(string utmZoneNs, IEnumerable<Point> points)
        {
            double latitude = 0;
            double longitude = 0;

            var result = new List<Coordinate>();
            foreach (var p in points)
            {
                CoordsConvert.IUTM2LatLon(p.Y, p.X, utmZoneNs, ref latitude, ref longitude);
                result.Add(new Coordinate(longitude, latitude));
            }

            return result;
        }

        public static List<Coordinate> GetShapeCoordinatesLatLon(string utmZoneNs, params Point[] points)
        {
            double latitude = 0;
            double longitude = 0;

            var result = new List<Coordinate>();
            foreach (var p in points)
            {
                CoordsConvert.IUTM2LatLon(p.Y, p.X, utmZoneNs, ref latitude, ref longitude);
                result.Add(new Coordinate(longitude, latitude));
            }

            return result;
        }

        public static string FormatColor(Color color)
        {
            // Writes lowercase two-digit hex for red, green and blue and drops alpha, so R=255,
            // G=128, B=0 gives "#ff8000".
            return $"#{color.R:x2}{color.G:x2}{color.B:x2}";
        }

        /// <summary>
        /// Creates a CSV file with sections of 3, 9, or 12 columns per layer. Headers starting with a hash(, #) are considered comments for most programs.
        /// </summary>
        /// <param name="filename">Full filename to save the csv file.</param>
        /// <param name="layers">All layers.</param>
        /// <param name="pi">If specified, the projection info will be included in the header. Seperate headers per layer are only included if the ProjectionInfo was supplied.</param>
        /// <param name="delimiter">The CSV Delimiter, typically comma (,).</param>
        /// <param name="includeHeaders">Do we want to include a simple header?</param>
        /// <param name="useCultureInvariantNumbers">Do we want to use culture inverant numbers? Works with Excel!</param>
        /// <param name="dateColumnText">Text for the date column, no column is added until this has some text in it.</param>
        public static void ExportToCsv(string filename, List<LayerVariables> layers, CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false, string dateColumnText = "")
        {
            // Layers of mixed types end the export silently without creating the file.
            if (!areSameType(layers))
            {
                return;
            }

            // Stores the delimiter together with the text, so with ',' and "X" each data line gets
            // ",X" appended and the empty default adds nothing.
            dateColumnText = string.IsNullOrEmpty(dateColumnText) ? "" : delimiter + dateColumnText;
            var dateColumnHeader = "Date";

            // The file is overwritten and written in ASCII, so characters outside that range are
            // not kept.
            using (var streamWriter = new StreamWriter(filename, false, Encoding.ASCII))
            {
                var firstLayer = true;
                foreach (var layer in layers)
                {
                    if (!(layer is IExportToCsv exportToCsv))
                    {
                        continue;
                    }

                    var exportline = exportToCsv.GetCsvString(csvExportMode, pi, delimiter, includeHeaders, useCultureInvariantNumbers);

                    if (exportline != null && exportline.Any())
                    {
                        if (firstLayer)
                        {
                            firstLayer = false;
                        }
                        else
                        {
                            // Two blank lines separate the block of each later layer from the one
                            // before it.
                            streamWriter.WriteLine();
                            streamWriter.WriteLine();
                        }

                        var firstLine = true;
                        foreach (var csvLine in exportline)
                        {
                            // When headers are included, the first line of each layer gets the
                            // "Date" column title instead of the date text: "a,b,c" becomes
                            // "a,b,c,Date" while "1,2,3" becomes "1,2,3,X".
                            if (firstLine && !string.IsNullOrEmpty(dateColumnText) && includeHeaders)
                            {
                                streamWriter.WriteLine(csvLine + delimiter + dateColumnHeader);
                            }
                            else
                            {
                                streamWriter.WriteLine(csvLine + dateColumnText);
                            }

                            firstLine = false;
                        }
                    }
                    else
                    {
                        // An exportable layer that yields no lines stops the whole export with an
                        // exception, leaving the file partly written.
                        throw new Exception("There was no CSV data available to export?");
                    }
                }
            }
        }

        /// <summary>
        /// Treats the points as a closed polygon, the last edge wrapping back to the first point,
        /// and gathers every point where the given segment crosses an edge, tagging each with its
        /// edge index and endpoints. With two or more hits the list is sorted by
        /// EdgeIntersectionPoint's own ordering.
        /// </summary>
        public List<EdgeIntersectionPoint> CalcIntersections(List<Point> points, Point lineStart, Point lineEnd)
        {
            var intersections = new List<EdgeIntersectionPoint>();
            for (var point = 0; point < points.Count; point++)
            {
                var currentPoint = point;
                var nextPoint = point < points.Count - 1 ? point + 1 : 0;
                var poly1 = points[currentPoint];
                var poly2 = points[nextPoint];

                if (CalcIntersection(poly1, poly2, lineStart, lineEnd, out var intersection))
                {
                    intersections.Add(new EdgeIntersectionPoint(point, intersection) { EdgeStart = currentPoint, EdgeEnd = nextPoint });
                }
            }

            if (intersections.Count > 1)
            {
                intersections.Sort();
            }

            return intersections;
        }

        protected EdgeIntersectionPoint GetIntersection(List<EdgeIntersectionPoint> intersections, int edge, out EdgeIntersectionPoint intersectionPair)
        {
            intersectionPair = null;
            for (var i = 0; i < intersections.Count; i++)
            {
                var point = intersections[i];
                if (point.Edge == edge)
                {
                    // Intersections are taken in pairs by position: index 0 with 1, 2 with 3, so
                    // an odd index pairs with the one before and an even index with the one after.
                    if ((i & 1) > 0)
                    {
                        intersectionPair = intersections[i - 1];
                    }
                    else
                    {
                        intersectionPair = intersections[i + 1];
                    }

                    return point;
                }
            }

            return null;
        }

        /// <summary>
        /// Intersects two finite segments with their parametric forms and reports a hit only when
        /// the crossing lies within both, endpoints included.
        /// </summary>
        public static bool CalcIntersection(Point line1Start, Point line1End, Point line2Start, Point line2End, out Point intersection)
        {
            intersection = new Point(0, 0);
            double x1 = line1Start.X, y1 = line1Start.Y,
                x2 = line1End.X, y2 = line1End.Y,
                x3 = line2Start.X, y3 = line2Start.Y,
                x4 = line2End.X, y4 = line2End.Y;

            double dx12 = x2 - x1, dy12 = y2 - y1,
                dx34 = x4 - x3, dy34 = y4 - y3;

            // A zero denominator means the segments are parallel or collinear, and both are
            // reported as no intersection.
            double denominator = (-dx34 * dy12 + dx12 * dy34);
            if (denominator == 0)
            {
                return false;
            }

            // ua is the position along the second segment and ub the position along the first,
            // each 0 at the start and 1 at the end; for (0,0)-(2,2) against (0,2)-(2,0) both are
            // 0.5.
            double ua = (-dy12 * (x1 - x3) + dx12 * (y1 - y3)) / denominator;
            double ub = (dx34 * (y1 - y3) - dy34 * (x1 - x3)) / denominator;
            if (ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
            {
                // The point is placed on the first segment using ub, so the example above gives
                // (1,1).
                intersection.X = x1 + ub * dx12;
                intersection.Y = y1 + ub * dy12;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works on the sorted list from CalcIntersections, modifying it in place, and returns null
        /// unless an even number of at least two crossings remains.
        /// </summary>
        public List<EdgeIntersectionPoint> cleanEdgesOfIntersections(List<EdgeIntersectionPoint> intersections, Point lineStart, Point lineEnd, List<Point> polygon)
        {
            if (intersections.Count < 2) return null; // we should have at least 2 points. 1 might have been an edge.
            // A segment that starts inside the polygon gives a first crossing that only leaves the
            // polygon, so that crossing is dropped.
            if (PolygonMath.PointInPolygon(polygon, lineStart))
            {
                intersections.RemoveAt(0);
                if (intersections.Count < 2) return null; // we should have at least 2 points. 1 might have been an edge.
            }

            // In the same way, an end inside the polygon drops the last crossing.
            if (PolygonMath.PointInPolygon(polygon, lineEnd))
            {
                intersections.RemoveAt(intersections.Count - 1);
                if (intersections.Count < 2) return null; // we should have at least 2 points. 1 might have been an edge.
            }

            // An odd count cannot be split into entry and exit pairs, so the result is rejected.
            if ((intersections.Count & 1) > 0)
            {
                return null;
            }

            return intersections;
        }

        /// <summary>
        /// A simplistic distance query for markers (for now).
        /// </summary>
        /// <param name="queryLocationUtm">The UTM location in meters.</param>
        /// <returns>The minimum distance to the marker.</returns>
        public virtual double GetDistanceTo(Point queryLocationUtm)
        {
            // Markers are tried first; a non-null marker list decides the result by itself, with
            // an empty one giving infinity, and a null list falls through to the linework check.
            if (this is IExportAsMarkers exportAsMarker)
            {
                var markers = exportAsMarker.ExportMarkers();
                if (markers != null)
                {
                    if (!markers.Any()) return double.PositiveInfinity;
                    // Straight-line distance from each marker position to the query point, keeping
                    // the smallest.
                    return markers.Min(p => (p.Position.ToPoint() - queryLocationUtm).Length);
                }
            }

            if (this is IExportToLinework exportToLinework)
            {
                var lineworkPaths = exportToLinework.ExportAsLinework();
                if (lineworkPaths == null) return double.PositiveInfinity;
                if (!lineworkPaths.Any()) return double.PositiveInfinity;
                // Each path is flattened to 2D and measured with DistanceToLine, and the smallest
                // distance is returned.
                return lineworkPaths.Min(p => PolyLineUtils.DistanceToLine(p.Path.To2dPoints(), queryLocationUtm));
            }

            return double.PositiveInfinity;
        }

        /// <summary>
        /// Creates a CSV file with sections of 3, 9, or 12 columns per layer. Headers starting with a hash(, #) are considered comments for most programs.
        /// </summary>
        /// <param name="filename">Full filename to save the csv file.</param>
        /// <param name="layers">All layers.</param>
        /// <param name="delimiter">The CSV Delimiter, typically comma (,).</param>
        public static void ExportToCsvGrid(string filename, List<LayerVariables> layers, CsvExportMode csvExportMode, char delimiter)
        {
            // Follows the same rules as ExportToCsv but with fixed options: headers on, no
            // projection info, culture-dependent numbers and no date column.
            if (!areSameType(layers))
            {
                return;
            }

            using (var streamWriter = new StreamWriter(filename, false, Encoding.ASCII))
            {
                var firstLayer = true;
                foreach (var layer in layers)
                {
                    if (!(layer is IExportToCsv exportToCsv))
                    {
                        continue;
                    }

                    var exportline = exportToCsv.GetCsvString(csvExportMode, null, delimiter, true, false);

                    // Unlike ExportToCsv, a layer with no lines is skipped here without an error.
                    if (exportline != null && exportline.Any())
                    {
                        if (firstLayer)
                        {
                            firstLayer = false;
                        }
                        else
                        {
                            streamWriter.WriteLine();
                            streamWriter.WriteLine();
                        }

                        foreach (var csvLine in exportline)
                        {
                            streamWriter.WriteLine(csvLine);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the styles found in the placemark
        /// </summary>
        /// <param name="placemark">Placemark feature of the KML document.</param>
        /// <param name="styles">List of styles in the kml document.</param>
        /// <returns>True if Style found and values read; otherwise false.</returns>
        public bool ReadStyle(SharpKml.Dom.Placemark placemark, IEnumerable<SharpKml.Dom.Style> styles)
        {
            if (placemark.StyleUrl != null)
            {
                // Style references are resolved by looking up the referenced id among the
                // document's styles.
                string styleId = placemark.StyleUrl?.ToString();
                if (string.IsNullOrEmpty(styleId))
                {
                    return false; // no ID found?
                }

                // Local references carry a leading '#', which is trimmed before comparing with the
                // style ids.
                styleId = styleId.Trim('#');
                var style = styles.FirstOrDefault(s => s.Id == styleId);
                // An unknown id passes null on, and the style overload then decides the result.
                return ReadStyle(style);
            }

            // Without a reference, only the first inline style selector is used; a selector that
            // is not a plain Style is passed as null.
            var styleSelector = placemark.Styles.FirstOrDefault();
            return ReadStyle(styleSelector as SharpKml.Dom.Style);
        }

        /// <summary>
        /// Reads the style found in the placemark
        /// </summary>
        /// <param name="style">Style feature of the KML document.</param>
        /// <returns>True if Style was not null and values read; otherwise false.</returns>
        public virtual bool ReadStyle(SharpKml.Dom.Style style)
        {
            // The base layer reads no style values and always reports false; derived layers
            // override this.
            return false;
        }

        /// <summary>
        /// Used by the Session module for showing the datafiles.
        /// </summary>
        public virtual string TypeAndName => DisplayName;
    }
}
