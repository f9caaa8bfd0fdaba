/*
 * Code-behind for the shapefile import options control; clicking a column entry stores that
 * column's name as the import's elevation column.
 */
using ImportExportLib;
using NGettext;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for Shapefile_Import_Options_Design.xaml
    /// </summary>
    public partial class Shapefile_Import_Options_Design : UserControl
    {
        Shapefile_Import_DotSpatial export => (Shapefile_Import_DotSpatial)this.DataContext;

        public Shapefile_Import_Options_Design()
        {

            InitializeComponent();
        }
        private void columnMouseDown(object sender, EventArgs e)
        {
            // Each column entry is bound to a pair of column name and values, and only the name
            // (Key) is kept.
            if (sender is FrameworkElement fe &&
                fe.DataContext is KeyValuePair<string, IList<Object>> kvp)
            {
                this.export.ElevationColumn = kvp.Key;
            }
            else
            {
                // Any other sender or data context leaves the elevation column unchanged.
                Debugger.Break();
            }
        }
    }
}
