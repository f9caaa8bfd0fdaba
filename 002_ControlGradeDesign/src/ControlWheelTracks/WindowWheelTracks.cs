/*
 * A dialog for a wheel tracks layer whose DataContext must be a WheelTracksData holding a
 * WheelTracksEditor. Loading and Apply ask the editor to update. OK adds the editor's result
 * raster as a new design elevation layer when one exists. Every way of closing ends with the
 * editor clearing its map layer from the Closed handler.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Windows;
using System.Windows.Controls;
using Mapper;
using System.ComponentModel;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlLayerManagement;
using System.Collections.Concurrent;

namespace ControlWheelTracks
{
    /// <summary>
    /// Interaction logic for WindowWheelTracks.xaml
    /// </summary>
    public partial class WindowWheelTracks : WindowBase
    {
        public WindowWheelTracks()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both helpers read DataContext on every access, and it must be set before Loaded because
        /// _editor dereferences _data.
        /// </summary>
        private WheelTracksData _data
        {
            get { return DataContext as WheelTracksData; }
        }

        private WheelTracksEditor _editor
        {
            get { return _data.Editor as WheelTracksEditor; }
        }

        /// <summary>
        /// Closing from the title bar also stops the editor's pending work.
        /// </summary>
        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
            _editor.Update();
        }

        private void onOk(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();

            RasterStore rasterStore = _data.ResultRasterStore;
            if (rasterStore != null)
            {
                var args_ = createNewLayerOutput(rasterStore);
                // The tuple is the command parameter, and the MapControl is the command target.
                ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(args_, _editor.MapControl);
                Close();
            }
            else
            {
                Close();
            }
        }

        private void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();
            Close();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        /// <summary>
        /// Copies the raster into a design surface named "Wheel Tracks" in meters, taking the
        /// origin from the envelope's X and Y and the pixel size from CellWidth. elv and elv1 are
        /// the same object, so the returned first item carries the grid.
        /// </summary>
        private Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> createNewLayerOutput(RasterStore rasterStore)
        {
            var elv1 = new ElevationLayerVariables
            {
                DataUnits = "METERS"
            };
            var elv = elv1;
            elv.GridLayer = new SerializableGridLayer
            {
                Grid = rasterStore.GetGrid(),
                UtmNS = rasterStore.UTMNS,
                UtmZone = rasterStore.UTMZone,
                PixelSize = rasterStore.CellWidth,
                Origin = new Point(rasterStore.Envelope.X, rasterStore.Envelope.Y),
                NullValue = rasterStore.NullValue
            };
            elv.DisplayName = "Wheel Tracks";
            elv.SurfaceType = SurfaceType.Design;
            // Only the first item is built here, and the other four are fixed values passed to the
            // command unchanged.
            return Tuple.Create(elv1, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null);
        }
    }
}
