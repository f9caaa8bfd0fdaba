/*
 * A window listing raster layers that lets the user move the selected layer one place forward or
 * backward through two routed commands. The window is its own DataContext, so its bindings resolve
 * to RasterLayers. Each move removes the item and reinserts it at the neighboring index. The
 * matching CanExecute handlers enable a move only when the target index stays inside the list.
 */
using Mapper.Layers;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Mapper
{
    /// <summary>
    /// Interaction logic for WindowLayers.xaml
    /// </summary>
    public partial class WindowLayers : CommonWindows.HelperCode.WindowBase
    {

        /// <summary>
        /// These commands are static so they can be referenced from XAML. The same string serves as
        /// both the text and the name.
        /// </summary>
        public static RoutedUICommand MoveForwardCommand = new RoutedUICommand("MoveForwardCommand",
            "MoveForwardCommand", typeof(WindowLayers));
        public static RoutedUICommand MoveBackwardCommand = new RoutedUICommand("MoveBackwardCommand",
            "MoveBackwardCommand", typeof(WindowLayers));




        /// <summary>
        /// An ObservableCollection notifies bound lists when items are removed or inserted.
        /// </summary>
        public ObservableCollection<LayerBitmap> RasterLayers { get; set; } = new ObservableCollection<LayerBitmap>();

        public WindowLayers()
        {
            InitializeComponent();
            // Setting the window as its own DataContext lets XAML bind directly to RasterLayers.
            this.DataContext = this;
        }


        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void moveForwardCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            int idx = this.listBoxLayers.SelectedIndex;
            // The list box's selected index is used as an index into RasterLayers.
            LayerBitmap lb = RasterLayers[idx];
            

            RasterLayers.RemoveAt(idx);
            // For example, with three items and index 1 selected, the item moves to index 2.
            // CanExecute keeps idx + 1 within range.
            RasterLayers.Insert(idx + 1, lb);

            return;
        }

        private void moveForwardCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when something is selected and it is not the last item.
            if (this.listBoxLayers.SelectedIndex > (-1) && this.listBoxLayers.SelectedIndex < (this.listBoxLayers.Items.Count - 1))
                e.CanExecute = true;
            else
                e.CanExecute = false;
            return;
        }


        private void moveBackwardCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            int idx = this.listBoxLayers.SelectedIndex;
            LayerBitmap lb = RasterLayers[idx];
            
            RasterLayers.RemoveAt(idx);
            // CanExecute excludes index 0, so idx - 1 is never negative.
            RasterLayers.Insert(idx - 1, lb);

            return;
        }


        private void moveBackwardCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when the selection exists and is not already first.
            if (this.listBoxLayers.SelectedIndex > 0)
                e.CanExecute = true;
            else
                e.CanExecute = false;
            return;
        }

    }
}
