using System;
using System.Windows.Input;

namespace Shapes
{
    /// <summary>
    /// A mouse event on a shape.
    /// </summary>
    public class ShapeMouseEventArgs : EventArgs
    {
        public IShape Shape { get; set; }
        public MouseEventArgs MouseEventArgs { get; set; }
    }
}
