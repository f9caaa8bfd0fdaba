/*
 * Code-behind for the depressions window, which works on the DepressionsData held in the Data
 * dependency property and on the DepressionsEditor reached through Data.Editor. Window events are
 * forwarded to the editor: Loaded runs its Update, Closing calls its OnClosing, and Closed
 * detaches the fill plot model and then clears the editor. When closed through onClose, the window
 * may first turn the result raster into a new design elevation layer. Other handlers copy or save
 * the two plots, clear the depression picker when its tab is left, copy the chosen depression's
 * stats, and make a polygon from the selection.
 */
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlDepressions
{
    /// <summary>
    /// Interaction logic for WindowDepressions.xaml
    /// </summary>
    public partial class WindowDepressions : CommonWindows.HelperCode.WindowBase
    {
        public DepressionsData Data
        {
            get { return (DepressionsData)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for DataProperty.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(DepressionsData), typeof(WindowDepressions), new PropertyMetadata(null));

        /// <summary>
        /// Resolved from Data on every access, so Data must be set before any handler that uses it
        /// runs. If Data.Editor is not a DepressionsEditor, the as cast gives null.
        /// </summary>
        DepressionsEditor _editor { get { return Data.Editor as DepressionsEditor; } }

        public WindowDepressions()
        {
            InitializeComponent();
            this.Loaded += onLoaded;
            this.Closing += onClosing;
            this.Closed += onClosed;
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        /// <summary>
        /// There are three outcomes. With OutputSurfaceLayer off, the window just closes. With zero
        /// depression area, it shows a message and creates no layer. Otherwise it builds a layer
        /// from ResultRasterStore when that store exists. If the area is nonzero but the store is
        /// null, it also just closes.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            if (!Data.OutputSurfaceLayer) { Close(); return; }

            if (Data.DepressionAreaM2 == 0)
            {
                string msg = "No depressions found, so skipping layer creation.";
                // The hint is added only when filtering is on and the minimum depth is positive.
                // For example, a minimum depth of 0.5 with filtering enabled shows both lines of
                // text.
                if (Data.FilterDepressions && Data.MinDepressionsDepth > 0) { msg = msg + "\nTry decreasing your minimum depression depth next time."; }
                MessageBox.Show(this, msg, "Not creating output layer", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if(Data.ResultRasterStore != null)
            {
                var r = Data.ResultRasterStore;
                var ed = new ElevationLayerVariables() { DataUnits = "METERS" };
                // The grid layer's origin comes from the envelope's X and Y, and its pixel size
                // comes from the raster's cell width. UTM zone, hemisphere and null value are
                // copied over, so the new layer lines up with the analysed raster.
                ed.GridLayer = new MapLib.SerializableGridLayer() { Grid = r.GetGrid(), UtmNS = r.UTMNS, UtmZone = r.UTMZone, Origin = new Point(r.Envelope.X, r.Envelope.Y), PixelSize = r.CellWidth, NullValue = r.NullValue };
                ed.DisplayName = "Depressions";
                ed.SurfaceType = SurfaceType.DepressionFill;
                ed.SourceColorTableList = r.ColorTableList;
                ed.SourceContinuousColorTable = r.ContinuousColorTable;
                ed.ElevationBitmap = Data.ResultBitmap;
                // The new layer and the editor's map control are handed to the
                // LayerAddDesignElevation command. The other tuple items are passed as null, 0,
                // true and null.
                LayerAddDesignElevation.Execute(Tuple.Create(ed, (ElevationLayerVariables)null, 0, true, (MapLib.SerializableGridLayer)null), _editor.MapControl);
            }
            Close();
        }

        /// <summary>
        /// Update.
        /// </summary>
        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onClosed(object sender, EventArgs args)
        {
            // The plot model is detached before the editor is cleared.
            depressionFillPlot.Model = null;
            _editor.Clear();
        }

        /// <summary>
        /// Clear the depression picker when not on its tab.
        /// </summary>
        private void tabControlDepressions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selecting the choose-depression tab itself returns early, so the picker survives
            // switching onto it.
            if (tabItemChooseDepression.IsVisible && tabItemChooseDepression.IsEnabled && e.AddedItems.Contains(tabItemChooseDepression)) { return; } // prevent clearing when not really changing.
            if (e.RemovedItems.Contains(tabItemChooseDepression)) { _editor.ClearDepressionPicker(); } // when something is navigated away from but it was this.
        }

        #region CaptureSave OxyPlot

        private void depressionFillPlotCapture_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TryCopyPlotImageWithMessageBox(depressionFillPlot);
        }

        private void depressionFillPlotCaptureSvg_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TryCopyPlotSvgWithMessageBox(depressionFillPlot);
        }

        private void depressionFillPlotSaveSvg_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TrySavePlotSvgWithDialogs(depressionFillPlot);
        }

        private void depressionPlotsCapturePullDown_Click(object sender, RoutedEventArgs e)
        {
            // The handler opens the context menu attached to the clicked element. If the sender is
            // not a FrameworkElement, nothing happens.
            if (sender is FrameworkElement senderElement)
            {
                senderElement.ContextMenu.IsOpen = true;
            }
        }

        private void depressionAreaPlotCapture_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TryCopyPlotImageWithMessageBox(depressionAreaPlot);
        }

        private void depressionAreaPlotCaptureSvg_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TryCopyPlotSvgWithMessageBox(depressionAreaPlot);
        }

        private void depressionAreaPlotSaveSvg_Click(object sender, RoutedEventArgs e)
        {
            ControlGradeDesign.HelperCode.OxyPlotHelpers.TrySavePlotSvgWithDialogs(depressionAreaPlot);
        }

        private void copyStatsToClipboard(object sender, RoutedEventArgs e)
        {
            // Data.ChosenDepression is dereferenced here, so a depression must be chosen before
            // the stats can be copied.
            Clipboard.SetText(Data.ChosenDepression.AnalysisInfo);
            CommonLib.HelperCode.Beeper.Beep(470, 200);
        }

        #endregion

        #region Make Polygon
        private void buttonMakePolygon_Click(object sender, RoutedEventArgs e)
        {
            _editor.ConvertDepressionSelectionToPolygon();
        }
        #endregion

        /// <summary>
        /// Show help when hovering over a button.
        /// </summary>
        private void showToolTip(object sender, RoutedEventArgs e)
        {
            CommonLib.HelperCode.UIHelper.ShowToolTip(sender, shownMilliseconds: 3000);
        }
    }
}
