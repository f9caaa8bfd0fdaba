/*
 * Shows a choice between a KMZ file export and a Google Earth export, and exposes the choice
 * through GoogleExportType and IsCancelled once the window closes. IsCancelled starts true and
 * only the two export buttons clear it, so every other way of closing counts as cancelled. The
 * Closing handler turns that flag into DialogResult.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.ComponentModel;
using System.Windows;

namespace CommonWindows
{
  /// <summary>
  /// Interaction logic for WindowGoogleExportDialog.xaml
  /// </summary>
  public partial class WindowGoogleExportDialog : WindowBase
  {
    public WindowGoogleExportDialog()
    {
      InitializeComponent();
      // Bound through DataContext = this, this flag is true when the current user lacks export
      // permission.
      DisallowSave = !ControlGradeDesign.ctrlGradeDesign.Instance.Permissions.CanExport.Has();
      GoogleExportType = GoogleExportTypes.Kmz;

      DataContext = this;
      this.Loaded += windowGoogleExportDialog_Loaded;
      this.Closing += windowUtmOrLlDialog_Closing;

      // Set last so that the close box, Cancel and any other close path all report cancellation
      // unless an export button ran first.
      IsCancelled = true;
    }

    private void windowGoogleExportDialog_Loaded(object sender, RoutedEventArgs e)
    {
    }

    void windowUtmOrLlDialog_Closing(object sender, CancelEventArgs e)
    {
      // This runs for every close path, so DialogResult always matches IsCancelled at the moment
      // of closing.
      DialogResult = !IsCancelled;
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      // Resets the type so a cancelled dialog always reports Kmz, whatever was chosen before.
      GoogleExportType = GoogleExportTypes.Kmz;
      Close();
    }

    public GoogleExportTypes GoogleExportType { get; set; }
    public bool DisallowSave { get; set; }

    private void buttonKmz_Click(object sender, RoutedEventArgs e)
    {
      GoogleExportType = GoogleExportTypes.Kmz;
      IsCancelled = false;
      Close();
    }

    private void buttonGoogleEarth_Click(object sender, RoutedEventArgs e)
    {
      GoogleExportType = GoogleExportTypes.GoogleEarth;
      IsCancelled = false;
      Close();
    }

    public bool IsCancelled { get; set; }
  }
}
