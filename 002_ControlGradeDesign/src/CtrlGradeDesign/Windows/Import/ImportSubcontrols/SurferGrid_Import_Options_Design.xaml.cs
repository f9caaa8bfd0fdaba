/*
 * Code-behind for the Surfer grid import options control; it pushes the UTM zone and hemisphere
 * chosen in its inputs to the import's UTM manager.
 */
using ImportExportLib;
using System;
using System.Windows.Controls;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for SurferGrid_Import_Options_Design.xaml
    /// </summary>
    public partial class SurferGrid_Import_Options_Design : UserControl
    {
        public SurferGrid_Import_Options_Design()
        {
            InitializeComponent();
        }

		private void ValueChanged(object sender, EventArgs e)
		{
			var export = this.DataContext as SurferGrid_Import;

			if (export != null)
			{
				// A partial choice (zone without hemisphere, or the reverse) leaves the manager's
				// zone as it was.
				if (utmZone.Value.HasValue && utmNS.SelectedValue != null)
				{
					export.UtmManager.SetUtmZone((int)utmZone.Value.Value, utmNS.SelectedValue.ToString());
				}
			}
		}
	}
}
