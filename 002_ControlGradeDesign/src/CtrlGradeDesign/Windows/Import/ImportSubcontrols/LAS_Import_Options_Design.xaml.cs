/*
 * Code-behind for a user control that edits the options of a LAS import; it expects its
 * DataContext to be a LAS_Import.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using ImportExportLib;
using Xceed.Wpf.Toolkit;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for LAS_Import_Options_Design.xaml
    /// </summary>
    public partial class LAS_Import_Options_Design : UserControl
    {
        /// <summary>
        /// Null whenever the DataContext is anything other than a LAS_Import.
        /// </summary>
        private LAS_Import _data => DataContext as LAS_Import;

        public LAS_Import_Options_Design()
        {
            InitializeComponent();
        }
    }
}
