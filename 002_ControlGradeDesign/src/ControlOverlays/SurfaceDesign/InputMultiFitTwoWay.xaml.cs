using Messaging;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays.SurfaceDesign;

/// <summary>
/// Interaction logic for InputMultiFitTwoWay.xaml
/// </summary>
public partial class InputMultiFitTwoWay : UserControl
{
    /// <summary>
    /// Builds the panel defined in XAML. This class adds no behaviour of its own.
    /// </summary>
    public InputMultiFitTwoWay()
    {
        InitializeComponent();
    }
}
