using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;

namespace KmzLib
{
    /// <summary>
    /// Google Earth (KMZ) export of map images.
    /// </summary>
    public static class KmzRelated
    {
        private const string IMAGE_ENTRY = "files/overlay.png";

        /// <summary>
        /// Writes a KMZ: a zip holding the image as a PNG and a doc.kml whose ground overlay lays
        /// the image over boundsUtm. Pixels of transparentColor become transparent. utmZone is the
        /// zone and hemisphere of the bounds, e.g. "55S".
        /// </summary>
        public static void SaveImageAsKmz(string fileName, string layerName, BitmapSource image, Color transparentColor,
            Rect boundsUtm, string utmZone)
        {
            byte[] png = encodePng(makeTransparent(image, transparentColor));

            // The four corners counter-clockwise from the lower left, as gx:LatLonQuad wants them;
            // UTM grid north is not true north, so the image is a quadrilateral in degrees.
            var corners = new[]
            {
                CoordsConvert.ConvertUtmToLl(new Point(boundsUtm.Left, boundsUtm.Top), utmZone),
                CoordsConvert.ConvertUtmToLl(new Point(boundsUtm.Right, boundsUtm.Top), utmZone),
                CoordsConvert.ConvertUtmToLl(new Point(boundsUtm.Right, boundsUtm.Bottom), utmZone),
                CoordsConvert.ConvertUtmToLl(new Point(boundsUtm.Left, boundsUtm.Bottom), utmZone),
            };
            var coordinates = new StringBuilder();
            foreach (var c in corners)
            {
                if (coordinates.Length > 0) coordinates.Append(' ');
                coordinates.Append(c.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(c.Y.ToString("R", CultureInfo.InvariantCulture));
            }
            string name = SecurityElement.Escape(layerName ?? string.Empty);
            string kml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\">\n" +
                "  <Document>\n" +
                $"    <name>{name}</name>\n" +
                "    <GroundOverlay>\n" +
                $"      <name>{name}</name>\n" +
                $"      <Icon><href>{IMAGE_ENTRY}</href></Icon>\n" +
                $"      <gx:LatLonQuad><coordinates>{coordinates}</coordinates></gx:LatLonQuad>\n" +
                "    </GroundOverlay>\n" +
                "  </Document>\n" +
                "</kml>\n";

            using (var file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                // Google Earth reads the first .kml entry of the archive, so doc.kml comes first.
                var kmlEntry = zip.CreateEntry("doc.kml");
                using (var writer = new StreamWriter(kmlEntry.Open(), new UTF8Encoding(false)))
                {
                    writer.Write(kml);
                }
                var imageEntry = zip.CreateEntry(IMAGE_ENTRY, CompressionLevel.NoCompression);
                using (var stream = imageEntry.Open())
                {
                    stream.Write(png, 0, png.Length);
                }
            }
        }

        private static BitmapSource makeTransparent(BitmapSource image, Color transparentColor)
        {
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            int stride = checked(width * 4);
            var pixels = new byte[checked(stride * height)];
            bgra.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i] == transparentColor.B && pixels[i + 1] == transparentColor.G && pixels[i + 2] == transparentColor.R)
                {
                    pixels[i + 3] = 0;
                }
            }
            return BitmapSource.Create(width, height, image.DpiX, image.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }

        private static byte[] encodePng(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
