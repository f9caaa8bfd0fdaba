/*
 * Lets the user toggle a wetting front overlay on the map. The first command run opens a tool
 * window seeded with the elevation range of the first raster store, and the next run removes the
 * overlay. The tool window raises CreateWettingFront with an elevation. That starts a
 * BackgroundWorker which marks every non-null cell at or below the elevation, then on completion
 * draws the mask as a map layer and reports the submerged area back to the window. SurfaceExists
 * decides what the command does, and it changes only after a layer has been added or deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using Mapper;
using MapLib;
using System.ComponentModel;
using System.Windows.Input;
using CommonLib.HelperCode;
using System.Threading.Tasks;
using System.Threading;

namespace ControlWettingFront
{
    /// <summary>
    /// Interaction logic for ctrlWettingFront.xaml
    /// </summary>    
    public partial class ctrlWettingFront
    {
        #region Constructor/Destructor

        public ctrlWettingFront()
        {
            InitializeComponent();
            Loaded += ctrlWettingFront_Loaded;
        }
        #endregion

        #region Event Handlers
        private void ctrlWettingFront_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching first means the handler runs only on the first Loaded, even if the control
            // is unloaded and loaded again.
            Loaded -= ctrlWettingFront_Loaded;
            // The control is its own binding source, so bindings in its markup resolve against its
            // dependency properties.
            DataContext = this;
        }
        /// <summary>
        /// The window can raise this several times while it stays open, and each call replaces the
        /// previous overlay layer.
        /// </summary>
        private void windowWettingFrontControls_CreateWettingFront(object sender, double elevation)
        {
            createWettingFront(elevation);
        }
        /// <summary>
        /// Re-enables the button that was disabled while the window was open, and detaches both
        /// handlers so the closed window no longer calls into this control.
        /// </summary>
        void windowWettingFrontControls_Closed(object sender, EventArgs e)
        {
            buttonLandscapeChange.IsEnabled = true;
            _windowWettingFrontControls.Closed -= windowWettingFrontControls_Closed;
            _windowWettingFrontControls.CreateWettingFront -= windowWettingFrontControls_CreateWettingFront;
        }
        /// <summary>
        /// The command is a toggle driven by SurfaceExists: with an overlay on the map it deletes
        /// the layer and clears the flag, otherwise it opens the tool window to pick an elevation.
        /// </summary>
        private void createWettingFrontCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (SurfaceExists)
            {
                MapControl.DeleteRasterLayer(_wettingFrontLayerName);
                SurfaceExists = false;
            }
            else
            {
                openWettingFrontControlsWindow();
            }
        }
        private void createWettingFrontCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Deleting is allowed whenever an overlay exists, but creating needs at least one
            // raster store because openWettingFrontControlsWindow reads RasterStores[0]. Example:
            // RasterStores null and SurfaceExists false gives false.
            e.CanExecute = SurfaceExists || (RasterStores != null && RasterStores.Count > 0);
        }
        #endregion

        #region Properties
        public MapControl MapControl
        {
            get { return (MapControl)GetValue(MapControlProperty); }
            set { SetValue(MapControlProperty, value); }
        }
        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }
        /// <summary>
        /// Gets or sets the source surfaces with their names.
        /// </summary>
        /// <value>
        /// The raster stores.
        /// </value>
        public ObservableCollection<Tuple<string, RasterStore>> RasterStores
        {
            get { return (ObservableCollection<Tuple<string, RasterStore>>)GetValue(RasterStoresProperty); }
            set { SetValue(RasterStoresProperty, value); }
        }
        /// <summary>
        /// Registered without metadata, so these two properties default to null and have no change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(MapControl), typeof(ctrlWettingFront));
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlWettingFront));
        // Using a DependencyProperty as the backing store for RasterStores.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register("RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(null, OnSurfaceRasterStorePropertyChanged));
        /// <summary>
        /// Handles the SurfaceRasterStorePropertyChanged event of the d control.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        public static void OnSurfaceRasterStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ctrlWettingFront).rasterStoresChanged();
        }
        /// <summary>
        /// Gets or sets the surface layer name.
        /// </summary>
        /// <value>
        /// The surface layer name.
        /// </value>
        public string SurfaceLayerName
        {
            get { return (string)GetValue(SurfaceLayerNameProperty); }
            set { SetValue(SurfaceLayerNameProperty, value); }
        }
        /// <summary>
        /// Gets or sets whether the wetting front surface exists.
        /// </summary>
        /// <value>
        /// True if the surface exists.
        /// </value>
        public bool SurfaceExists
        {
            get { return (bool)GetValue(SurfaceExistsProperty); }
            set { SetValue(SurfaceExistsProperty, value); }
        }
        public double SurfaceOpacity
        {
            get { return (double)GetValue(SurfaceOpacityProperty); }
            set { SetValue(SurfaceOpacityProperty, value); }
        }
        /// <summary>
        /// Handles the SurfaceOpacityPropertyChanged event of the d control.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        public static void OnSurfaceOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ctrlWettingFront).setOverlayOpacity();
        }
        /// <summary>
        /// The metadata default is one BusyStatus instance created at registration, so every
        /// control that never assigns its own shares that object and its indicator state.
        /// </summary>
        public BusyStatus BusyIndicationStatus
        {
            get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
            set { SetValue(BusyIndicationStatusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Status.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(new BusyStatus(), OnBusyIndicationStatusPropertyChanged));

        public static void OnBusyIndicationStatusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Methods
        private void openWettingFrontControlsWindow()
        {
            // The window's elevation range comes only from the Z statistics of the first raster
            // store, and CanExecute ensures that entry exists.
            _windowWettingFrontControls = new WindowWettingFrontControls(RasterStores[0].Item2.ZStatistics.Minimum, RasterStores[0].Item2.ZStatistics.Maximum)
            {
                Owner = UIHelper.TryFindParent<Window>(this),
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _windowWettingFrontControls.Closed += windowWettingFrontControls_Closed;
            _windowWettingFrontControls.CreateWettingFront += windowWettingFrontControls_CreateWettingFront;

            // The button stays disabled until windowWettingFrontControls_Closed re-enables it.
            buttonLandscapeChange.IsEnabled = false;
            // Show is modeless, so the map stays usable and the same window can request several
            // elevations.
            _windowWettingFrontControls.Show();
        }
        /// <summary>
        /// Calculate the submerged area based on target Wetting Front (elevation).
        /// </summary>
        /// <param name="elevation">The Wetting Front elevation.</param>
        private void createWettingFront(double elevation)
        {
            // make a copy so we don't muck with the collection
            RasterStore surface = RasterStores[0].Item2.Clone();

            // The cell scan runs off the UI thread, while RunWorkerCompleted and ProgressChanged
            // are raised on the thread that called RunWorkerAsync, which is where the map and busy
            // indicator are updated.
            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            worker.DoWork += (s, args) =>
            {
                int progress = 0;
                int submergedPixels = 0;

                int columnCount = surface.ColumnCount;
                int rowCount = surface.RowCount;
                double nullValue = surface.NullValue;
                double[,] grid = surface.GetGrid();
                // Every cell starts at 255 and submerged cells become 1, so null cells and cells
                // above the elevation end up with the same value 255.
                double[,] gridNew = GridHelpers.InitializeGridWithValue<double>(columnCount, rowCount, 255);

                // Columns are split across threads. Each iteration writes only its own column of
                // gridNew and counts locally, and Interlocked.Add merges the count once per
                // column.
                Parallel.For(0, columnCount, x =>
                {
                    int submergedPixels_ = 0;
                    for (int y = 0; y < rowCount; y++)
                    {
                        // Null cells are skipped, and the test is inclusive. Example: with
                        // elevation 12.0, cells 11.8, 12.0 and 12.4 mark only the first two.
                        if (grid[x, y] != nullValue && grid[x, y] <= elevation)
                        {
                            gridNew[x, y] = 1;
                            submergedPixels_++;
                        }
                    }
                    Interlocked.Add(ref submergedPixels, submergedPixels_);

                    // Report progress percentage
                    if (((100 * x) / columnCount) > progress)
                    {
                        // Integer division floors the percentage: with 400 columns and x = 10, the
                        // test gives 1000/400 = 2 > 0 and progress becomes 10000/400/10 = 2. A
                        // report is sent only when the percentage rises above the stored value.
                        progress = (1000 * x) / columnCount / 10;
                        worker.ReportProgress(progress, "Calculating submerged region...");
                    }
                });

                // The clone becomes a float grid holding the mask, and its colour tables are reset
                // so it renders with the grey-scale continuous table.
                surface.RasterDataType = RasterDataTypes.GridFloat;
                surface.SetGrid(gridNew);
                surface.ColorTableList = null;
                surface.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();
                // Area is the cell count times the area of one cell, e.g. 1,500 submerged cells of
                // 0.25 each give 375.
                double submergedArea = submergedPixels * surface.CellArea;
                args.Result = new Tuple<double, RasterStore>(submergedArea, surface);
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                Tuple<double, RasterStore> data = args.Result as Tuple<double, RasterStore>;

                // Deleting the old layer first makes each new elevation replace the overlay under
                // the same name.
                MapControl.DeleteRasterLayer(_wettingFrontLayerName);

                var ras = data.Item2;
                // The colour tables are set again on the result before the bitmap is rendered with
                // hill shading.
                ras.ColorTableList = null;
                ras.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();
                MapControl.AddRasterData(_wettingFrontLayerName, ras.Envelope, ras.CreateBitmapUsingContinuousColors(useHillShade: true));

                // Opacity can only be applied once the layer exists, since setOverlayOpacity
                // addresses it by name. Setting SurfaceExists then switches the command to its
                // delete action.
                setOverlayOpacity();
                SurfaceExists = true;

                // update summary information window
                _windowWettingFrontControls.SubmergedArea = data.Item1;

                // Hiding the indicator last keeps it visible until the layer, opacity and area
                // have all been updated.
                BusyIndicationStatus.ShowBusyIndicator = false;
            };

            worker.ProgressChanged += (s, args) =>
            {
                // The text is reassigned only when it differs, while the progress value is updated
                // on every report.
                string message = args.UserState.ToString();
                if (BusyIndicationStatus.BusyIndicatorText != message)
                    BusyIndicationStatus.BusyIndicatorText = message;
                BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
            };

            // The indicator is shown before RunWorkerAsync, so it is visible from the start of the
            // calculation.
            BusyIndicationStatus.BusyIndicatorText = "Creating WettingFront...";
            BusyIndicationStatus.ShowBusyIndicator = true;
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Update opacity of Overlay.
        /// </summary>
        private void setOverlayOpacity()
        {
            // Called both when SurfaceOpacity changes and after a new layer is drawn, and it
            // targets the layer by its fixed name.
            MapControl.SetLayerOpacity(_wettingFrontLayerName, SurfaceOpacity);
        }
        /// <summary>
        /// Update the RasterStore.
        /// </summary>
        private void rasterStoresChanged()
        {
            // Only a null collection is handled here: SurfaceExists is cleared and an open tool
            // window is closed, and that window's Closed handler re-enables the button. Replacing
            // the collection with another non-null one changes nothing.
            if (RasterStores == null)
            {
                SurfaceExists = false;

                // make sure to close the wetting front controls window
                if (_windowWettingFrontControls != null && _windowWettingFrontControls.IsLoaded == true)
                    _windowWettingFrontControls.Close();
            }
        }

        /// <summary>
        /// Groups points by key in ascending key order, creating a queue the first time a key
        /// appears. Points sharing a key come back out in insertion order.
        /// </summary>
        private void sdInsert(SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
                sd.Add(key, new Queue<Point<int>>());
            sd[key].Enqueue(point);
        }
        #endregion

        #region Commands
        /// <summary>
        /// A single static command instance is shared by every ctrlWettingFront, so WPF command
        /// routing decides which control handles it.
        /// </summary>
        public static RoutedUICommand CreateWettingFrontCommand = new RoutedUICommand("CreateWettingFrontCommand", "CreateWettingFrontCommand", typeof(ctrlWettingFront));
        #endregion

        #region Members

        // Using a DependencyProperty as the backing store for SurfaceLayerName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SurfaceLayerNameProperty = DependencyProperty.Register("SurfaceLayerName", typeof(string), typeof(ctrlWettingFront), new UIPropertyMetadata(string.Empty));
        // Using a DependencyProperty as the backing store for SurfaceExists.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SurfaceExistsProperty = DependencyProperty.Register("SurfaceExists", typeof(bool), typeof(ctrlWettingFront), new UIPropertyMetadata(false));
        // Using a DependencyProperty as the backing store for SurfaceOpacity.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SurfaceOpacityProperty = DependencyProperty.Register("SurfaceOpacity", typeof(double), typeof(ctrlWettingFront), new FrameworkPropertyMetadata(0.9, OnSurfaceOpacityPropertyChanged));
        /// <summary>
        /// One fixed name is used for adding, deleting and setting opacity, so each new calculation
        /// replaces the previous layer.
        /// </summary>
        private readonly string _wettingFrontLayerName = "Wetting Front Layer";
        /// <summary>
        /// Holds the last window opened and stays assigned after it closes, which is why
        /// rasterStoresChanged also checks IsLoaded.
        /// </summary>
        private WindowWettingFrontControls _windowWettingFrontControls;
        #endregion
    }
}
