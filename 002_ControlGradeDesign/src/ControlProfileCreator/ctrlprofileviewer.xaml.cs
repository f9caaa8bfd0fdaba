/*
 * Provides a command that opens a modeless tool window of profile controls for a map control and a
 * list of named raster stores, both supplied through dependency properties. The command can run
 * only while RasterStores holds at least one entry. This control stays disabled while the window
 * is open, and the window's Closed event re-enables it. Setting RasterStores to null closes any
 * window that is still open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CommonWindows.HelperCode;

using MapLib;

using Mapper;

namespace ControlProfileCreator
    {
    /// <summary>
    /// This control opens the profile controls window
    /// for the available raster stores
    /// </summary>
    public partial class ctrlProfileViewer : UserControl
        {
        public static RoutedUICommand CreateProfileCommand = new RoutedUICommand("CreateProfileCommand", "CreateProfileCommand", typeof(ctrlProfileViewer));
        
        /// <summary>
        /// Every change runs OnRasterStoresPropertyChanged, which closes the profile window when
        /// the stores are removed.
        /// </summary>
        public static readonly DependencyProperty RasterStoresProperty =
           DependencyProperty.Register("RasterStores",
           typeof(System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>), typeof(ctrlProfileViewer),
           new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnRasterStoresPropertyChanged)));

        public static readonly DependencyProperty MapControlProperty =
           DependencyProperty.Register("MapControl",
           typeof(MapControl), typeof(ctrlProfileViewer));

        /// <summary>
        /// Becomes the Owner of the profile window, so the window opens centred over it and stays
        /// above it.
        /// </summary>
        public static readonly DependencyProperty ParentWindowProperty =
          DependencyProperty.Register("ParentWindow",
           typeof(Window), typeof(ctrlProfileViewer));


        #region  Constructor
        public ctrlProfileViewer()
            {
            InitializeComponent();
            this.DataContext = this;
            }
        #endregion

        #region Command Handlers

        private void createProfileCommandHandler(object sender, ExecutedRoutedEventArgs e)
            {
            // Repeats the CanExecute condition, so a null or empty list never opens the window.
            if (RasterStores != null && RasterStores.Count > 0)
                {
                openProfileControls();
                }
            }
        private void createProfileCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
            {
            e.CanExecute = RasterStores != null && RasterStores.Count > 0;
            }
        #endregion

        #region Public Properties

        public System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>> RasterStores
            {
            get { return (System.Collections.ObjectModel.ObservableCollection<Tuple<string, MapLib.RasterStore>>)GetValue(RasterStoresProperty); }
            set { SetValue(RasterStoresProperty, value); }
            }


        public static void OnRasterStoresPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            if (e.NewValue != null)
                {
                System.Console.WriteLine("ddd");
                }
            else // Close window if open
                {
                // A null RasterStores closes the window opened by openProfileControls; its Closed
                // event then re-enables this control through windowProfileControls_Closed.
                if (((ctrlProfileViewer)d)._windowProfileControls != null)
                    {
                    ((ctrlProfileViewer)d)._windowProfileControls.Close();
                    }
                }
            }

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

        #endregion Public Properties

        #region  Private Methods
        /// <summary>
        /// Holds the most recently opened profile window and stays null until the command first
        /// runs.
        /// </summary>
        WindowProfileControls _windowProfileControls;

        private void openProfileControls()
            {
            // The window receives the MapControl and RasterStores values current at the moment of
            // opening.
            _windowProfileControls = new WindowProfileControls(MapControl, RasterStores)
                {
                Owner = this.ParentWindow,
                ShowInTaskbar = true,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

            _windowProfileControls.Closed += windowProfileControls_Closed;
            // The control is disabled before Show, which returns at once because the window is
            // modeless. windowProfileControls_Closed later reverses this.
            this.IsEnabled = false;
            _windowProfileControls.Show();

            }

        private void windowProfileControls_Closed(object sender, EventArgs e)
            {
            // Unsubscribing drops the event link from the closed window back to this control.
            _windowProfileControls.Closed -= windowProfileControls_Closed;
            this.IsEnabled = true;
            }
        #endregion Private Handlers 

        }
    }
