/*
 * Drives a slope window whose DataContext is a SlopeData that carries its SlopeEditor. Loading
 * resets range clipping to none and refreshes the editor. The clip buttons switch the mode and
 * refresh again, and the smoothing slider writes the step count into the data. The close button
 * can publish the result raster as a slope design-elevation layer before closing. The Closing and
 * Closed events then notify and clear the editor.
 */
using System;
using System.Windows;
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlSlope
{
    public partial class WindowSlope : WindowBase
    {
        /// <summary>
        /// Set while the slider thumb is dragged, so ValueChanged skips intermediate values and
        /// DragCompleted writes the step count once.
        /// </summary>
        private bool _sliderThumbDragging = false;

        public WindowSlope()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both properties re-read DataContext on every access. If it is not a SlopeData, _data is
        /// null and reading _editor throws.
        /// </summary>
        private SlopeData _data => DataContext as SlopeData;
        private SlopeEditor _editor => _data.Editor as SlopeEditor;

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        /// <summary>
        /// OnClosing is called here, and Close() below raises Closing, so on this path the editor
        /// gets OnClosing twice.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();
            // A layer is built only when surface output is enabled and a result raster exists;
            // otherwise the window just closes.
            if (_data.OutputSurfaceLayer)
            {
                var resultRasterStore = _data.ResultRasterStore;
                if (resultRasterStore != null)
                {
                    ElevationLayerVariables elevationLayerVariables;
                    // Copies the raster's grid, UTM zone and hemisphere, null value, cell width as
                    // pixel size, and envelope X/Y as origin into a serializable grid.
                    var elevationSourceData = new SerializableGridLayer
                    {
                        Grid = resultRasterStore.GetGrid(),
                        UtmNS = resultRasterStore.UTMNS,
                        UtmZone = resultRasterStore.UTMZone,
                        PixelSize = resultRasterStore.CellWidth,
                        Origin = new Point(resultRasterStore.Envelope.X, resultRasterStore.Envelope.Y),
                        NullValue = resultRasterStore.NullValue
                    };
                    elevationLayerVariables = new ElevationLayerVariables
                    {
                        GridLayer = elevationSourceData,
                        DisplayName = "Slope",
                        SurfaceType = SurfaceType.Slope,
                        SourceColorTableList = resultRasterStore.ColorTableList,
                        SourceContinuousColorTable = resultRasterStore.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap
                    };

                    // Only the first tuple item carries data here; the others are passed as null,
                    // 0, true and null.
                    var elevationLayerVariablesTuple = 
                        Tuple.Create(elevationLayerVariables, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null);
                    LayerAddDesignElevation.Execute(elevationLayerVariablesTuple, _editor.MapControl);
                }
            }

            Close();
        }

        private void onLoaded(object sender, EventArgs args)
        {
            // Every opening starts with clipping off before the first Update.
            _data.CurrentRangeClipMode = RangeClipMode.None;
            _editor.Update();
        }

        private void onClosed(object sender, EventArgs args)
        {
            // Runs after the window has closed, so it follows OnClosing.
            _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
        }

        /// <summary>
        /// Each clip button sets the mode and then calls Update so the editor redraws with it.
        /// </summary>
        private void buttonClipInside_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.Inside;
            _editor.Update();
        }

        private void buttonClipOutside_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.Outside;
            _editor.Update();
        }

        private void buttonClipNone_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.None;
            _editor.Update();
        }

        private void sliderSmoothing_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The cast truncates, so a slider value of 2.7 gives 2 steps.
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }

        private void sliderSmoothing_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }

        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Track clicks and keyboard changes raise no drag events and are applied immediately.
            if (_sliderThumbDragging)
                return;
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
