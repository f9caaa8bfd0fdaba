/*
 * Defines a WPF tab item that exposes its main menu and two dependency properties: a
 * LayersTabItemData parameter set and a pixel size that defaults to 1 metre. The constructor loads
 * the XAML and then gives every instance its own new parameter object.
 */
using ControlLayerManagement.Models;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using DotSpatial.Data;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Win32;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace ControlLayerManagement
{
    /// <summary>
    /// Interaction logic for LayersTabItem.xaml
    /// </summary>
    public partial class LayersTabItem : TabItem
    {
        /// <summary>
        /// The default is null, and the constructor supplies a per-instance object, so instances do
        /// not share one mutable default.
        /// </summary>
        public static readonly DependencyProperty ParametersProperty =
            DependencyProperty.Register(nameof(Parameters), typeof(LayersTabItemData), typeof(LayersTabItem), new PropertyMetadata(null));

        public static readonly DependencyProperty PixelSizeMetersProperty =
            DependencyProperty.Register(nameof(PixelSizeMeters), typeof(double), typeof(LayersTabItem), new PropertyMetadata(1d));

        public LayersTabItem()
        {
            InitializeComponent();

           // Setting this after InitializeComponent overrides any Parameters value assigned in the
           // XAML markup.
           Parameters = new LayersTabItemData();
        }

        public Menu Menu => menuMain;

        public LayersTabItemData Parameters
        {
            get { return (LayersTabItemData)GetValue(ParametersProperty); }
            set { SetValue(ParametersProperty, value); }
        }

        public double PixelSizeMeters
        {
            get { return (double)GetValue(PixelSizeMetersProperty); }
            set { SetValue(PixelSizeMetersProperty, value); }
        }

        
    }
}
