/*
 * Code-behind for the multiplane import options control, which rechecks each newly assigned data
 * context. When that context is a Multiplane_Import with a nonzero MasterBenchOffset, it asks the
 * user, without blocking, whether that value is really the benchmark height.
 */
using ImportExportLib;
using System;
using System.Windows;
using System.Windows.Controls;


namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for Multiplane_Import_Options_Design.xaml
    /// </summary>
    public partial class Multiplane_Import_Options_Design : UserControl
    {
        public Multiplane_Import_Options_Design()
        {
            InitializeComponent();

            // Subscribing here reruns the check each time a different import object is bound.
            this.DataContextChanged += multiplane_Import_Options_Design_DataContextChanged;
        }

        private void multiplane_Import_Options_Design_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var dataContext = this.DataContext;
            // A zero offset raises no prompt, and contexts of any other type are ignored.
            if (dataContext is Multiplane_Import import && import.MasterBenchOffset != 0)
            {
                // The callback captures this import, so only a Yes answer zeroes its offset; No
                // leaves the offset as read.
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblockingWithCallback(NGettext.Wpf.Translation._("This file has a height offset of " + CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(import.MasterBenchOffset) + ". Is this the actual height at the benchmark rather than an offset?  (Press 'No' if unsure)", Array.Empty<object>()), NGettext.Wpf.Translation._("Benchmark", Array.Empty<object>())!, MessageBoxButton.YesNo, MessageBoxImage.None, delegate (MessageBoxResult r)
                {
                    if (r == MessageBoxResult.Yes)
                    {
                        import.MasterBenchOffset = 0;
                    }
                });
            }
        }
    }
}
