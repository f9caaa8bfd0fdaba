/*
 * Georeferences a raster image from its accompanying World File and produces a GeoImage whose UTM
 * extent comes from pixel counts, scales and origin. Create finds the World File next to the image
 * and loads the bitmap. It treats the origin as the north-west corner and stores the Y scale
 * flipped to positive. A .prj file with the same base name can replace the caller's UTM zone and
 * hemisphere. Without one, an origin inside longitude/latitude bounds is treated as degrees and
 * the bitmap is reprojected to UTM. The result must end in a valid zone, and that zone must match
 * the caller's when the caller supplied a valid one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

using System.Windows.Media;
using System.Windows.Media.Imaging;

using CommonLib.HelperCode;

using ProjNet.IO.CoordinateSystems;

using static NGettext.Wpf.Translation;

namespace GeoImageLib.GeoImages
{
    internal class WorldFileBased : GeoImage
    {
        #region Instance?
        /// <summary>
        /// The X coordinate of the center of the upper left hand corner pixel in the image.
        /// </summary>
        public double MinimumXCoord { get; set; }

        /// <summary>
        /// Southern edge in ground units; together with MinimumXCoord it is the Rect origin that
        /// Extent returns.
        /// </summary>
        public double MinimumYCoord { get; set; }

        /// <summary>
        /// Ground size is pixel count times scale. ImageYScale is stored positive so Height stays
        /// positive for north-up images; Width can be negative, which is why Extent takes its
        /// absolute value.
        /// </summary>
        public double Height => ImagePixelHeight * ImageYScale;
        public double Width => ImagePixelWidth * ImageXScale;

        public int ImagePixelWidth { get; set; }
        public int ImagePixelHeight { get; set; }
        /// <summary>
        /// The X scale factor; pixel size in the X direction in units of the ground reference
        /// </summary>
        public double ImageXScale { get; set; }
        /// <summary>
        /// The Y scale factor; pixel size in the Y direction in units of the ground reference
        /// </summary>
        public double ImageYScale { get; set; } // E
        #endregion

        /// <summary>
        /// The caller's zone and hemisphere are the defaults, kept unless the .prj file or a
        /// geographic origin supplies others.
        /// </summary>
        public static WorldFileBased Create(string filename, int utmZone, string utmNs)
        {
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException("Parameter was null or empty", nameof(filename));
            if (!File.Exists(filename))
                throw new FileNotFoundException("File doesn't exist (" + filename + ")");

            // If the .world is in the same folder as the image, then it is automatically loaded
            var worldFileOptions = WorldFile.GetWorldFilePathFromImagePath(filename);
            // The first candidate that exists is used, checked in order: the extensions for the
            // image type, then .wld, then .world.
            var worldFile = worldFileOptions.FirstOrDefault(f => File.Exists(f));

            if (worldFile == null)
                throw new GeoImageException(_("The file you have specified does not appear to have internal georeference info or an accompanying World File. expected to find one of: ({0})", string.Join(", ", worldFileOptions)));

            var image = loadImage(filename);
            var wf = WorldFile.Load(worldFile);
            
            // World File Y scales are negative for north-up images. An origin of 6,000,000 with
            // scale −0.5 and 1,000 rows gives a southern edge of 5,999,500 and an ImageYScale of
            // 0.5.
            var imageData = new WorldFileBased()
            {
                ImagePixelHeight = image.PixelHeight,
                ImagePixelWidth = image.PixelWidth,
                ImageXScale = wf.XScale,
                ImageYScale = -1 * wf.YScale,
                MinimumXCoord = wf.XOrigin,
                MinimumYCoord = wf.YOrigin + (image.PixelHeight * wf.YScale),
                UtmZone = utmZone,
                UtmNS = utmNs,
                Bitmap = image,
                Name = Path.GetFileNameWithoutExtension(filename)
            };

            var projFilename = Path.ChangeExtension(filename, ".prj");
            if (File.Exists(projFilename))
            {
                // Get UTM zone and north/south from .PRJ file
                var coordSys = CoordinateSystemWktReader.Parse(File.ReadAllText(projFilename));
                // Only projected coordinate systems are handled; a geographic WKT throws here.
                if (coordSys is not ProjNet.CoordinateSystems.ProjectedCoordinateSystem projected)
                    throw new NotImplementedException(_("Maybe this file has a worldfile in spherical coordinates? Tell Jordan to make this program able to deal with such animals"));

                var geogname = projected.GeographicCoordinateSystem.Name.ToUpperInvariant();

                // Only WGS 84 transverse Mercator is mapped to a zone; other datums or projections
                // keep the caller's zone and hemisphere.
                if ((geogname == "GCS_WGS_1984" || geogname == "WGS84_/_GEOGRAPHIC" || geogname== "GCS_GEOGRAPHIC COORDINATE SYSTEM") && projected.Projection.ClassName.ToUpperInvariant() == "TRANSVERSE_MERCATOR")
                {
                    if (projected.Authority.ToUpperInvariant() == "EPSG")
                    {
                        imageData.UtmZone = CoordsConvert.GetUtmZoneFromSRID((int)projected.AuthorityCode);
                        imageData.UtmNS = CoordsConvert.GetUtmNSFromSRID((int)projected.AuthorityCode);
                    }
                    else if (projected.Authority == "")
                    {
                        // Without an authority, the UTM convention is read from the projection
                        // parameters: a false northing of 10,000,000 marks the southern
                        // hemisphere.
                        if (projected.Projection.GetParameter("false_northing").Value == 10000000)
                            imageData.UtmNS = "S";
                        else
                            imageData.UtmNS = "N";
                        var centralMeridian = projected.Projection.GetParameter("central_meridian");
                        // Zone from the central meridian, with halves rounded away from zero: 147°
                        // → 24.5 → 25 → 30 + 25 = 55; −3° → −0.5 → −1 → 31 − 1 = 30; 3° → 0.5 → 1
                        // → 31.
                        imageData.UtmZone = centralMeridian.Value > 0 ? 30 + (int)Math.Round(centralMeridian.Value / 6.0, 0, MidpointRounding.AwayFromZero) : 31 + (int)Math.Round(centralMeridian.Value / 6.0, 0, MidpointRounding.AwayFromZero);
                    }
                    else
                        throw new InvalidOperationException(_("Can't figure out which zone it's meant to be in. Ask Jordan to look at this"));
                }
            }
            else if (wf.XOrigin >= -180 && wf.XOrigin < 180 && wf.YOrigin >= -90 && wf.YOrigin < 90)
            {
                // World file is specified in geographic coordinates, so convert it to UTM
                if (!imageData.UtmZone.IsUtmZone())
                {
                    // The zone is derived from the origin point (latitude YOrigin, longitude
                    // XOrigin) only when the caller gave no valid zone.
                    imageData.UtmZone = CoordsConvert.GetUtmZone(wf.YOrigin, wf.XOrigin);
                    imageData.UtmNS = CoordsConvert.GetUtmNS(wf.YOrigin, wf.XOrigin);
                }

                // World file is presented as the upper left corner
                var h = imageData.ImagePixelHeight * imageData.ImageYScale;
                // h is the height in degrees, since ImageYScale is already positive, so the rect's
                // Y is the southern latitude. Example: origin latitude −10 with 100 rows of 0.01°
                // gives Y = −11 and height 1.
                var imgLLExtent = new Rect(wf.XOrigin, wf.YOrigin - h, Math.Abs((imageData.ImagePixelWidth * imageData.ImageXScale)), h);
                // Reprojection changes the pixel grid, so the bitmap, origin, pixel counts and
                // scales are all replaced with the UTM result.
                var (newImage, newExtentUtm) = BitmapHelpers.TransformLlBitmapToUtm(image, imgLLExtent, imageData.UtmZone, imageData.UtmNS);
                imageData.Bitmap = newImage;
                imageData.MinimumXCoord = newExtentUtm.X;
                imageData.MinimumYCoord = newExtentUtm.Y;
                imageData.ImagePixelWidth = newImage.PixelWidth;
                imageData.ImageXScale = newExtentUtm.Width / newImage.PixelWidth;
                imageData.ImagePixelHeight = newImage.PixelHeight;
                imageData.ImageYScale = newExtentUtm.Height / newImage.PixelHeight;
            }

            // Without a .prj and with an origin outside degree bounds, the values are taken as UTM
            // as they stand, so the caller's zone must already be valid to pass this check.
            if (!imageData.UtmZone.IsUtmZone())
                throw new InvalidOperationException(_("There was an issue parsing the geo reference information for this worldfile. Please send to support for analysis."));
            // A caller with no valid zone accepts whatever zone the file yields.
            if (imageData.UtmZone != utmZone && utmZone.IsUtmZone())
                throw new InvalidOperationException(_("The file '{0}' seems to be quite far from your existing surface (it's in a different UTM zone). Please tell the support staff if you want this to be supported", filename));

            return imageData;
        }

        /// <summary>
        /// OnLoad caching reads the whole image before the stream or URI is released. Freeze makes
        /// the bitmap immutable, so it can be handed across threads.
        /// </summary>
        private static WriteableBitmap loadImage(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException("Parameter was null or empty", nameof(filename));
            if (!File.Exists(filename))
                throw new FileNotFoundException("File doesn't exist (" + filename + ")");

            WriteableBitmap bitmap;

            // TIFF files are decoded directly; only the first frame is used, with its pixel format
            // preserved.
            if (Path.GetExtension(filename).ToUpperInvariant() == ".TIFF" ||
                Path.GetExtension(filename).ToUpperInvariant() == ".TIF")
            {
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    bitmap = new WriteableBitmap(new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]);
            }
            else
            {
                var bmi = new BitmapImage();
                bmi.BeginInit();
                bmi.CacheOption = BitmapCacheOption.OnLoad;
                bmi.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
                bmi.EndInit();

                bitmap = new WriteableBitmap(bmi);
            }

            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Copies every field that Extent is computed from, so the clone has the same footprint;
        /// the bitmap object is shared.
        /// </summary>
        public override GeoImage Clone()
        {
            return new WorldFileBased()
            {
                Name = Name,
                Bitmap = Bitmap,
                MinimumXCoord = MinimumXCoord,
                MinimumYCoord = MinimumYCoord,
                ImagePixelWidth = ImagePixelWidth,
                ImagePixelHeight = ImagePixelHeight,
                ImageXScale = ImageXScale,
                ImageYScale = ImageYScale,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }

        /// <summary>
        /// Recomputed from the coordinate and scale fields on every read, so assigning Extent
        /// through the base setter does not change what this returns.
        /// </summary>
        public override Rect Extent => new Rect(
            MinimumXCoord,
            MinimumYCoord,
            Math.Abs(Width),
            Height);
    }
}
