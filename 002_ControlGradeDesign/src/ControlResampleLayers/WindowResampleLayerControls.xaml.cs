/*
 * Code-behind for the resample dialog. Its DataContext is a ResampleLayerData whose Editor is the
 * ResampleLayerEditor that does the work. On load it preselects a pixel size based on the finest
 * existing layer. Apply calls Calculate, and closing cancels any run before the editor is cleared
 * and the busy indicator is hidden.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;

namespace ControlResampleLayers
{
    /// <summary>
    /// Interaction logic for WindowResampleLayerControls.xaml
    /// </summary>
    public partial class WindowResampleLayerControls:WindowBase
    {
        public WindowResampleLayerControls()
        {
            InitializeComponent();
            Loaded += windowResampleLayerControls_Loaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private void windowResampleLayerControls_Loaded(object sender,RoutedEventArgs e)
        {
            var layers = _data?.ProjVars?.ElevationLayers?.OfType<ElevationLayerVariables>().ToList();
            if (layers != null && layers.Any())
            {
                var pixelSizes = layers.Select(l => l.GridLayer.PixelSize);
                // Starts from the smallest pixel size among the layers and passes it through
                // GridHelpers to get an acceptable cell size.
                var pixelSize = GridHelpers.GetNearestAcceptableGridCellSize(pixelSizes.Min(), true);

                // If no option's Item1 equals that size, the current selection is kept.
                _data.SelectedPixelSize = _data.SurfacingPixelSizeOptions.FirstOrDefault(p => p.Item1 == pixelSize) ?? _data.SelectedPixelSize;
            }
        }

        private ResampleLayerData? _data => DataContext as ResampleLayerData;

        private ResampleLayerEditor _editor=> _data.Editor as ResampleLayerEditor;
        private void onClickApply(object sender,RoutedEventArgs args)
        {
            _editor.Calculate();

        }


        private void onClickClose(object sender,RoutedEventArgs args)
        {
            Close();
        }


        private void onClickCancel(object sender,RoutedEventArgs args)
        {
            this.Close();
        }


        private void onClosing(object sender,CancelEventArgs args)
        {
            // This also fires when the editor closes the window after a successful run. By then
            // _worker is already null, so the cancel does nothing.
            _editor.OnClosing();
        }


        private void onClosed(object sender,EventArgs args)
        {
            _editor.Clear();
            _data.BusyStatus.ShowBusyIndicator = false;
        }

        private void comboBoxSelectedPixelSize_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            // The items are Tuple<double, string>, and any other item type sets null.
            _data.SelectedPixelSize = comboBoxSelectedPixelSize.SelectedItem as Tuple<double, string>;
        }
    }
}
