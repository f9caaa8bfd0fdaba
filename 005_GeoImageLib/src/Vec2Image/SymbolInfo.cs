using System.Drawing;

namespace GeoImageLib.Vec2Image
{
    /// <summary>
    /// How a feature is drawn: its colour and its line width or marker size in pixels.
    /// </summary>
    public class SymbolInfo
    {
        public SymbolInfo(Color color, int size)
        {
            Color = color;
            Size = size;
        }

        public Color Color { get; }
        public int Size { get; }
    }
}
