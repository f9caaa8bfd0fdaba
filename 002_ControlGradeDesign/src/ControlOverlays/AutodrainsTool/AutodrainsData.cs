/*
 * Holds the state for an auto-drain layer: an AutoDrains core, the elevation and overlay layer
 * collections it works from, the computed paths, and user stop lines keyed by an integer number.
 * It watches the core's settings, the elevation collection, and each elevation layer's
 * IsActiveRealSurface flag, and sets IsDirty when any of them change so a consumer knows to
 * recompute. Surface changes also set SourceSurfaceDirty. Stop lines are added directly or through
 * ImportLayer, which turns external linework into point lists. Dispose detaches the handlers the
 * constructor attached and drops the core and source references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using Shapes2DHelper;
using ControlLayerManagement.Models;
using MapLib;
using SurfaceLib.Models;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace ControlOverlays.AutodrainsTool
{
    public class AutodrainsData : LayerVariables, IDisposable
    {
        public const string MAPPER_ID_PREFIX = "AutodrainsData";
        private LayerVariables _resultLayer;
        private LayerVariablesCollection _elevationLayers;
        private LayerVariablesCollection _overlayLayers;
        private bool _isDirty;
        private bool _sourceSurfaceDirty;
        private List<List<Point>> _paths;
        private string _mapperId;
        private Tuple<int, ObservableCollection<Point>> _selectedStopLine;
        /// <summary>
        /// Starts true until changed through EditCreatedLayer.
        /// </summary>
        private bool _editCreatedLayer = true;
        private bool _disposed;
        private ObservableCollection<Tuple<int, ObservableCollection<Point>>> _stopLines = new ObservableCollection<Tuple<int, ObservableCollection<Point>>>();

        public AutodrainsData(LayerVariablesCollection elevations, LayerVariablesCollection overlays, CommonLib.HelperCode.BusyStatus busyStatus)
        {
            ElevationLayers = elevations;
            OverlayLayers = overlays;
            BusyStatus = busyStatus;
            Core = new AutoDrains();
            Core.PropertyChanged += core_PropertyChanged;
            ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;
            // Only layers already in the collection are hooked here; layers added later are hooked
            // by elevationLayers_CollectionChanged.
            subscribeToSurfaceChanges(ElevationLayers);
        }

        private void unsubscribeToSurfaceChanges(IList surfaces)
        {
            if (surfaces == null)
                return;

            foreach (var s in surfaces)
            {
                // Items that are not LayerVariables are skipped, matching the subscribe loop.
                if (s is LayerVariables elevation)
                    elevation.PropertyChanged -= surface_PropertyChanged;
            }
        }

        private void subscribeToSurfaceChanges(IList surfaces)
        {
            if (surfaces == null)
                return;

            foreach (var s in surfaces)
            {
                if (s is LayerVariables elevation)
                    elevation.PropertyChanged += surface_PropertyChanged;
            }
        }

        private void surface_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsActiveRealSurface marks the data dirty; other layer property changes are
            // ignored.
            if (e.PropertyName == nameof(LayerVariables.IsActiveRealSurface))
            {
                SourceSurfaceDirty = true;
                IsDirty = true;
            }
        }

        private void elevationLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsDirty = true;
            SourceSurfaceDirty = true;
            // Old items are detached before new ones are attached. On a Move the same layer is in
            // both lists, so it ends with exactly one subscription.
            unsubscribeToSurfaceChanges(e.OldItems);
            subscribeToSurfaceChanges(e.NewItems);
        }

        private void core_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these five settings invalidate results; any other core property change leaves
            // IsDirty as it is.
            if (e.PropertyName == nameof(AutoDrains.SmoothStrength) ||
                e.PropertyName == nameof(AutoDrains.SurfaceSmoothStrength) ||
                e.PropertyName == nameof(AutoDrains.MinDrainDistance) ||
                e.PropertyName == nameof(AutoDrains.MinDrainArea) ||
                e.PropertyName == nameof(AutoDrains.MinDrainVolumeM3))
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Each exported path becomes a new stop line with the next free number, and the last one
        /// added is left as SelectedStopLine. A null source returns at once and changes nothing.
        /// </summary>
        public int ImportLayer(IExportToLineworkWithUtmInfo sourceLayer, bool simplifySourceLayer = true)
        {
            var ln = 0;

            if (sourceLayer == null)
                return ln;

            var paths = sourceLayer.ExportAsLinework().ToList();

            // At 32 or more paths the user must confirm. Cancelling returns before any stop line
            // is added.
            if (paths.Count >= 32)
            {
                var result = MessageBoxHelper.Show("Loading this many lines will take a long time to process, click OK to confirm.", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);

                if (result != MessageBoxResult.OK)
                    return 0;
            }

            foreach (var path in paths)
            {
                var coordinates = path.Path.Select(p => p.ToPoint()).ToList();
                if (simplifySourceLayer)
                {
                    // Douglas–Peucker reduction at a tolerance of 2 before the points are stored.
                    coordinates = LineSimplifier.DouglasPeuckerReductionMaybeRing(coordinates, 2);
                }

                SelectedStopLine = new Tuple<int, ObservableCollection<Point>>(getNewStopLineName(), coordinates.ToObservable());

                StopLines.Add(SelectedStopLine);
            }

            return ln;

        }

        /// <summary>
        /// Returns one more than the highest number in use and never fills gaps. For {1, 3} it
        /// gives 4, and for no stop lines it gives 1.
        /// </summary>
        public int getNewStopLineName()
        {
            if (StopLines.Count > 0)
            {
                var highestStopLine = StopLines.Max(s => s.Item1);

                return ++highestStopLine;
            }

            return 1;
        }

        public AutoDrains Core { get; private set; }

        public LayerVariables ResultLayer
        {
            get => _resultLayer;
            set => setValue(ref _resultLayer, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers
        {
            get => _overlayLayers;
            set => setValue(ref _overlayLayers, value);
        }

        [XmlIgnore]
        public bool IsDirty
        {
            get => _isDirty;
            set => setValue(ref _isDirty, value);
        }

        public bool SourceSurfaceDirty
        {
            get => _sourceSurfaceDirty;
            set => setValue(ref _sourceSurfaceDirty, value);
        }

        public bool EditCreatedLayer
        {
            get => _editCreatedLayer;
            set => setValue(ref _editCreatedLayer, value);
        }

        [XmlIgnore]
        public bool HasPaths => Paths?.Any() ?? false;

        [XmlIgnore]
        public List<List<Point>> Paths
        {
            get => _paths;
            // HasPaths is derived from Paths, so a change is raised for both.
            set => setValue(ref _paths, value, nameof(Paths), nameof(HasPaths));
        }

        [XmlIgnore]
        public override string MapperId { get => _mapperId ??= MAPPER_ID_PREFIX + Id.ToString(); set => _mapperId = value; }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // This layer produces no thumbnail.
            return null;
        }

        [XmlIgnore]
        public ObservableCollection<Tuple<int, ObservableCollection<Point>>> StopLines
        {
            get { return _stopLines; }
            set { setValue(ref _stopLines, value); }
        }

        [XmlIgnore]
        public Tuple<int, ObservableCollection<Point>> SelectedStopLine
        {
            get { return _selectedStopLine; }
            set { setValue(ref _selectedStopLine, value); }
        }

        ~AutodrainsData()
        {
            // Reached only when Dispose was never called, because Dispose suppresses finalization.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing, so Dispose and the finalizer never detach twice.
            if (_disposed)
                return;

            if (ElevationLayers != null)
            {
                ElevationLayers.CollectionChanged -= elevationLayers_CollectionChanged;
                unsubscribeToSurfaceChanges(ElevationLayers);
            }

            if (Core != null)
            {
                Core.PropertyChanged -= core_PropertyChanged;
            }

            // These are cleared only after the handlers are removed, because detaching needs the
            // references.
            ElevationLayers = null;
            Paths = null;
            Core = null;

            _disposed = true;
        }
    }
}
