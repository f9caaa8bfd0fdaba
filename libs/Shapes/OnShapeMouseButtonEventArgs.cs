using System;
using System.Windows.Input;

namespace Shapes
{
    /// <summary>
    /// A mouse button pressed on a shape.
    /// </summary>
    public class OnShapeMouseButtonEventArgs : EventArgs
    {
        public IShape Shape { get; set; }
        public MouseButtonEventArgs MouseButtonEventArgs { get; set; }
    }
}
