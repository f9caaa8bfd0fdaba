/*
 * A mutable holder for a mouse-down flag, a pinned point in real and pixel coordinates, and a map
 * window rectangle.
 */
using System.Windows;

namespace Mapper.HelperCode
{
    public class PanValues
    {
        public bool MouseDownTrue { get; set; } = false;
        public Point PinnedPoint_Real;
        public Point PinnedPoint_Pixel;
        public Rect MapWindowCoords;
    }
}
