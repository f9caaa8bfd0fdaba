using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Loading, saving, converting and reprojecting bitmaps. Bitmaps returned here are frozen, so
    /// they can be handed between threads.
    /// </summary>
    public static class BitmapHelpers
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        // Output pixels between two exactly reprojected grid points are interpolated; over a few
        // pixels the projection is as good as linear.
        private const int REPROJECTIONSTEP = 16;
        // Points taken along each edge to find the UTM rectangle holding a lat/lon rectangle.
        private const int EDGESAMPLES = 32;

        /// <summary>
        /// Downloads and decodes an image. A failed request throws HttpRequestException, whose
        /// message holds the status code (e.g. 401).
        /// </summary>
        public static async Task<BitmapSource> GetBitmapSourceFromURLAsync(string url, CancellationToken token = default(CancellationToken))
        {
            using (var response = await _httpClient.GetAsync(url, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                using (var stream = new MemoryStream(bytes))
                    return decode(stream);
            }
        }

        /// <summary>
        /// Reads an image file without keeping it open.
        /// </summary>
        public static BitmapSource LoadImage(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                return decode(stream);
        }

        private static BitmapSource decode(Stream stream)
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }

        /// <summary>
        /// Writes the bitmap in the format its extension names (.jpg/.jpeg, .bmp, .gif, .tif/.tiff,
        /// otherwise PNG).
        /// </summary>
        public static void Save(this BitmapSource bitmap, string filename)
        {
            BitmapEncoder encoder;
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".gif":
                    encoder = new GifBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    encoder = new TiffBitmapEncoder();
                    break;
                default:
                    encoder = new PngBitmapEncoder();
                    break;
            }
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                encoder.Save(stream);
        }

        /// <summary>
        /// Writes the bitmap as a PNG file.
        /// </summary>
        public static void SaveAsPNG(this BitmapSource bitmap, string filename)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                encoder.Save(stream);
        }

        /// <summary>
        /// A bitmap with one pixel per cell of grid[column, row] (row 0 at the top), each cell holding
        /// a packed colour (alpha, red, green, blue bytes, alpha highest). Null cells are transparent.
        /// With freeze the bitmap is frozen, so any thread may use it.
        /// </summary>
        public static WriteableBitmap CreateBitmapFromARGBByteValues(double[,] grid, double nullValue, bool freeze)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var pixels = new byte[columns * rows * 4];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    double value = grid[col, row];
                    if (value == nullValue || double.IsNaN(value))
                        continue;
                    uint argb = (uint)(long)value;
                    int i = (row * columns + col) * 4;
                    pixels[i] = (byte)argb;
                    pixels[i + 1] = (byte)(argb >> 8);
                    pixels[i + 2] = (byte)(argb >> 16);
                    pixels[i + 3] = (byte)(argb >> 24);
                }
            }

            var bitmap = new WriteableBitmap(Math.Max(columns, 1), Math.Max(rows, 1), 96, 96, PixelFormats.Bgra32, null);
            if (columns > 0 && rows > 0)
                bitmap.WritePixels(new Int32Rect(0, 0, columns, rows), pixels, columns * 4, 0);
            if (freeze)
                bitmap.Freeze();
            return bitmap;
        }

        // The largest side ResizeByScreenCoordinate makes.
        private const int MAXRESIZEPIXELS = 4096;

        /// <summary>
        /// The bitmap, which covers extent, placed into a transparent bitmap that covers
        /// targetExtent (both north-up map rectangles, Y growing north), at the bitmap's own
        /// resolution but no more than 4096 pixels a side. Parts outside targetExtent are cut off.
        /// </summary>
        public static BitmapSource ResizeByScreenCoordinate(BitmapSource bitmap, Rect extent, Rect targetExtent)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            if (!(extent.Width > 0 && extent.Height > 0 && targetExtent.Width > 0 && targetExtent.Height > 0))
                throw new ArgumentException("Both extents need a size.");

            double width = targetExtent.Width * bitmap.PixelWidth / extent.Width;
            double height = targetExtent.Height * bitmap.PixelHeight / extent.Height;
            double shrink = Math.Min(1, MAXRESIZEPIXELS / Math.Max(width, height));
            int pixelWidth = Math.Max(1, (int)Math.Round(width * shrink));
            int pixelHeight = Math.Max(1, (int)Math.Round(height * shrink));
            double scaleX = pixelWidth / targetExtent.Width;
            double scaleY = pixelHeight / targetExtent.Height;

            // Pixel rows run south, so the image's top is its north edge (Y + Height).
            var placement = new Rect(
                (extent.X - targetExtent.X) * scaleX,
                (targetExtent.Y + targetExtent.Height - (extent.Y + extent.Height)) * scaleY,
                extent.Width * scaleX,
                extent.Height * scaleY);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawImage(bitmap, placement);
            var result = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// The bitmap, which covers extent, redrawn with one pixel per cell of cellSize over
        /// targetExtent (both north-up map rectangles, Y growing north); parts of targetExtent the
        /// bitmap does not cover are transparent.
        /// </summary>
        public static BitmapSource Resize(BitmapSource bitmap, Rect extent, double cellSize, Rect targetExtent)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            if (!(cellSize > 0 && extent.Width > 0 && extent.Height > 0 && targetExtent.Width > 0 && targetExtent.Height > 0))
                throw new ArgumentException("The extents and the cell size need a size.");

            int pixelWidth = Math.Max(1, (int)Math.Round(targetExtent.Width / cellSize));
            int pixelHeight = Math.Max(1, (int)Math.Round(targetExtent.Height / cellSize));
            double scaleX = pixelWidth / targetExtent.Width;
            double scaleY = pixelHeight / targetExtent.Height;

            // Pixel rows run south, so the image's top is its north edge (Y + Height).
            var placement = new Rect(
                (extent.X - targetExtent.X) * scaleX,
                (targetExtent.Y + targetExtent.Height - (extent.Y + extent.Height)) * scaleY,
                extent.Width * scaleX,
                extent.Height * scaleY);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawImage(bitmap, placement);
            var result = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// The bitmap's pixels in its own pixel format, with no padding between rows.
        /// </summary>
        public static BitmapPixelData ConvertToBytes(this BitmapSource bitmap)
        {
            int bytesPerPixel = (bitmap.Format.BitsPerPixel + 7) / 8;
            int bytesPerRow = bitmap.PixelWidth * bytesPerPixel;
            var pixels = new byte[bytesPerRow * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, bytesPerRow, 0);
            return new BitmapPixelData
            {
                Pixels = pixels,
                PixelWidth = bitmap.PixelWidth,
                PixelHeight = bitmap.PixelHeight,
                BytesPerPixel = bytesPerPixel,
                BytesPerRow = bytesPerRow
            };
        }

        /// <summary>
        /// Writes pixels, rows stride bytes apart, into the rectangle of the bitmap.
        /// </summary>
        public static void CopyFromBytes(this WriteableBitmap bitmap, Int32Rect rect, byte[] pixels, int stride)
        {
            bitmap.WritePixels(rect, pixels, stride, 0);
        }

        /// <summary>
        /// The bitmap cut down to the smallest rectangle holding every pixel that is not
        /// edgeColor (alpha ignored); imageRect is that rectangle. A bitmap of edgeColor only is
        /// returned whole.
        /// </summary>
        public static BitmapSource TrimEdges(this BitmapSource bitmap, Color edgeColor, out Int32Rect imageRect)
        {
            var (pixels, width, height) = toBgra32(bitmap);
            int left = width, right = -1, top = height, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    if (pixels[i] != edgeColor.B || pixels[i + 1] != edgeColor.G || pixels[i + 2] != edgeColor.R)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            if (right < 0)
            {
                imageRect = new Int32Rect(0, 0, width, height);
                return bitmap;
            }
            imageRect = new Int32Rect(left, top, right - left + 1, bottom - top + 1);
            var cropped = new CroppedBitmap(bitmap, imageRect);
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// The bitmap encoded as PNG.
        /// </summary>
        public static byte[] ToByteArray(this System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The step (0 to 255) of a 256-step colour table for the value, where minimum is step 0
        /// and minimum + range step 255; values beyond take the end steps, and a range of zero or
        /// less gives step 0.
        /// </summary>
        public static int ScaledValue(double value, double range, double minimum)
        {
            if (!(range > 0) || double.IsNaN(value))
                return 0;
            return (int)Math.Max(0, Math.Min(255, Math.Round((value - minimum) / range * 255)));
        }

        /// <summary>
        /// A GDI+ copy of the bitmap in 32-bit ARGB.
        /// </summary>
        public static System.Drawing.Bitmap ToBitmap(this BitmapSource source)
        {
            var (pixels, width, height) = toBgra32(source);
            var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                // GDI+ ARGB is stored as B, G, R, A bytes, the same as WPF's Bgra32.
                for (int row = 0; row < height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(pixels, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>
        /// A frozen WPF copy of a GDI+ bitmap in Bgra32.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            var pixels = new byte[width * height * 4];
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * width * 4, width * 4);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Reprojects a north-up image covering a longitude (X) / latitude (Y) rectangle into the
        /// given UTM zone. The result is north-up in UTM with square pixels of about the source's
        /// ground size; areas outside the source are transparent. Returns the image and its UTM
        /// rectangle.
        /// </summary>
        public static (BitmapSource, Rect) TransformLlBitmapToUtm(System.Drawing.Bitmap image, Rect extentLl, int utmZone, string utmNs)
        {
            return TransformLlBitmapToUtm(image.ToBitmapSource(), extentLl, utmZone, utmNs);
        }

        /// <inheritdoc cref="TransformLlBitmapToUtm(System.Drawing.Bitmap, Rect, int, string)"/>
        public static (BitmapSource, Rect) TransformLlBitmapToUtm(BitmapSource image, Rect extentLl, int utmZone, string utmNs)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));
            if (extentLl.IsEmpty || extentLl.Width <= 0 || extentLl.Height <= 0)
                throw new ArgumentException("The lat/lon extent has no area", nameof(extentLl));

            var (source, sourceWidth, sourceHeight) = toBgra32(image);
            var ns = string.IsNullOrWhiteSpace(utmNs) ? (extentLl.Y + extentLl.Height / 2 < 0 ? "S" : "N") : utmNs;
            var zoneNs = utmZone + ns;

            // The UTM rectangle holding the source's outline.
            double minE = double.MaxValue, minN = double.MaxValue, maxE = double.MinValue, maxN = double.MinValue;
            for (int i = 0; i <= EDGESAMPLES; i++)
            {
                var fraction = (double)i / EDGESAMPLES;
                var lon = extentLl.X + fraction * extentLl.Width;
                var lat = extentLl.Y + fraction * extentLl.Height;
                foreach (var lonLat in new[] { new Point(lon, extentLl.Top), new Point(lon, extentLl.Bottom), new Point(extentLl.Left, lat), new Point(extentLl.Right, lat) })
                {
                    var utm = CoordsConvert.ConvertLlToUtm(lonLat, utmZone, ns);
                    minE = Math.Min(minE, utm.X);
                    maxE = Math.Max(maxE, utm.X);
                    minN = Math.Min(minN, utm.Y);
                    maxN = Math.Max(maxN, utm.Y);
                }
            }

            var pixelSize = ((maxE - minE) / sourceWidth + (maxN - minN) / sourceHeight) / 2;
            var width = Math.Max(1, (int)Math.Ceiling((maxE - minE) / pixelSize));
            var height = Math.Max(1, (int)Math.Ceiling((maxN - minN) / pixelSize));
            var extentUtm = new Rect(minE, maxN - height * pixelSize, width * pixelSize, height * pixelSize);

            // Longitude and latitude at every REPROJECTIONSTEP-th output pixel centre.
            var nodesX = (width - 1) / REPROJECTIONSTEP + 2;
            var nodesY = (height - 1) / REPROJECTIONSTEP + 2;
            var nodeLon = new double[nodesY, nodesX];
            var nodeLat = new double[nodesY, nodesX];
            for (int j = 0; j < nodesY; j++)
                for (int i = 0; i < nodesX; i++)
                {
                    double lat = 0, lon = 0;
                    CoordsConvert.IUTM2LatLon(maxN - (j * REPROJECTIONSTEP + 0.5) * pixelSize, minE + (i * REPROJECTIONSTEP + 0.5) * pixelSize, zoneNs, ref lat, ref lon);
                    nodeLon[j, i] = lon;
                    nodeLat[j, i] = lat;
                }

            var top = extentLl.Y + extentLl.Height;
            var pixels = new byte[width * height * 4];
            System.Threading.Tasks.Parallel.For(0, height, row =>
            {
                var j = row / REPROJECTIONSTEP;
                var v = (double)(row % REPROJECTIONSTEP) / REPROJECTIONSTEP;
                for (int col = 0; col < width; col++)
                {
                    var i = col / REPROJECTIONSTEP;
                    var u = (double)(col % REPROJECTIONSTEP) / REPROJECTIONSTEP;
                    var lon = (1 - v) * ((1 - u) * nodeLon[j, i] + u * nodeLon[j, i + 1]) + v * ((1 - u) * nodeLon[j + 1, i] + u * nodeLon[j + 1, i + 1]);
                    var lat = (1 - v) * ((1 - u) * nodeLat[j, i] + u * nodeLat[j, i + 1]) + v * ((1 - u) * nodeLat[j + 1, i] + u * nodeLat[j + 1, i + 1]);
                    var sourceCol = (int)Math.Floor((lon - extentLl.X) / extentLl.Width * sourceWidth);
                    var sourceRow = (int)Math.Floor((top - lat) / extentLl.Height * sourceHeight);
                    if (sourceCol < 0 || sourceRow < 0 || sourceCol >= sourceWidth || sourceRow >= sourceHeight)
                        continue;
                    Buffer.BlockCopy(source, (sourceRow * sourceWidth + sourceCol) * 4, pixels, (row * width + col) * 4, 4);
                }
            });

            var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            result.Freeze();
            return (result, extentUtm);
        }

        private static (byte[], int, int) toBgra32(BitmapSource source)
        {
            var converted = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            var pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            return (pixels, width, height);
        }
    }
}
