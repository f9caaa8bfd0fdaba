/*
 * Dialog of controls for an elevations grid overlay, which it receives as its DataContext, with
 * handlers to close the window and to export the overlay's values to CSV. The export asks for a
 * file name through a save dialog and reports success or failure in a message box.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowElevationsGridControls.xaml
    /// </summary>
    public partial class WindowElevationsGridControls : CommonWindows.HelperCode.WindowBase
    {
        public WindowElevationsGridControls()
        {
            InitializeComponent();
        }
        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
        private void onClickExport(object sender, RoutedEventArgs e)
        {
            exportToCsv();
        }
        /// <summary>
        /// Expects the DataContext to be an ElevationsGridOverlay, as set by the editor that
        /// creates this window.
        /// </summary>
        private void exportToCsv()
        {
            var overlay = DataContext as ElevationsGridOverlay;
            // Setup default file name
            var filename = FileHelpers.MakeValidFileName($"{overlay.DisplayName}.csv");
            var dialog = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = filename,
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, so both a cancel and a null result end the
            // export without writing anything.
            if (dialog.ShowDialog(UIHelper.GetLogicalParent<Window>(this)) != true)
            {
                return;
            }
            try
            {
                // The overlay is exported on its own as a one-item list in point-values mode. Any
                // exception is sent to telemetry and its message is shown to the user instead of
                // propagating.
                LayerVariables.ExportToCsv(dialog.FileName, new List<LayerVariables> { overlay }, CsvExportMode.PointValues, null);
                MessageBox.Show("Export to CSV complete", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show($"Export to CSV has failed: {ex.Message}", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
    }
}
