/*
 * Code-behind for an import options control that exposes a bool dependency property for binding
 * and handles two buttons that set or clear IsSelected on the Aliases of the RCD_Import in its
 * DataContext.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using ImportExportLib;


namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for RCD_Import_Options_Design.xaml
    /// </summary>
    public partial class RCD_Import_Options_Design : UserControl
    {
        /// <summary>
        /// Uses an as-cast, so this is null unless DataContext is an RCD_Import, which both click
        /// handlers require.
        /// </summary>
        private RCD_Import _data { get { return DataContext as RCD_Import; } }

        /// <summary>
        /// Registered under the name ShowAccuracySlider with no metadata, so it defaults to false.
        /// </summary>
        public static readonly DependencyProperty GPSRTKRequiredProperty =
    DependencyProperty.Register(nameof(ShowAccuracySlider),
        typeof(bool), typeof(RCD_Import_Options_Design)
        );

        public bool ShowAccuracySlider
        {
            get => (bool)GetValue(GPSRTKRequiredProperty);
            set => SetValue(GPSRTKRequiredProperty, value);
        }



        public RCD_Import_Options_Design()
        {
            InitializeComponent();
        }

        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Empty aliases are skipped and keep their current selection.
            foreach (var i in _data.Aliases.Where(a => !a.IsEmpty))
            {
                i.IsSelected = true;
            }
        }

        private void buttonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Unlike select all, this clears every alias, empty ones included.
            foreach (var i in _data.Aliases)
            {
                i.IsSelected = false;
            }
        }
    }
}
