using System;
using System.Windows;
using TrackMap3D;

namespace TrackMap3DExample
{
    /// <summary>
    /// Shows a small made-up surface (60 x 40 m, a slope with a mound) in the track map and a
    /// guide line (A-B line) across it.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int COLUMNS = 60;
        private const int ROWS = 40;
        private static readonly Rect EXTENT = new Rect(500000, 6000000, COLUMNS, ROWS);

        public MainWindow()
        {
            InitializeComponent();
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // [column, row], row 0 at the north edge.
            var grid = new double[COLUMNS, ROWS];
            double zMin = double.MaxValue, zMax = double.MinValue;
            for (int column = 0; column < COLUMNS; column++)
            {
                for (int row = 0; row < ROWS; row++)
                {
                    double x = column, y = ROWS - 1 - row;
                    double z = 50 + (0.02 * x) + (0.8 * Math.Exp(-(((x - 30) * (x - 30)) + ((y - 20) * (y - 20))) / 80));
                    grid[column, row] = z;
                    zMin = Math.Min(zMin, z);
                    zMax = Math.Max(zMax, z);
                }
            }

            trackMap.SetGrid(grid, EXTENT, double.NaN, CreateTextureOptions.Manually);
            trackMap.SetTexture(ControlTrackMap3D.CreateElevationBitmap(grid, double.NaN, zMin, zMax), EXTENT);
            trackMap.FocusCameraOnCenter();
            trackMap.ZoomToFullExtent();

            trackMap.EditABLine(new Point(EXTENT.X + 8, EXTENT.Y + 8), new Point(EXTENT.X + 52, EXTENT.Y + 30), false);
        }
    }
}
