namespace CommonLib.HelperCode
{
    /// <summary>
    /// A bitmap's pixels copied out in its own pixel format, rows one after another.
    /// </summary>
    public class BitmapPixelData
    {
        public byte[] Pixels { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public int BytesPerPixel { get; set; }
        public int BytesPerRow { get; set; }
    }
}
