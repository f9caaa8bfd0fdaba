/*
 * Dialog for breaching depressions in an elevation surface, bound to a DepressionsBreachData whose
 * editor does the calculation. Apply runs the editor. The close button turns the editor's result
 * raster into an elevation layer that is either added as a new surface or replaces the source
 * surface. Before that, it can trace breach paths from a grid derived from the breached and source
 * grids. Non-null cells of that grid are chained downhill from the highest remaining cell,
 * simplified, filtered by a minimum length and added to the project as a polyline overlay. Closing
 * the window stops the editor and clears its display.
 */
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using ControlOverlays.Models;
using Shapes2DHelper;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using NGettext.Wpf;
using CommonLib.Models;

namespace ControlDepressionsBreach
{
    /// <summary>
    /// Interaction logic for WindowDepressionsBreachControls.xaml
    /// </summary>
    public partial class WindowDepressionsBreachControls : CommonWindows.HelperCode.WindowBase
    {

        public WindowDepressionsBreachControls depressionsBreachWindow;
        public WindowDepressionsBreachControls()
        {
            InitializeComponent();
            this.Closing += onClosing;
            this.Closed += onClosed;
        }

        private DepressionsBreachData _data
        {
            get { return DataContext as DepressionsBreachData; }
        }
        private DepressionsBreachEditor _editor
        {
            get { return _data.Editor as DepressionsBreachEditor; }
        }

        private void onClickApply(object sender, RoutedEventArgs args)
        {
            _editor.Calculate();
        }

        private void onClickClose(object sender, System.Windows.RoutedEventArgs args)
        {
            // The window closes before the result is converted. With no result raster, nothing
            // further happens.
            Close();

            var rs = _data.ResultRasterStore;
            if (rs == null)
                return;

            var sourceData = _data.SurfaceLayer;
            // The breached surface keeps the source's UTM zone, hemisphere and surface type. The
            // name always ends with exactly one " (breached)" suffix, so "Ground (breached)" stays
            // as it is instead of gaining a second suffix.
            var resultLayerData = new ElevationLayerVariables()
            {
                DataUnits = "METERS",
                GridLayer = new SerializableGridLayer()
                {
                    Grid = rs.GetGrid(),
                    UtmNS = sourceData.GridLayer.UtmNS,
                    UtmZone = sourceData.GridLayer.UtmZone,
                    PixelSize = rs.CellWidth,
                    Origin = new Point(rs.Envelope.X, rs.Envelope.Y),
                    NullValue = rs.NullValue,
                },
                DisplayName = sourceData.DisplayName.Replace(" (breached)", "") + " (breached)",
                SurfaceType = sourceData.SurfaceType,
            };

            // Before a replace puts the breached grid into the source layer.
            if (_data.OutputBreachPaths)
            {
                createBreachPaths(resultLayerData, sourceData);
            }
            if (_data.OutputNewSurface)
            {
                var newSurfaceLayerTuple = Tuple.Create(resultLayerData, null as ElevationLayerVariables, 0, true, null as SerializableGridLayer);
                LayerAddDesignElevation.Execute(newSurfaceLayerTuple, _editor.MapControl);
            }
            else
            { // Replace
                var replaceSurfaceLayerTuple = Tuple.Create(resultLayerData, sourceData, 0, true, null as SerializableGridLayer);
                LayerAddDesignElevation.Execute(replaceSurfaceLayerTuple, _editor.MapControl);
            }
        }
        private void createBreachPaths(ElevationLayerVariables newLayer, ElevationLayerVariables sourceLayer)
        {
            var newLayerGrid = newLayer.GridLayer.Grid;
            var sourceGrid = sourceLayer.GridLayer.Grid;
            // Both grids use the source layer's null value. Cells of the derived grid that hold
            // that value are treated as non-path cells when tracing.
            var flowPaths = GridHelpers.ReplaceValueIfSameInBothGridsToNewGrid(newLayerGrid, sourceGrid, sourceLayer.GridLayer.NullValue, sourceLayer.GridLayer.NullValue);
            outputFlowPaths(flowPaths, sourceLayer.GridLayer.NullValue, sourceLayer.GridLayer.PixelSize, sourceLayer.GridLayer.Envelope);
        }
        /// <summary>
        /// Traces downhill chains through the non-null cells. It repeatedly starts at the highest
        /// remaining candidate and steps to the highest neighbour that is not above the current
        /// value, until no neighbour qualifies. Each cell taken as a step is removed from both the
        /// bitmask and the candidate list.
        /// </summary>
        private void outputFlowPaths(double[,] pathsGrid, double nullValue, double pixelSize, Rect envelope)
        {
            if (_data.ResultRasterStore == null)
                return;

            // The first dimension is used as columns and the second as rows, matching the [X, Y]
            // indexing used below.
            int columnCount = pathsGrid.GetLength(0);
            int rowCount = pathsGrid.GetLength(1);

            var chains = new System.Collections.Generic.List<System.Collections.Generic.List<uint>>();

            // Marks the cells still available as chain steps, indexed in row-major order.
            var nonNullBitmask = GridHelpers.GetNonNullBitmaskFromGrid(pathsGrid, nullValue);

            var valuesByIndex = GridHelpers.GetNonNullValuesAndPositions(pathsGrid, nullValue);

            if (valuesByIndex.Count == 0)
            {
                MessageBoxHelper.Show(Translation._("There are no breach paths to create."));
                return;
            }

            // Sorted in descending order of value, so each chain starts at the highest remaining
            // cell. For example, values 9, 4 and 7 are ordered 9, 7, 4.
            valuesByIndex.Sort((x, y) => y.Value.CompareTo(x.Value));

            // Paired by position, these offsets give the eight neighbours of a cell, leaving out
            // the cell itself.
            int[] rowOffsets = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colOffsets = { -1, 0, 1, -1, 1, -1, 0, 1 };

            bool moreLocations = true;

            while (moreLocations)
            {
                var nextLocation = valuesByIndex[0].Key;
                double prevLocationValue = valuesByIndex[0].Value;

                // The start cell leaves the candidate list but stays set in the bitmask.
                valuesByIndex.RemoveAt(0);

                var location = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, nextLocation);

                var chain = new System.Collections.Generic.List<uint>() { nextLocation };

                bool morePaths = true;

                try
                {
                    while (morePaths)
                    {
                        int nextPointIndex = -1;

                        double localNextMaxValue = double.MinValue;
                        for (int i = 0; i < 8; i++)
                        {
                            var testLocation = new Point<int>(location.X + rowOffsets[i], location.Y + colOffsets[i]);

                            if (testLocation.X < 0 || testLocation.Y < 0 || testLocation.X >= columnCount || testLocation.Y >= rowCount)
                                continue;

                            var index = BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, testLocation.X, testLocation.Y);

                            if (nonNullBitmask[(int)index])
                            {
                                var testPointValue = pathsGrid[testLocation.X, testLocation.Y];

                                // A neighbour qualifies only if it is not higher than the current
                                // cell, and the highest qualifying neighbour wins. From 10 with
                                // neighbours 12, 8 and 9, the step goes to 9. On a tie, the first
                                // neighbour in offset order is kept.
                                if (testPointValue <= prevLocationValue && testPointValue > localNextMaxValue)
                                {
                                    localNextMaxValue = testPointValue;
                                    nextPointIndex = (int)index;
                                }
                            }

                        }

                        if (nextPointIndex >= 0)
                        {
                            chain.Add((uint)nextPointIndex);
                            // Clearing the bit stops this cell being chosen again as a step by
                            // this or any later chain.
                            nonNullBitmask[nextPointIndex] = false;
                            // The cell is also dropped from the start candidates, so it cannot
                            // begin a new chain.
                            var match = valuesByIndex.Where(kvp => kvp.Key == nextPointIndex).FirstOrDefault();
                            valuesByIndex.Remove(match);
                            nextLocation = (uint)nextPointIndex;
                            location = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, nextLocation);
                            prevLocationValue = localNextMaxValue;
                        }
                        else
                        {
                            // A chain ends when no neighbour qualifies. Single-cell chains are
                            // kept here and skipped when the paths are built.
                            chains.Add(chain);
                            morePaths = false;
                        }

                        // The outer loop ends once every candidate is consumed, but a chain in
                        // progress still continues until it has no downhill step.
                        if (valuesByIndex.Count == 0)
                        {
                            moreLocations = false;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A chain that fails is reported and dropped, and the outer loop moves on.
                    CommonLib.Telemetry.TrackException(ex);
                    Console.WriteLine(ex.Message);
                }
            }

