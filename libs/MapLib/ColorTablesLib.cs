using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// The program's colour tables.
    /// </summary>
    public static class ColorTablesLib
    {
        /// <summary>
        /// The ramp of the surface colour scheme the user chose.
        /// </summary>
        public static ContinuousColorTables SelectedContinuousColorTable()
        {
            return GetContinuousColorTable(ColorSchemeSettings.Instance.SurfaceColorSchemeV2);
        }

        /// <summary>
        /// The ramp of a surface colour scheme. Default runs blue (low) through cyan, green and
        /// yellow to red (high).
        /// </summary>
        public static ContinuousColorTables GetContinuousColorTable(LorvaLioSurfaceColorSchemesV2 scheme)
        {
            switch (scheme)
            {
                default:
                    return ContinuousColorTables.FromStops((0, 0, 255), (0, 255, 255), (0, 255, 0), (255, 255, 0), (255, 0, 0));
            }
        }

        /// <summary>
        /// Black (low) to white (high).
        /// </summary>
        public static ContinuousColorTables DefaultGreyScaleContinuousColorTable()
        {
            return ContinuousColorTables.FromStops((0, 0, 0), (255, 255, 255));
        }

        /// <summary>
        /// Aspect in degrees (0..360, clockwise from north) shaded by the sun of the northern
        /// hemisphere: slopes facing south are bright, slopes facing north dark.
        /// </summary>
        public static ContinuousColorTables GreyScaleAspectContinuousColorTableNorthernHemisphere()
        {
            return aspectTable(true);
        }

        /// <summary>
        /// Aspect shaded by the sun of the southern hemisphere: slopes facing north are bright.
        /// </summary>
        public static ContinuousColorTables GreyScaleAspectContinuousColorTableSouthernHemisphere()
        {
            return aspectTable(false);
        }

        private static ContinuousColorTables aspectTable(bool northernHemisphere)
        {
            var table = new ContinuousColorTables();
            for (int i = 0; i < ContinuousColorTables.STEPS; i++)
            {
                double aspect = 2 * Math.PI * i / (ContinuousColorTables.STEPS - 1);
                double light = northernHemisphere ? (1 - Math.Cos(aspect)) / 2 : (1 + Math.Cos(aspect)) / 2;
                int grey = (int)Math.Round(255 * light);
                table.Set(i, grey, grey, grey);
            }
            return table;
        }

        /// <summary>
        /// Whether the raster's thematic classes are valid.
        /// </summary>
        public static bool DiscreteColorTablesAreValid(RasterStore raster)
        {
            return DiscreteColorTablesAreValid(raster.ColorTableList);
        }

        /// <summary>
        /// A thematic table can be drawn when it has at least one class and each class's range is
        /// a real, non-reversed range.
        /// </summary>
        public static bool DiscreteColorTablesAreValid(List<DiscreteColorTableEntry> table)
        {
            if (table == null || table.Count == 0)
                return false;
            foreach (var entry in table)
            {
                if (entry == null || double.IsNaN(entry.Minimum) || double.IsNaN(entry.Maximum) || entry.Minimum > entry.Maximum)
                    return false;
            }
            return true;
        }
    

        /// <summary>
        /// The raster's ramp (the selected one when it has none) as classes: one per ramp step,
        /// spread evenly over the raster's value range.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateColorTableListFromContinuousColorTable(RasterStore raster)
        {
            var table = raster.ContinuousColorTable ?? SelectedContinuousColorTable();
            var statistics = raster.ZStatistics;
            var entries = new List<DiscreteColorTableEntry>();
            if (statistics == null || statistics.Count == 0)
                return entries;
            double step = (statistics.Maximum - statistics.Minimum) / ContinuousColorTables.STEPS;
            for (int i = 0; i < ContinuousColorTables.STEPS; i++)
            {
                double minimum = i == 0 ? double.MinValue : statistics.Minimum + i * step;
                double maximum = i == ContinuousColorTables.STEPS - 1 ? double.MaxValue : statistics.Minimum + (i + 1) * step;
                entries.Add(new DiscreteColorTableEntry(minimum, maximum, table.ColorTableRed[i], table.ColorTableGreen[i], table.ColorTableBlue[i], 255));
            }
            return entries;
        }

        /// <summary>
        /// One class holding every value, in the colour.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateSingleColourColorTableList(System.Windows.Media.Color colour)
        {
            return new List<DiscreteColorTableEntry> { new DiscreteColorTableEntry(double.MinValue, double.MaxValue, colour.R, colour.G, colour.B, colour.A) };
        }
    

        /// <summary>
        /// Water depth: pale blue (shallow) to deep blue (deep).
        /// </summary>
        public static ContinuousColorTables DefaultWaterDepthContinuousColorTable()
        {
            return ContinuousColorTables.FromStops((200, 230, 255), (80, 160, 255), (0, 60, 200), (0, 0, 110));
        }

        /// <summary>
        /// Classes for differences balanced on zero over ±maximum: magenta for the most negative
        /// (cut), white at zero, green for the most positive (fill), in 20 even steps; values
        /// beyond the range take the end colours.
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListMagentaToGreen(double maximum)
        {
            const int steps = 20;
            double range = Math.Abs(maximum) > 0 ? Math.Abs(maximum) : 1;
            double width = 2 * range / steps;
            var entries = new List<DiscreteColorTableEntry>();
            for (int i = 0; i < steps; i++)
            {
                double minimum = i == 0 ? double.MinValue : -range + i * width;
                double top = i == steps - 1 ? double.MaxValue : -range + (i + 1) * width;
                // 0 at the magenta end, 1 at the green end; white in the middle.
                double f = (i + 0.5) / steps;
                int red, green, blue;
                if (f < 0.5)
                {
                    double w = f / 0.5;
                    red = 255; green = (int)Math.Round(255 * w); blue = 255;
                }
                else
                {
                    double w = (f - 0.5) / 0.5;
                    red = (int)Math.Round(255 * (1 - w)); green = (int)Math.Round(255 - 127 * w); blue = (int)Math.Round(255 * (1 - w));
                }
                entries.Add(new DiscreteColorTableEntry(minimum, top, red, green, blue, 255));
            }
            return entries;
        }
    }
}
