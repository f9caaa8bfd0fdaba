/*
 * Exports an OxyPlot WPF chart in three ways: as a bitmap on the clipboard, as SVG text on the
 * clipboard, or as an SVG file chosen through a save dialog. The Try methods wrap the plain export
 * methods. They catch any exception, show it in a message box and record it with telemetry, so
 * callers never see it, and they beep only when the export returns normally. The plain methods
 * throw on failure and play their own sound on success. SVG sizes come from the view's current
 * ActualWidth and ActualHeight, which WPF reports as zero before the view has been laid out.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using OxyPlot;
using OxyPlot.Wpf;
using System.IO;
using System.Text;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using CommonWindows;
using OxyPlot.Axes;
using OxyPlot.Series;
using Brushes = System.Windows.Media.Brushes;
using PlotView = OxyPlot.Wpf.PlotView;
using Point = System.Windows.Point;

namespace ControlGradeDesign.HelperCode
{
    public class OxyPlotHelpers
    {
        /// <summary>
        /// Any failure in the bitmap copy is caught here, so the caller gets no error and can't
        /// tell success from failure by the return.
        /// </summary>
        public static void TryCopyPlotImageWithMessageBox(PlotView plotView)
        {
            try
            {
                CopyOxyPlotToClipboard(plotView);
                Beeper.Beep(470, 200);
            }
            catch (Exception error)
            {
                MessageBoxHelper.Show($"There was an issue with the copy{Environment.NewLine}{Environment.NewLine}{error.Message}", "Problem copying chart to clipboard");
                Telemetry.TrackException(error);
            }
        }

        public static void TryCopyPlotSvgWithMessageBox(PlotView plotView)
        {
            try
            {
                CopyOxyPlotSvgToClipboard(plotView);
                Beeper.Beep(470, 200);
            }
            catch (Exception error)
            {
                MessageBoxHelper.Show($"There was an issue with the SVG copy{Environment.NewLine}{Environment.NewLine}{error.Message}", "Problem copying chart to clipboard");
                Telemetry.TrackException(error);
            }
        }

        /// <summary>
        /// Returns the chosen path after a successful save. Returns null when the dialog is
        /// dismissed or the save throws.
        /// </summary>
        public static string TrySavePlotSvgWithDialogs(PlotView plotView)
        {
            string fileName = null;

            var saveFileDialog = new SaveFileDialog
            {
                Filter = @"SVG | *.svg",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            var result = saveFileDialog.ShowDialog(ActiveWindow.Get);
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel; nothing is written and the open step below is skipped.
            if (result != true) return null;

            try
            {
                SavePlotAsSvg(plotView, saveFileDialog.FileName);
                // fileName is set only after SavePlotAsSvg returns, so a failed export leaves it
                // null for both the open step and the return value.
                fileName = saveFileDialog.FileName;
                Beeper.Beep(470, 200);
            }
            catch (Exception error)
            {
                MessageBoxHelper.Show($"There was an issue with saving the SVG{Environment.NewLine}{Environment.NewLine}{error.Message}", "Problem saving chart to disk");
                Telemetry.TrackException(error);
            }

            DialogBoxHelper.OpenExportedFileOrFolder(fileName, UIHelper.GetLogicalParent<Window>(plotView));
            return fileName;

        }

        /// <summary>
        /// Passing this a PlotView will copy the image to the clipboard.
        /// </summary>
        public static void CopyOxyPlotToClipboard(PlotView plotView)
        {
            // GetTempFileName creates an empty file with a unique name. SaveBitmap then writes the
            // image into it, and the path is handed to the clipboard helper.
            var tempPathAndFileName = System.IO.Path.GetTempFileName();
            plotView.SaveBitmap(tempPathAndFileName);
            ClipboardHelpers.CopyImageFromFile_ThenDeleteFile(tempPathAndFileName);
            Sound.ButtonBeep();
        }

        /// <summary>
        /// Passing this a PlotView will copy the SVG image to the clipboard.
        /// </summary>
        public static void CopyOxyPlotSvgToClipboard(PlotView plotView)
        {
            OxyPlot.SvgExporter exporter = new OxyPlot.SvgExporter
            {
                Width = plotView.ActualWidth,
                Height = plotView.ActualHeight
            };

            string dataObjectSvgString = exporter.ExportToString(plotView.Model);
            // The SVG text is encoded as UTF-8 bytes and put on the clipboard as a stream under
            // the image/svg+xml format, for programs that paste that format.
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(dataObjectSvgString));
            Clipboard.SetData("image/svg+xml", stream);

            Sound.ButtonBeep();
        }

        public static void SavePlotAsSvg(PlotView plotView, string fileName)
        {
            // The extension is forced to .svg whatever the caller passed: chart.png becomes
            // chart.svg, and a name with no extension gains one.
            fileName = System.IO.Path.ChangeExtension(fileName, ".svg");
            var exporter = new OxyPlot.Wpf.SvgExporter
            {
                Width = plotView.ActualWidth,
                Height = plotView.ActualHeight
            };
            exporter.ExportToFile(plotView.Model, fileName);
            Sound.ButtonBeep();
        }
    }
}
