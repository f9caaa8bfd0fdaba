using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;

namespace ControlLayerManagement
{
    /// <summary>
    /// Lists one LayerItem per layer of Layers, top layer first. The LayerItems find this list as
    /// their ancestor to learn the collection their layer belongs to.
    /// </summary>
    public partial class LayersList : UserControl
    {
        public static readonly DependencyProperty LayersProperty =
            DependencyProperty.Register(nameof(Layers), typeof(LayerVariablesCollection), typeof(LayersList), new PropertyMetadata(null));

        public LayersList()
        {
            InitializeComponent();
        }

        public LayerVariablesCollection Layers
        {
            get { return (LayerVariablesCollection)GetValue(LayersProperty); }
            set { SetValue(LayersProperty, value); }
        }
    }
}