            if (chains.Count > 0)
            {
                var outPaths = new System.Collections.Generic.List<System.Collections.Generic.List<XYZPoint>>(chains.Count);
                try
                {
                    foreach (var chain in chains)
                    {
                        // Chains of a single cell are skipped.
                        if (chain.Count > 1)
                        {
                            // Cell indices are turned back into grid positions and then into UTM
                            // coordinates, using the square pixel size and the source envelope.
                            var utmPoints = chain.Select(p =>
                                RasterMorphs.GridPoint2UTM(pixelSize, pixelSize,
                                envelope, GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, p))).ToList();

                            // Paths are simplified with a tolerance of 1 map unit. Paths shorter
                            // than the minimum are then dropped, so with a minimum of 50, a path
                            // 40 long is skipped.
                            var simplifiedPts = LineSimplifier.DouglasPeuckerReduction(utmPoints, 1);
                            if (PolyLineUtils.LengthOfPolyline(simplifiedPts) < _data.MinimumBreachPathLength)
                                continue;
                            var outPath = new System.Collections.Generic.List<XYZPoint>(simplifiedPts.Count);

                            foreach (var p in simplifiedPts)
                            {
                                // Each simplified vertex takes its Z value from the paths-grid
                                // cell it falls in.
                                var location = MapLib.GridHelpers.GetGridLocation(envelope, pathsGrid, p);
                                outPath.Add(new XYZPoint(p.X, p.Y, pathsGrid[location.X, location.Y]));
                            }
                            // The path is reversed when its last vertex is higher than its first,
                            // so no path ends higher than it starts.
                            if (outPath[outPath.Count - 1].Z > outPath[0].Z)
                                outPath.Reverse();
                            outPaths.Add(outPath);
                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After a failure here, the overlay is still created from the paths built so
                    // far.
                    CommonLib.Telemetry.TrackException(ex);
                    Console.WriteLine(ex.Message);
                }
                var polyline = PolylineOverlay.CreatePolyline(outPaths, columnCount, rowCount,
                     _data.ResultRasterStore.UTMZone, _data.ResultRasterStore.UTMNS, "Breach Paths");

                // The new overlay is made active and inserted at the front of the project's
                // overlay list.
                if (polyline != null)
                {
                    polyline.IsActive = true;
                    _data.ProjVars.OverlayLayers.Insert(0, polyline);
                }
            }
        }

        private void onClickCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onClosed(object sender, EventArgs args)
        {
            // Also hides the busy indicator, in case a calculation was still shown as running.
            _editor.Clear();
            _data.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
