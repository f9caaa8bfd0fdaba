/*
 * Provides a WPF control that grows or shrinks a set of named rasters by one shared distance. A
 * parent binds its dependency properties, and the control makes itself its own DataContext so its
 * XAML binds straight to them. A confirmed button click runs the expansion. The expansion writes
 * each changed raster back into RasterStores through the indexer, so anything bound to that
 * collection gets a change notification.
 */
using System;
using System.Windows;

namespace ControlDepressionsBreach
{
    public partial class CtrlDepressionsBreach
    {
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(CtrlDepressionsBreach));
        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(Mapper.MapControl), typeof(CtrlDepressionsBreach));
        /// <summary>
        /// Defaults to 10. A positive value grows every raster, a negative one nulls cells near
        /// each raster's edges, and zero makes the expansion do nothing.
        /// </summary>
        public static readonly DependencyProperty ExpansionDistanceProperty = DependencyProperty.Register("ExpansionDistance", typeof(double), typeof(CtrlDepressionsBreach), new UIPropertyMetadata(10D));
        /// <summary>
        /// Registered with a change callback, so assigning a new collection to the property passes
        /// through OnRasterStoresPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register("RasterStores", typeof(System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>), typeof(CtrlDepressionsBreach), new FrameworkPropertyMetadata(null, OnRasterStoresPropertyChanged));

        public CtrlDepressionsBreach()
        {
            InitializeComponent();
            // Pointing DataContext at the control itself lets the XAML bind to ExpansionDistance
            // and RasterStores directly. Any DataContext the control would inherit from its parent
            // is overridden.
            DataContext = this;
        }

        private void buttonDepressionsBreach_Click(object sender, RoutedEventArgs e)
        {
            // The rasters are changed in place with no undo, so the expansion only runs after the
            // user answers Yes.
            if (MessageBox.Show("This expansion or contraction is non-reversible, do you want to proceed?", "Caution", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                expandAllLayers();
            }
        }

        public Window ParentWindow
        {
            get => (Window)GetValue(ParentWindowProperty);
            set => SetValue(ParentWindowProperty, value);
        }

        public Mapper.MapControl MapControl
        {
            get => (Mapper.MapControl)GetValue(MapControlProperty);
            set => SetValue(MapControlProperty, value);
        }

        public double ExpansionDistance
        {
            get => (double)GetValue(ExpansionDistanceProperty);
            set => SetValue(ExpansionDistanceProperty, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>> RasterStores
        {
            get => (System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>)GetValue(RasterStoresProperty);
            set => SetValue(RasterStoresProperty, value);
        }

        public static void OnRasterStoresPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>? collection = e.NewValue as System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>;
        }

        private void expandAllLayers()
        {
            // A null or empty collection, or a distance of exactly zero, leaves every raster
            // untouched.
            if (RasterStores != null && RasterStores.Count > 0 && ExpansionDistance != 0D)
            {
                // Every raster is padded to one common rectangle: the union of all envelopes,
                // inflated by the distance on each side. With distance 10, a 100 by 50 union
                // becomes 120 by 70.
                System.Windows.Rect unionRect = CommonLib.HelperCode.RectExtensions.Union(System.Linq.Enumerable.Select(RasterStores, (System.Func<Tuple<string, MapLib.RasterStore>, System.Windows.Rect>)((R) => R.Item2.Envelope)));
                unionRect.Inflate(ExpansionDistance, ExpansionDistance);
                for (int i = 0; i < RasterStores.Count; i++)
                {
                    MapLib.RasterStore rasterStore = RasterStores[i].Item2;
                    // Growing pads the raster out to the shared rectangle and then fills its null
                    // cells from the nearest edge value. The distance is passed in cells, so 10
                    // with a cell width of 2 gives 5.
                    if (ExpansionDistance > 0)
                    {
                        MapLib.RasterStore result = (MapLib.RasterStore)MapLib.RasterMorphs.GetPaddedSurface<MapLib.RasterStore>(rasterStore, unionRect);
                        result.SetGrid(MapLib.GridHelpers.SetNullValuesToNearestEdgeValue(result.GetGrid(), result.NullValue, ExpansionDistance / result.CellWidth));
                        // Assigning through the indexer replaces the tuple, which raises a Replace
                        // change on the ObservableCollection.
                        RasterStores[i] = Tuple.Create(RasterStores[i].Item1, result);
                    }
                    else
                    {
                        // Shrinking keeps the raster's extent and nulls cells near its edge, using
                        // the negated distance converted to cells; the union rectangle is not used
                        // here.
                        rasterStore.SetGrid(MapLib.GridHelpers.SetValuesToNullNearEdge(rasterStore.GetGrid(), rasterStore.NullValue, -1 * ExpansionDistance / rasterStore.CellWidth));
                        // The same raster object is reassigned so the collection still raises a
                        // change notification after its grid was replaced.
                        RasterStores[i] = Tuple.Create(RasterStores[i].Item1, rasterStore);
                    }
                }
            }
        }
    }
}
