/*
 * Folds the grid statistics of several elevation layers into one elevation range, skipping null
 * layers and grids without values.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;

namespace ControlOverlays.SurfaceDesign
{
    public static class ElevationLayerHelpers
    {
        /// <summary>
        /// The lowest and highest elevation (Item1, Item2) over the layers' grids; (0, 0) when
        /// none holds a value.
        /// </summary>
        public static Tuple<double, double> GetRangeFromElevationLayers(IEnumerable<ElevationLayerVariables> layers)
        {
            // These extreme seeds are replaced by the first layer whose stats hold a value.
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var layer in layers)
            {
                var stats = layer?.GridLayer?.Stats;
                if (stats == null || stats.Count == 0)
                {
                    continue;
                }
                min = Math.Min(min, stats.Minimum);
                max = Math.Max(max, stats.Maximum);
            }
            // When no layer counted, min is still above max, so (0, 0) is returned; grids of 10–20
            // and 5–15 give (5, 20).
            return min <= max ? Tuple.Create(min, max) : Tuple.Create(0.0, 0.0);
        }
    }
}
