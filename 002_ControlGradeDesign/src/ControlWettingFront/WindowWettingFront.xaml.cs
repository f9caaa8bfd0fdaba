/*
 * Code-behind for the wetting front window. It ties its lifetime to the layer's editor and, when
 * its close handler runs, can keep the result as a design elevation layer. Loaded starts the
 * editor's Update, Closing calls OnClosing, and Closed calls Clear. onClose converts the result
 * before calling Close, so the copy is made before Clear removes the temporary layer.
 */
using System;
using System.Windows.Markup;
using System.Windows;
using System.ComponentModel;

using CommonWindows.HelperCode;
using MapLib;
using CommonLib.HelperCode;

using ColorTablesLib = MapLib.ColorTablesLib;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using static ControlLayerManagement.Commands;

using Mapper;

namespace ControlWettingFront
{
    public partial class WindowWettingFront : WindowBase
    {
        #region Member variables

        /// <summary>
        /// Resolved from Data on every access; it is null when Data's editor is not a
        /// WettingFrontEditor.
        /// </summary>
        private WettingFrontEditor _editor { get { return Data.Editor as WettingFrontEditor; } }

        #endregion
        #region Dependency properties

        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(WettingFrontData), typeof(WindowWettingFront));

        public WettingFrontData Data
        {
            get { return (WettingFrontData)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        #endregion
        #region Construction/Destruction

        public WindowWettingFront()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        #endregion
        #region Event handlers

        private void onClose(object sender, RoutedEventArgs args)
        {
            // Nothing is kept unless the output flag is set and a result exists, as when the
            // window is closed before a run completes.
            if (Data.OutputSurfaceLayer)
            {
                RasterStore resultRaster = Data.ResultRasterStore;
                if (resultRaster != null)
                {
                    // Copies the grid, UTM settings, cell width, null value and an origin taken
                    // from the envelope's X and Y. The name is the front elevation in the chosen
                    // length units with two decimals, followed by the front type.
                    ElevationLayerVariables layerVars = new ElevationLayerVariables()
                    {
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = resultRaster.GetGrid(),
                            UtmNS = resultRaster.UTMNS,
                            UtmZone = resultRaster.UTMZone,
                            PixelSize = resultRaster.CellWidth,
                            Origin = new System.Windows.Point(resultRaster.Envelope.X, resultRaster.Envelope.Y),
                            NullValue = resultRaster.NullValue
                        },
                        DisplayName = Units.FormatAsChosenLengthUnits(Data.WettingFrontElevation, "N2") + " " + (Data.Reversed ? "Snow?" : "Wetting") + " Front",
                        SurfaceType = SurfaceType.WettingFront,
                        DataUnits = "METERS",
                        SourceColorTableList = resultRaster.ColorTableList,
                        SourceContinuousColorTable = resultRaster.ContinuousColorTable,
                        ElevationBitmap = Data.ResultBitmap,
                    };

                    // Runs against the editor's map control; the other tuple members are passed as
                    // null, 0 and true.
                    LayerAddDesignElevation.Execute(Tuple.Create(layerVars, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null), _editor.MapControl);
                }
            }
            // Closing afterwards raises Closing and Closed, which call the editor's OnClosing and
            // Clear.
            base.Close();
        }

        #endregion
    }
}
