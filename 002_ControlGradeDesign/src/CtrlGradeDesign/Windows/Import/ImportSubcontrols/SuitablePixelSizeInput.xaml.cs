using ImportExportLib;
using MapLib;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for SuitablePixelSizeInput.xaml
    /// </summary>
    public partial class SuitablePixelSizeInput : UserControl
    {
		public static readonly DependencyProperty ExistingPixelSizeProperty =
			DependencyProperty.Register("ExistingPixelSize", typeof(double), typeof(SuitablePixelSizeInput),
				new PropertyMetadata(0.0, (s, e) => ((SuitablePixelSizeInput)s).existingPixelSizeChanged(s, e)));

		public SuitablePixelSizeInput()
        {
            InitializeComponent();

            // A new DataContext and a changed ExistingPixelSize run the same handler, so PixelSize
            // is recomputed whichever arrives last.
            this.DataContextChanged += existingPixelSizeChanged;
        }

        private void existingPixelSizeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = this.DataContext as IImportWithPixelSize;

            if (vm is not null)
            {
                //existing pixel is taken from the opened file (ie. a top surface or a normally exported covarage)
				double existingPixelSize = this.ExistingPixelSize;

                //if its far below historical limits within some reasonable margin of error then set it as 2 which also is min bound anyway
                if (existingPixelSize <= 1e-5)
                    existingPixelSize = 2;

                // Overwrites any pixel size already on the view model.
                vm.PixelSize = GridHelpers.GetNearestAcceptableGridCellSize(existingPixelSize);
            }
        }

        public double ExistingPixelSize { get => (double)GetValue(ExistingPixelSizeProperty); 
            set => SetValue(ExistingPixelSizeProperty, value);}
    }
}
