/*
 * Dialog for the aspect overlay, bound to an AspectData whose editor does the calculation. Loading
 * the window starts a calculation. The smoothing slider writes its value into the data, which
 * makes the editor recompute. Closing stops the editor and removes the temporary map layer. The
 * close button can first add the current result as a permanent aspect surface measured in degrees.
 */
using System.Windows;
using MapLib;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Controls;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;
using System;
namespace ControlAspect
{
    /// <summary>
    /// Interaction logic for WindowAspect.xaml
    /// </summary>

    public partial class WindowAspect : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// True while the slider thumb is being dragged, so intermediate values do not each trigger
        /// a recalculation.
        /// </summary>
        bool _sliderThumbDragging = false;
        public WindowAspect AspectWindow;
        public WindowAspect()
        {
            InitializeComponent();
            this.Loaded += onLoaded;
            this.Closing += onClosing;
            this.Closed += onClosed;
        }

        /// <summary>
        /// Reads the DataContext on every access and yields null if it is not an AspectData.
        /// </summary>
        private AspectData _data
        {
            get { return DataContext as AspectData; }
        }
        private AspectEditor _editor
        {
            get { return _data.Editor as AspectEditor; }
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }
        private void onClose(object sender, RoutedEventArgs args)
        {
            // Called here before the conversion as well as from the Closing event, so no late
            // result can replace the one being saved.
            _editor.OnClosing();
            if (_data.OutputSurfaceLayer)
            {
                var rs = _data.ResultRasterStore;
                // Nothing is added when no calculation has finished yet.
                if (rs != null)
                {
                    // The new surface copies the raster's grid, georeference, cell size and colour
                    // tables, and reuses the bitmap that was already rendered.
                    var resultLayerData = new ElevationLayerVariables()
                    {
                        DataUnits = "DEGREES",
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = rs.GetGrid(),
                            UtmNS = rs.UTMNS,
                            UtmZone = rs.UTMZone,
                            PixelSize = rs.CellWidth,
                            Origin = new System.Windows.Point(rs.Envelope.X, rs.Envelope.Y),
                            NullValue = rs.NullValue,
                        },
                        DisplayName = "Aspect",
                        SurfaceType = SurfaceType.Aspect,
                        SourceColorTableList = rs.ColorTableList,
                        SourceContinuousColorTable = rs.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };
               
                    // The second item is null, so no existing layer is replaced and the aspect is
                    // added as a new surface.
                    var resultLayerTuple = Tuple.Create(resultLayerData, null as ElevationLayerVariables, 0, true, null as SerializableGridLayer);
                    LayerAddDesignElevation.Execute(resultLayerTuple, _editor.MapControl);
                }
            }
            // Closing raises the Closing and Closed handlers, which stop the editor again and
            // remove the temporary map layer.
            Close();
        }
        private void onLoaded(object sender, System.EventArgs args)
        {
            _editor.Update();
        }
        private void onClosed(object sender, System.EventArgs args)
        {
            _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
 
        }

        private void sliderSmoothing_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The slider value is truncated to an integer. Assigning an unchanged count raises no
            // notification, so no recalculation follows.
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }
        private void sliderSmoothing_DragStarted(object sender, DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }
        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Updates are skipped during a drag, and the drag-completed handler applies the final
            // value once. Clicks and keyboard changes apply immediately.
            if (_sliderThumbDragging)
                return;
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
