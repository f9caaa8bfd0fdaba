/*
 * Code-behind for a user control that exposes two bindable values for its XAML: the projection
 * being chosen, and whether the import also needs units.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.ReprojectionHelpers;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for ProjectionInput.xaml
    /// </summary>
    public partial class ProjectionInput : UserControl
    {
        public ProjectionInput()
        {
            InitializeComponent();
        }

        public SelectProjectionData Projection
        {
            get { return (SelectProjectionData)GetValue(ProjectionProperty); }
            set { SetValue(ProjectionProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the value starts as null and bindings to it are one-way
        /// unless they ask for two-way.
        /// </summary>
        public static readonly DependencyProperty ProjectionProperty =
            DependencyProperty.Register("Projection", typeof(SelectProjectionData), typeof(ProjectionInput));

        public bool ImportNeedsUnits
        {
            get { return (bool)GetValue(ImportNeedsUnitsProperty); }
            set { SetValue(ImportNeedsUnitsProperty, value); }
        }

        /// <summary>
        /// Defaults to false, so units are treated as not needed until a parent sets this.
        /// </summary>
        public static readonly DependencyProperty ImportNeedsUnitsProperty =
            DependencyProperty.Register("ImportNeedsUnits", typeof(bool), typeof(ProjectionInput), new PropertyMetadata(false));
    }
}
