/*
 * Computes flow accumulation over an elevation grid and turns it into either the log of catchment
 * area or a topographic wetness index, ln(a / tan β). Each valid cell starts with one unit of
 * area. Cells are visited from highest to lowest, and DistributeAccumulation splits each cell's
 * total between the two neighbours on either side of its downslope direction. A second pass
 * converts each total, and cells whose slope has a zero tangent finally receive the largest value
 * found. Grids are indexed [column, row] throughout.
 */
using CommonLib.Models;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using System;
using System.Collections.Generic;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using RunWorkerCompletedEventArgs = System.ComponentModel.RunWorkerCompletedEventArgs;
using System.Xml.Serialization;
using Mapper;
using System.Threading.Tasks;

using ControlLayerManagement;

namespace ControlWetnessIndex
{
    /// <summary>
    /// Pairs a grid position with its elevation and orders by Height, so sorting a List&lt;Cell&gt;
    /// puts the lowest cells first.
    /// </summary>
    public class Cell : IComparable
    {
        public int X;
        public int Y;
        /// <summary>
        /// Stored as float, so elevations closer together than float precision compare equal and
        /// have no fixed order after sorting.
        /// </summary>
        public float Height;

        public int CompareTo(object obj)
        {
            if (!(obj is Cell))
            {
                // Null is not a Cell either, so a null argument also throws here.
                throw new ArgumentException("Object is not a Cell.");
            }

            Cell that = (Cell)obj;
            return this.Height.CompareTo(that.Height);
        }
    }

    public class WetnessIndex
    {
        static int[] DX = { -1, 0, 1, -1, 1, -1, 0, 1 };
        static int[] DY = { -1, -1, -1, 0, 0, 1, 1, 1 };

        private static double[] INFLOW_ANGLE_START = new double[] { 0.0, 45.0, 90.0, 315.0, 135.0, 270.0, 225.0, 180.0 };
        private static double[] INFLOW_ANGLE_END = new double[] { 90.0, 135.0, 180.0, 45.0, 225.0, 360.0, 315.0, 270.0 };

        public static double[,] GetWetnessIndex(
            double[,] grid,
            double nullValue,
            bool outputCatchmentArea = false)
        {
            // Dimension 0 holds the columns and dimension 1 the rows, which matches the [col, row]
            // indexing used below.
            int columns = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            // Passed to the slope call and then read by DistributeAccumulation as each cell's
            // downslope direction in degrees; cells left at nullValue pass nothing on.
            double[,] notNullGrid = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            // Every cell starts with an accumulation of 1 for its own area; null cells are
            // overwritten with nullValue below.
            double[,] output = GridHelpers.InitializeGridWithValue(columns, rows, 1.0);

            double[,] slopes = ElevationLayerVariables.GetUnitSlopeGridInRadians(grid, nullValue, notNullGrid);

            List<Cell> list = new List<Cell>(columns * rows);
            double elevation;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    elevation = grid[col, row];

                    if (elevation != nullValue)
                    {
                        list.Add(new Cell() { X = col, Y = row, Height = (float)elevation });
                    }
                    else
                    {
                        // Null cells keep nullValue, and DistributeAccumulation never adds to
                        // them, so any flow that reaches them is dropped.
                        output[col, row] = nullValue;
                    }
                }
            }

            // sort list by height
            list.Sort();

            // begin accumulating upslope contributions starting with highest cells
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // The list is sorted ascending, so walking it backwards reaches each cell after
                // all higher cells have passed their shares on. List.Sort is not stable, so cells
                // of equal height come in no set order.
                Cell cell = list[i];
                // Cells with zero or negative slope keep their total and pass nothing on, so they
                // act as sinks.
                if (slopes[cell.X, cell.Y] <= 0)
                {
                    continue;
                }

