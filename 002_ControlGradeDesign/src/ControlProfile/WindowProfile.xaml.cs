/*
 * Code-behind for a profile window that shows two OxyPlot charts, absolute and slope, for a
 * ProfileData object and hands most of the work to that object's ProfileEditor. Tab and selection
 * changes redraw the profile, closing the window clears the editor, and buttons export the profile
 * to CSV or copy either chart to the clipboard as a bitmap.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using Microsoft.Win32;
using Newtonsoft.Json;
using OxyPlot;

namespace ControlProfile
{
    public partial class WindowProfile : WindowBase
    {
        public static readonly DependencyProperty LayersProperty = DependencyProperty.Register("ProfileData", typeof(LayerVariables), typeof(WindowProfile));

        /// <summary>
        /// Evaluated on every access, so it always reflects the current Data.Editor; the as-cast
        /// yields null when Editor is not a ProfileEditor.
        /// </summary>
        ProfileEditor _editor => Data.Editor as ProfileEditor;

        public ProfileData Data
        {
            get => (ProfileData)GetValue(LayersProperty);
            set => SetValue(LayersProperty, value);
        }

        public WindowProfile()
        {
            InitializeComponent();

            // DataContext is assigned on Loaded rather than in the constructor, so a Data value
            // set after construction is the one that gets bound.
            Loaded += (s, e) =>
            {
                grid.DataContext = Data;
                // Export is enabled only when the integer value of CanExport is exactly 255; any
                // other value disables the button.
                buttonExportToCsv.IsEnabled = (int)ControlGradeDesign.ctrlGradeDesign.Instance.Permissions.CanExport == (255);
            };

            Closed += onClosed;
        }

        private void onTabSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            _editor.UpdateProfile();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        private void onClickExport(object sender, RoutedEventArgs args)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            if (saveFileDialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // A false result means the editor had nothing to write, which is reported as a
                // notice rather than as an error.
                if (!_editor.ExportToCsv(saveFileDialog.FileName))
                {
                    System.Windows.MessageBox.Show("No data to export.", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex) when (ex is IOException or DirectoryNotFoundException or UnauthorizedAccessException)
            {
                // File-access failures are only shown to the user; all other exceptions are also
                // sent to telemetry before being shown.
                System.Windows.MessageBox.Show("Export to CSV has failed due to a file access error ($" + ex.Message + ")", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex);
                System.Windows.MessageBox.Show("Export to CSV has failed: " + ex.Message, "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void buttonChartAbsoluteCapture_Click(object sender, RoutedEventArgs e)
        {
            CopyOxyPlotToClipboard(chartAbsolute);
        }

        private void buttonChartSlopeCapture_Click(object sender, RoutedEventArgs e)
        {
            CopyOxyPlotToClipboard(chartSlope);
        }

        public static void CopyOxyPlotToClipboard(OxyPlot.Wpf.PlotView plotView)
        {
            try
            {
                // GetTempFileName creates an empty temporary file whose path SaveBitmap then fills
                // with the chart image; the helper copies that image to the clipboard and, per its
                // name, deletes the file afterwards.
                var filePath = System.IO.Path.GetTempFileName();
                plotView.SaveBitmap(filePath);
                ClipboardHelpers.CopyImageFromFile_ThenDeleteFile(filePath);
                Sound.ButtonBeep();
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show("There was an issue with the copy" + Environment.NewLine + Environment.NewLine + exception.Message, "Problem copying chart to clipboard");
                Telemetry.TrackException(exception);
            }
        }

        private void redrawPlotEvent(object sender, SelectionChangedEventArgs e)
        {
            _editor.UpdateProfile();
        }
    }
}
