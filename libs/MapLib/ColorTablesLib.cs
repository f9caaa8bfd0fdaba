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
    }
}
