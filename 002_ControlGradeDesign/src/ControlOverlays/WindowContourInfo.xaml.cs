/*
 * Shows the statistics of a contour bank taken from a ContourBankData set as the DataContext. It
 * builds those statistics into one text report, which it copies to the clipboard or writes to a
 * file chosen by the user. Its buttons also apply a design preview through the bank's editor and
 * open the hydraulic settings dialog. Each action records telemetry, and closing records how long
 * the window stayed open.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib;
using System;
using System.IO;
using System.Text;
using System.Windows;


namespace ControlOverlays
{
    public partial class WindowContourInfo : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// Set when the window is constructed; the Closed handler subtracts it from the current
        /// time to report how long the window was open.
        /// </summary>
        private DateTime _opened = DateTime.UtcNow;

        public WindowContourInfo()
        {
            InitializeComponent();
            Closed += windowContourInfo_Closed;
        }

        private void windowContourInfo_Closed(object sender, EventArgs e)
        {
            Telemetry.Obsolete_TrackFeature("Contour", "Close", "Stats", "Stats", DateTime.UtcNow - _opened);
        }

        /// <summary>
        /// Returns null when DataContext is not a ContourBankData. The handlers and combinedDataSet
        /// dereference it without checking, so the DataContext must be set before they run.
        /// </summary>
        private ContourBankData _data
        {
            get
            {
                return DataContext as ContourBankData;
            }
        }

        /// <summary>
        /// Builds the report shared by the clipboard and file exports. Generated points always come
        /// first and interpolated points always come last. The cut/fill, water and section blocks
        /// appear only when their text is not null or whitespace. The text of each block comes from
        /// Stats as it is; this method adds only headings and blank lines.
        /// </summary>
        private string combinedDataSet()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Generated Points");
            sb.AppendLine("################");
            sb.AppendLine();

            sb.AppendLine(_data.Stats.ControlPointText);
            sb.AppendLine();

            // The cut/fill block ends with two blank lines, while the other optional blocks end
            // with one.
            if(!string.IsNullOrWhiteSpace(_data.Stats.CutFillText))
            {
                sb.AppendLine("Cut/Fill Stats");
                sb.AppendLine("##############");
                sb.AppendLine();

                sb.AppendLine(_data.Stats.CutFillText);
                sb.AppendLine();
                sb.AppendLine();
            }


            if(!string.IsNullOrWhiteSpace(_data.Stats.WaterText))
            {
                sb.AppendLine("Water Flow Details");
                sb.AppendLine("##################");
                sb.AppendLine();
                sb.AppendLine(_data.Stats.WaterText);
                sb.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(_data.Stats.SectionShapesText))
            {
                sb.AppendLine("Section Details");
                sb.AppendLine("###############");
                sb.AppendLine();
                sb.AppendLine(_data.Stats.SectionShapesText);
                sb.AppendLine();
            }

            sb.AppendLine("Interpolated Points");
            sb.AppendLine("###################");
            sb.AppendLine();
            sb.AppendLine(_data.Stats.InterpolatedPointText);

            return sb.ToString();
        }

        /// <summary>
        /// Turns a stop reason into a short label; for example, Repeated gives "Loop". NotStopped,
        /// NormalFinish, NoGridData and any value not listed all fall through to "-".
        /// </summary>
        public static string StopReasonToAbbrev(ContourStopReason stopReason)
        {
            switch (stopReason)
            {
                case ContourStopReason.NotStopped:
                    break;
                case ContourStopReason.Edge:
                    return "Edge";
                case ContourStopReason.Flat:
                    return "Flat";
                case ContourStopReason.Repeated:
                    return "Loop";
                case ContourStopReason.CrossedLines:
                    return "Line";
                case ContourStopReason.HitBoundary:
                    return "Hit";
                case ContourStopReason.NormalFinish:
                    break;
                case ContourStopReason.NoGridData:
                    break;
                default:
                    break;
            }

            return "-";
        }

        private void buttonCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.Obsolete_TrackFeature("Contour", "Clipboard", "Text", "Stats", "Units", _data.Stats.ShowUnits.ToString(), "UseTabs", _data.Stats.UseTabDelimiter.ToString());
            
            Clipboard.SetDataObject(combinedDataSet());
            Beeper.Beep(800, 200);
        }

        private void buttonSaveToDisk_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            // With IncludeHydraulics true, the suggested name is "Contour stats and water export".
            dialog.FileName = "Contour stats" + (_data.Stats.IncludeHydraulics ? " and water" : "") + " export";
            dialog.Filter = "CSV files (*.csv)|*.csv|TSV files (*.tsv)|*.tsv|All files (*.*)|*.*";
            dialog.AddExtension = true;
            // FilterIndex is 1-based: 1 selects CSV and 2 selects TSV, so the dialog opens on the
            // format that matches the current delimiter setting.
            dialog.FilterIndex = _data.Stats.UseTabDelimiter ? 2 : 1;
            dialog.RestoreDirectory = true;
            dialog.OverwritePrompt = true;

            var result = dialog.ShowDialog(UIHelper.GetLogicalParent<Window>(this));
            if(result == true)
            {
                // The filter the user picked is stored back into UseTabDelimiter before the text
                // is built. Picking "All files" (index 3) keeps the previous setting.
                if (dialog.FilterIndex != 3) // All files
                    _data.Stats.UseTabDelimiter = dialog.FilterIndex == 2; // Default CSV


                File.WriteAllText(dialog.FileName, combinedDataSet());
                Beeper.Beep(800, 200);
                Telemetry.Obsolete_TrackFeature("Contour", "Save", "Text", "Stats", "Choice", "OK", "Units", _data.Stats.ShowUnits.ToString(), "UseTabs", _data.Stats.UseTabDelimiter.ToString());
            }
            else
            {              
                Telemetry.Obsolete_TrackFeature("Contour", "Save", "Text", "Stats", "Choice", "Cancel", "Units", _data.Stats.ShowUnits.ToString(), "UseTabs", _data.Stats.UseTabDelimiter.ToString());
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared only on this path; closing the window by other means runs only
            // windowContourInfo_Closed, which does not touch it.
            _data.StatsWindowOpen = false;
            Close();
        }

        /// <summary>
        /// Does nothing unless the Editor is a ContourBankEditor. The telemetry call runs only
        /// after the awaited design apply has finished.
        /// </summary>
        private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
        {
            if (_data.Editor is ContourBankEditor editor)
            {
                await editor.ApplyContourDesignAsync(true);

                Telemetry.Obsolete_TrackFeature("Contour", "Preview", "Design", "Stats");
            }
        }

        private void buttonEnableWater_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.Obsolete_TrackFeature("Contour", "Open", "Water", "Stats");

            var window = new WindowHydraulicSettings(this, _data);
            var result = window.ShowDialog();
            if (result == true)
            {
                // A null choice leaves HydraulicsEnabled unchanged, even when the dialog returns
                // true.
                if (window.EnableDisableChoice is bool enabled)
                    _data.HydraulicsEnabled = enabled;
            }
        }


    }
}
