// Stands in for HelixToolkit.Wpf's HelixViewport3D (the package is not served). A plain stand-in
// for the renderer's viewport: it shows WPF's own Viewport3D with its camera and children. The
// renderer's mouse camera handling, view cube and overlays are not part of it.
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class HelixViewport3D : ContentControl
    {
        public HelixViewport3D()
        {
            Viewport = new Viewport3D { ClipToBounds = true };
            Viewport.Camera = new PerspectiveCamera();
            Content = Viewport;
        }

        /// <summary>
        /// The WPF viewport that draws the scene.
        /// </summary>
        public Viewport3D Viewport { get; }

        public ProjectionCamera Camera
        {
            get => Viewport.Camera as ProjectionCamera;
            set => Viewport.Camera = value;
        }

        public Visual3DCollection Children => Viewport.Children;
    }
}
