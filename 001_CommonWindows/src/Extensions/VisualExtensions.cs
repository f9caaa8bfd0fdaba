using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonWindows.Extensions
{
    public static class VisualExtensions
    {
        /// <summary>
        /// Lays out an element (one not shown in a window) at the given size and renders it into a
        /// frozen bitmap; null for an empty size.
        /// </summary>
        public static BitmapSource RenderToBitmap(this UIElement element, Size size)
        {
            var width = (int)Math.Ceiling(size.Width);
            var height = (int)Math.Ceiling(size.Height);
            if (element == null || width <= 0 || height <= 0)
            {
                return null;
            }
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
