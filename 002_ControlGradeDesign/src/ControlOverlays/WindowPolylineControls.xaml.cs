/*
 * Backs a WPF window that edits one PolylineOverlay. The Layer dependency property holds the
 * overlay for the window's XAML to bind to, and PolylineOverlayEditor.CreateControlWindow sets it
 * together with the owner window.
 */
using CommonLib;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlOverlays.Models;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowPolylineControls.xaml
    /// </summary>
    public partial class WindowPolylineControls : WindowBase
    {
        #region Fields
        /// <summary>
        /// Registered as a dependency property so bindings in the window see the new value when
        /// Layer is replaced.
        /// </summary>
        public static readonly DependencyProperty LayerProperty = DependencyProperty.Register("Layer", typeof(PolylineOverlay), typeof(WindowPolylineControls));
        #endregion

        #region Constructors

        public WindowPolylineControls()
        {
            InitializeComponent();
        }

        // --------------------------------------------------------

        public PolylineOverlay Layer
        {
            get
            {
                return (PolylineOverlay)GetValue(LayerProperty);
            }
            set
            {
                SetValue(LayerProperty, value);
            }
        }

#endregion
#region Events

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        #endregion
    }
}
