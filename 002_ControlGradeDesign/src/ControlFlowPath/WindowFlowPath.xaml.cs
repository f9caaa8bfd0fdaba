/*
 * Window code-behind that exposes the FlowPathOverlay it edits and hands closing and applying to
 * that overlay's FlowPathEditor. Overlay must be set and its Editor must be a FlowPathEditor
 * before either event fires.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.HelperCode;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using DotSpatial.Data;
using DotSpatial.Topology;
using Shapes2DHelper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Xceed.Wpf.Toolkit;
using Point = System.Windows.Point;

namespace ControlFlowPath
{    
    public partial class WindowFlowPath : WindowBase
    {
        public WindowFlowPath()
        {
            InitializeComponent();
            Closing += onClosing;
        }

        public readonly static DependencyProperty MyPropertyProperty = DependencyProperty.Register(
            "Overlay",
            typeof(FlowPathOverlay),
            typeof(WindowFlowPath),
            new PropertyMetadata(null));

        public FlowPathOverlay Overlay
        {
            get { return (FlowPathOverlay)GetValue(MyPropertyProperty); }
            set { SetValue(MyPropertyProperty, value); }
        }

        /// <summary>
        /// Re-read on each use; it is null when the overlay's editor is not a FlowPathEditor.
        /// </summary>
        private FlowPathEditor _editor => Overlay.Editor as FlowPathEditor;

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onClose(object sender, RoutedEventArgs args)
        {
            this.Close();
        }

        private async void onApply(object sender, RoutedEventArgs args)
        {
            // Clears the closing flag before the recalculation starts. The handler is async void,
            // so its exceptions are not returned to the caller.
            _editor._isClosing = false;
            await _editor.CalculateAsync();
        }
    }
}
