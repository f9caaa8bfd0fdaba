using ControlLayerManagement.Models;
using MapLib;
using System;
using System.Collections;
using System.Linq;
using System.Windows.Controls;

namespace ControlRegionSelection
{
    /// <summary>
    /// The surface area selection buttons of the main screen, and the changes made to the selected
    /// areas of the surfaces (ElevationLayerVariables.Selection: one bit per cell, row-major).
    /// Amounts are in cells. A selection left with no cell set is removed, so the surface has no
    /// selection again.
    /// </summary>
    public partial class ctrlRegionSelectButtons : UserControl
    {
        public ctrlRegionSelectButtons()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects every cell that holds data.
        /// </summary>
        public void SelectAll(LayerVariablesCollection layersCollection)
        {
            change(layersCollection, (grid, nullValue, selection) => map(grid, (col, row) => grid[col, row] != nullValue));
        }

        /// <summary>
        /// Selects every cell, those without data too.
        /// </summary>
        public void SelectAllIncludingBackground(LayerVariablesCollection layersCollection)
        {
            change(layersCollection, (grid, nullValue, selection) => new BitArray(grid.Length, true));
        }

        public void SelectNone(LayerVariablesCollection layersCollection)
        {
            change(layersCollection, (grid, nullValue, selection) => null);
        }

        public void InvertSelections(LayerVariablesCollection layersCollection)
        {
            change(layersCollection, (grid, nullValue, selection) => map(grid, (col, row) => !isSet(selection, grid, col, row)));
        }

        /// <summary>
        /// Selects the cells with data that lie within buffer cells of the edge of the data (a cell
        /// without data, or the outside of the grid).
        /// </summary>
        public void SelectLayerEdgeBuffers(LayerVariablesCollection layersCollection, int buffer)
        {
            change(layersCollection, (grid, nullValue, selection) =>
            {
                var inner = GridHelpers.SetValuesToNullNearEdge(grid, nullValue, buffer);
                return map(grid, (col, row) => grid[col, row] != nullValue && inner[col, row] == nullValue);
            });
        }

        /// <summary>
        /// Adds the cells within amount cells of the selection.
        /// </summary>
        public void ExpandSelections(LayerVariablesCollection layersCollection, int amount)
        {
            change(layersCollection, (grid, nullValue, selection) =>
            {
                if (selection == null)
                    return null;
                // Unselected cells (0) near a selected cell (1) take its value.
                var grown = GridHelpers.SetNullValuesToNearestEdgeValue(toGrid(grid, selection), 0, amount);
                return map(grid, (col, row) => grown[col, row] != 0);
            });
        }

        /// <summary>
        /// Removes the selected cells within amount cells of an unselected cell or of the outside of
        /// the grid.
        /// </summary>
        public void ContractSelections(LayerVariablesCollection layersCollection, int amount)
        {
            change(layersCollection, (grid, nullValue, selection) =>
            {
                if (selection == null)
                    return null;
                var shrunk = GridHelpers.SetValuesToNullNearEdge(toGrid(grid, selection), 0, amount);
                return map(grid, (col, row) => shrunk[col, row] != 0);
            });
        }

        /// <summary>
        /// Keeps only the selected cells that hold data.
        /// </summary>
        public void CollapseSelectionsToFields(LayerVariablesCollection layersCollection)
        {
            change(layersCollection, (grid, nullValue, selection) =>
                map(grid, (col, row) => grid[col, row] != nullValue && isSet(selection, grid, col, row)));
        }

        /// <summary>
        /// Gives every surface of the collection the selection that newSelection makes of its grid,
        /// its null value and its present selection (null when it has none).
        /// </summary>
        private static void change(LayerVariablesCollection layersCollection, Func<double[,], double, BitArray, BitArray> newSelection)
        {
            if (layersCollection == null)
                return;

            foreach (var layer in layersCollection.OfType<ElevationLayerVariables>().ToList())
            {
                var gridLayer = layer.GridLayer;
                var grid = gridLayer?.Grid;
                if (grid == null)
                    continue;

                var selection = newSelection(grid, gridLayer.NullValue, layer.Selection);
                var anySet = false;
                if (selection != null)
                {
                    for (int i = 0; i < selection.Length && !anySet; i++)
                        anySet = selection[i];
                }
                layer.Selection = anySet ? selection : null;
            }
        }

        private static bool isSet(BitArray selection, double[,] grid, int col, int row)
        {
            if (selection == null)
                return false;
            var position = row * grid.GetLength(0) + col;
            return position < selection.Length && selection[position];
        }

        private static BitArray map(double[,] grid, Func<int, int, bool> isSelected)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var result = new BitArray(columns * rows);
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    result[row * columns + col] = isSelected(col, row);
                }
            }
            return result;
        }

        /// <summary>
        /// The selection as a grid of the surface's size: 1 where selected, 0 elsewhere.
        /// </summary>
        private static double[,] toGrid(double[,] grid, BitArray selection)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var result = new double[columns, rows];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    result[col, row] = isSet(selection, grid, col, row) ? 1 : 0;
                }
            }
            return result;
        }
    }
}
