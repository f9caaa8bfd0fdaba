// Stand-in for SharpKml.Base.Color32 (SharpKml package, not served): a KML colour, written as aabbggrr.
namespace SharpKml.Base
{
    public struct Color32
    {
        private readonly byte _alpha;
        private readonly byte _blue;
        private readonly byte _green;
        private readonly byte _red;

        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            _alpha = alpha;
            _blue = blue;
            _green = green;
            _red = red;
        }

        /// <summary>
        /// The KML form: alpha, blue, green, red as lowercase hex, e.g. opaque red is "ff0000ff".
        /// </summary>
        public override string ToString()
        {
            return $"{_alpha:x2}{_blue:x2}{_green:x2}{_red:x2}";
        }
    }
}
