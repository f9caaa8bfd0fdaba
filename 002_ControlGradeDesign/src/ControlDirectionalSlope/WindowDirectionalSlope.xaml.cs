/*
 * Ties the directional slope window's lifetime to its editor. Loading the window and pressing
 * Apply both run the editor's Update, Closing puts the editor into its closing state, and Closed
 * removes the temporary slope layer from the map. The close button can first turn the finished
 * slope raster into a new design elevation layer through the LayerAddDesignElevation command. The
 * layer and the editor are looked up from DataContext on every access rather than stored.
 */
using Mapper;
using ControlOverlays;
using CommonWindows.HelperCode;
using System;
using ControlLayerManagement.Models;
using System.Windows;
using static ControlLayerManagement.Commands;
using MapLib;

namespace ControlDirectionalSlope
{
    /// <summary>
    /// Interaction logic for WindowDirectionalSlope.xaml
    /// </summary>
    public partial class WindowDirectionalSlope : WindowBase
    {
        public WindowDirectionalSlope DirectionalSlopeWindow = null;

        public WindowDirectionalSlope():
            base()
        {
            InitializeComponent();
            this.Loaded += onLoaded;
            this.Closing += onClosing;
            this.Closed += onClosed;
        }

        private DirectionalSlopeData _data => DataContext as DirectionalSlopeData;
        private DirectionalSlopeEditor _editor => _data.Editor as DirectionalSlopeEditor;

        //**********************************************************************
        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        //**********************************************************************
        private void onClose(object sender, RoutedEventArgs args)
        {
            // Also called from onClosing, which Close() below raises, so the editor receives the
            // call twice.
            _editor.OnClosing();
            if (_data.OutputSurfaceLayer)
            {
                var rs = _data.ResultRasterStore;
                // Null while a calculation is still running or when no active surface was found,
                // and in that case nothing is added.
                if (rs != null)
                {
                    // The grid, georeference, null value, colour tables and bitmap are taken from
                    // the result store for a new FinalDesign layer. The origin is the envelope's X
                    // and Y, and the pixel size is the cell width.
                    var eLayer = new ElevationLayerVariables()
                    {
                        GridLayer = new SerializableGridLayer
                        {
                            Grid = rs.GetGrid(),
                            UtmNS = rs.UTMNS,
                            UtmZone = rs.UTMZone,
                            PixelSize = rs.CellWidth,
                            Origin = new System.Windows.Point(rs.Envelope.X, rs.Envelope.Y),
                            NullValue = rs.NullValue
                        },
                        DisplayName = "Directional Slope",
                        SurfaceType = SurfaceType.FinalDesign,
                        SourceColorTableList = rs.ColorTableList,
                        SourceContinuousColorTable = rs.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };

                    var tuple = new Tuple<ElevationLayerVariables, ElevationLayerVariables,
                               int, bool, SerializableGridLayer>(eLayer, null, 0, true, null);
                    // The new layer is the tuple's first item, and the map control comes from the
                    // editor.
                    LayerAddDesignElevation.Execute(tuple, _editor.MapControl);
                }

            }
            Close();
        }

        //*************************************************************
        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        //************************************************************
        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        //************************************************************
        private void onApply(object sender, RoutedEventArgs args)
        {
            _editor.Update();
        }

        private void mouseRotationStoppedEvent(object sender, EventArgs e)
        {

        }
    }
}
