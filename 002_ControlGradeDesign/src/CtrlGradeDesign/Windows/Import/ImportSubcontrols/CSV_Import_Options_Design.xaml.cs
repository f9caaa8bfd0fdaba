/*
 * Code-behind for the CSV import options control; it only loads its XAML-defined layout and adds
 * no logic of its own.
 */
using ImportExportLib;
using ImportExportLib.Models;
using NGettext;
using System.Windows;
using System.Windows.Controls;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for CSV_Import_Options_Design.xaml
    /// </summary>
    public partial class CSV_Import_Options_Design : UserControl
    {
        public CSV_Import_Options_Design()
        {
            InitializeComponent();
        }
    }

}
