/*
 * Asks whether coordinates should be UTM, latitude/longitude or neither, and returns the answer in
 * GeographicCoordinateType. It stays null until a button sets it, so null together with a false
 * dialog result means the user backed out.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Windows;
using System.Windows.Input;
using GeoLib = CommonLib.HelperCode;

namespace CommonWindows
{
  /// <summary>
  /// Interaction logic for WindowUtmOrLlDialog.xaml
  /// </summary>
  public partial class WindowUtmOrLlDialog : WindowBase
  {
    public WindowUtmOrLlDialog()
    {
      InitializeComponent();
      DisallowSave = !ControlGradeDesign.ctrlGradeDesign.Instance.Permissions.CanExport.Has();
      GeographicCoordinateType = null;
      DataContext = this;

      KeyUp += keyUp;
    }

    void keyUp(object sender, KeyEventArgs e)
    {
      // DialogResult is left unset, so ShowDialog returns false and GeographicCoordinateType stays
      // null.
      if (e.Key == Key.Escape) Close();
    }

    private void buttonUtm_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
      GeographicCoordinateType = GeoLib.CoordinateType.Utm;
      Close();
    }

    private void buttonGeographic_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
      GeographicCoordinateType = GeoLib.CoordinateType.LatLon;
      Close();
    }

    private void buttonNon_Click(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult on a window shown with ShowDialog closes it, so this choice ends the
      // dialog without an explicit Close call.
      DialogResult = true;
      GeographicCoordinateType = GeoLib.CoordinateType.None;
    }
    public GeoLib.CoordinateType? GeographicCoordinateType { get; set; }
    public bool DisallowSave { get; set; }
  }
}