                DistributeAccumulation(grid, output, notNullGrid, cell.X, cell.Y, nullValue);
            }

            // Each iteration writes only its own row, so rows can be processed in parallel.
            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    double twi = output[col, row];
                    double slope = slopes[col, row];

                    // In catchment mode the result is the natural log of the total and slope is
                    // ignored: a total of 1 gives 0, and 20 gives about 3.0.
                    if (outputCatchmentArea)
                    {
                        if (twi != nullValue)
                        {
                            output[col, row] = Math.Log(twi);
                        }
                        continue;
                    }

                    if (twi == nullValue || slope == nullValue)
                    {
                        continue;
                    }

                    // The slope is in radians, e.g. π/4 gives tan = 1, so the index becomes
                    // ln(accumulation).
                    double tanvalue = Math.Tan(slope);
                    // For example, a total of 10 on a slope whose tangent is 0.5 gives ln(20) ≈
                    // 3.0. A zero tangent would divide by zero, so -1 marks the cell for the pass
                    // below.
                    double tiwResult = tanvalue != 0 ? Math.Log(twi / tanvalue) : -1;
                    output[col, row] = tiwResult;
                }
            });

            // The maximum is taken before the -1 marks are replaced, with nullValue passed to the
            // statistics.
            DataStatistics ds = new DataStatistics(output, nullValue);
            double overallMax = ds.Maximum;

            Parallel.For(0, rows, row =>
            {
                for (int col = 0; col < columns; col++)
                {
                    // Flat cells receive the largest value in the grid, which ranks them as
                    // wettest.
                    if (output[col, row] == -1.0)
                    {
                        output[col, row] = overallMax;
                    }

                }
            });

            return output;
        }

        /// <summary>
        /// Adds a cell's total to up to two of its eight neighbours, in shares of v1 and 1 - v1 set
        /// by where the direction falls within its 45° sector. A total that is null or zero, or a
        /// direction that is negative or null, returns without changing anything.
        /// </summary>
        private static void DistributeAccumulation(double[,] grid, double[,] output, double[,] slopeDirections, int col, int row, double nullValue)
        {
            double accumulation = output[col, row];
            if (accumulation == nullValue || accumulation == 0.0)
            {
                return;
            }

            double slopeDirection = slopeDirections[col, row];
            if (slopeDirection < 0 || slopeDirection == nullValue)
            {
                return;
            }

            double v1 = .0;
            double v2 = .0;
            int odx1 = 0;
            int ody1 = 0;
            int odx2 = 0;
            int ody2 = 0;

            if (slopeDirection >= 0.0 && slopeDirection < 45.0)
            {
                // Example: a direction of 30 gives v1 = 30/45 ≈ 0.67 to (+1,+1) and v2 ≈ 0.33 to
                // (+1,0). At exactly 0, v1 = 0 and everything goes to (+1,0).
                v1 = (slopeDirection - 0.0) / 45.0;
                odx1 = 1;
                ody1 = 1;
                odx2 = 1;
                ody2 = 0;
            }
            else if (slopeDirection >= 45.0 && slopeDirection < 90.0)
            {
                v1 = (slopeDirection - 45.0) / 45.0;
                odx1 = 0;
                ody1 = 1;
                odx2 = 1;
                ody2 = 1;
            }
            else if (slopeDirection >= 90.0 && slopeDirection < 135.0)
            {
                v1 = (slopeDirection - 90.0) / 45.0;
                odx1 = -1;
                ody1 = 1;
                odx2 = 0;
                ody2 = 1;
            }
            else if (slopeDirection >= 135.0 && slopeDirection < 180.0)
            {
                v1 = (slopeDirection - 135.0) / 45.0;
                odx1 = -1;
                ody1 = 0;
                odx2 = -1;
                ody2 = 1;
            }
            else if (slopeDirection >= 180.0 && slopeDirection < 225.0)
            {
                v1 = (slopeDirection - 180.0) / 45.0;
                odx1 = -1;
                ody1 = -1;
                odx2 = -1;
                ody2 = 0;
            }
            else if (slopeDirection >= 225.0 && slopeDirection < 270.0)
            {
                v1 = (slopeDirection - 225.0) / 45.0;
                odx1 = 0;
                ody1 = -1;
                odx2 = -1;
                ody2 = -1;
            }
            else if (slopeDirection >= 270.0 && slopeDirection < 315.0)
            {
                v1 = (slopeDirection - 270.0) / 45.0;
                odx1 = 1;
                ody1 = -1;
                odx2 = 0;
                ody2 = -1;
            }
            else if (slopeDirection >= 315.0 && slopeDirection <= 360.0)
            {
                // The last sector counts back from 360: a direction of 330 gives v1 = 30/45 ≈ 0.67
                // to (+1,-1) and about 0.33 to (+1,0), and 360 sends everything to (+1,0), the
                // same as 0.
                v1 = (360.0 - slopeDirection) / 45.0;
                odx1 = 1;
                ody1 = -1;
                odx2 = 1;
                ody2 = 0;
            }

            // The offsets agree at each sector boundary. For example, 45 sends everything to
            // (+1,+1) from either side, so the shares change smoothly with direction.
            v2 = 1 - v1;

            int nextCol1 = col + odx1;
            int nextRow1 = row + ody1;

            int nextCol2 = col + odx2;
            int nextRow2 = row + ody2;

            int columns = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            // A share that leaves the grid or lands on a null cell is discarded, and a zero share
            // writes nothing.
            if (nextCol1 >= 0 && nextCol1 < columns && nextRow1 >= 0 && nextRow1 < rows && v1 > 0 && output[nextCol1, nextRow1] != nullValue)
            {
                output[nextCol1, nextRow1] += accumulation * v1;
            }

            if (nextCol2 >= 0 && nextCol2 < columns && nextRow2 >= 0 && nextRow2 < rows && v2 > 0 && output[nextCol2, nextRow2] != nullValue)
            {
                output[nextCol2, nextRow2] += accumulation * v2;
            }
        }


    }
}
