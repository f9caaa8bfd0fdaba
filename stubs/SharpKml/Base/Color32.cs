// Stand-in for SharpKml.Base.Color32 (SharpKml package, not served): a KML colour, written as aabbggrr.
namespace SharpKml.Base
{
    public struct Color32
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Alpha = alpha;
            Blue = blue;
            Green = green;
            Red = red;
        }

        public byte Alpha { get; }
        public byte Blue { get; }
        public byte Green { get; }
        public byte Red { get; }

        /// <summary>
        /// The KML form: alpha, blue, green, red as lowercase hex, e.g. opaque red is "ff0000ff".
        /// </summary>
        public override string ToString()
        {
            return $"{Alpha:x2}{Blue:x2}{Green:x2}{Red:x2}";
        }
    }
}
