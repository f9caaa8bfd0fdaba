/*
 * Code-behind for the depressions-fill window, which takes its data from DataContext and its
 * editor from Data.Editor. On Loaded, the editor's Update starts the background fill. Closing
 * tells the editor to stop, and Closed removes the temporary map layer. Closing through OnClose
 * first adds the filled surface as a design elevation layer when output is enabled and a result
 * exists.
 */
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using CommonWindows.HelperCode;
using MapLib;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlDepressionsFill
{
    /// <summary>
    /// Interaction logic for WindowDepressionsFill.xaml
    /// </summary>
    public partial class WindowDepressionsFill : WindowBase
    {
        /// <summary>
        /// The as cast gives null if DataContext is not a DepressionsFillData.
        /// </summary>
        DepressionsFillData Data { get { return DataContext as DepressionsFillData; } }
        DepressionsFillEditor Editor { get { return Data.Editor as DepressionsFillEditor; } }

        public WindowDepressionsFill()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Closing += OnClosing;
            this.Closed += OnClosed;
        }

        private void OnClosing(object sender, CancelEventArgs args)
        {
            Editor.OnClosing();
        }

        private void OnClose(object sender, RoutedEventArgs args)
        {
            if (Data.OutputSurfaceLayer)
            {
                var r = Data.ResultRasterStore;
                // The editor resets ResultRasterStore to null before each run and sets it only
                // when the background work completes. If the window is closed before then, no
                // layer is added.
                if (r != null)
                {
                    var ed = new ElevationLayerVariables() { DataUnits = "METERS" };
                    ed.GridLayer = new MapLib.SerializableGridLayer() { Grid = r.GetGrid(), UtmNS = r.UTMNS, UtmZone = r.UTMZone, Origin = new System.Windows.Point(r.Envelope.X, r.Envelope.Y), PixelSize = r.CellWidth, NullValue = r.NullValue };
                    ed.DisplayName = "Depressions";
                    // The layer is tagged as SurfaceType.SustainableDenudation.
                    ed.SurfaceType = SurfaceType.SustainableDenudation;
                    ed.SourceColorTableList = r.ColorTableList;
                    ed.SourceContinuousColorTable = r.ContinuousColorTable;
                    ed.ElevationBitmap = Data.ResultBitmap;
                    LayerAddDesignElevation.Execute(Tuple.Create(ed, (ElevationLayerVariables)null, 0, true, (MapLib.SerializableGridLayer)null), Editor.MapControl);
                }
            }
            Close();
        }

        private void OnLoaded(object sender, System.EventArgs args)
        {
            Editor.Update();
        }

        private void OnClosed(object sender, System.EventArgs args)
        {
            // This deletes the temporary filled-depressions raster layer from the map.
            Editor.Clear();
        }

        private void OnApply(object sender, RoutedEventArgs args)
        {
        }
    }
}
