using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

using BitMiracle.LibTiff.Classic;

using CommonLib.HelperCode;

using static NGettext.Wpf.Translation;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// An image placed by the GeoTIFF tags inside the file (pixel scale and tie point, or a model
    /// transformation, with the coordinate system in the GeoKey directory). Extent is in UTM.
    /// </summary>
    public class GeoTiff : GeoImage
    {
        private const int GTMODELTYPEGEOKEY = 1024;
        private const int GTRASTERTYPEGEOKEY = 1025;
        private const int GEOGRAPHICTYPEGEOKEY = 2048;
        private const int PROJECTEDCSTYPEGEOKEY = 3072;
        private const int MODELTYPEPROJECTED = 1;
        private const int MODELTYPEGEOGRAPHIC = 2;
        private const int RASTERPIXELISPOINT = 2;

        /// <summary>
        /// Returns null when the file carries no GeoTIFF georeference, so that a world file can be
        /// looked for instead. As with world files, the caller's zone and hemisphere are used for
        /// geographic files when valid, and a valid caller zone that differs from the file's zone is
        /// rejected.
        /// </summary>
        internal static GeoTiff Create(string filename, int utmZone, string utmNs)
        {
            double[] pixelScale, tiePoints, transformation;
            short[] geoKeys;
            using (var tiff = Tiff.Open(filename, "r"))
            {
                if (tiff == null)
                    return null;
                pixelScale = readDoubles(tiff, TiffTag.GEOTIFF_MODELPIXELSCALETAG);
                tiePoints = readDoubles(tiff, TiffTag.GEOTIFF_MODELTIEPOINTTAG);
                transformation = readDoubles(tiff, TiffTag.GEOTIFF_MODELTRANSFORMATIONTAG);
                var keyField = tiff.GetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG);
                geoKeys = keyField != null && keyField.Length > 1 ? keyField[1].ToShortArray() : null;
            }

            // Origin is the outer top-left corner of the top-left pixel; the Y pixel size is positive
            // for north-up images.
            double originX, originY, pixelWidth, pixelHeight;
            if (transformation != null && transformation.Length >= 16)
            {
                if (transformation[1] != 0 || transformation[4] != 0)
                    throw new GeoImageException(_("The file '{0}' is rotated against the map grid, which is not supported.", filename));
                pixelWidth = transformation[0];
                pixelHeight = -transformation[5];
                originX = transformation[3];
                originY = transformation[7];
            }
            else if (pixelScale != null && pixelScale.Length >= 2 && tiePoints != null && tiePoints.Length >= 6)
            {
                pixelWidth = pixelScale[0];
                pixelHeight = pixelScale[1];
                originX = tiePoints[3] - tiePoints[0] * pixelWidth;
                originY = tiePoints[4] + tiePoints[1] * pixelHeight;
            }
            else
                return null;

            if (getGeoKey(geoKeys, GTRASTERTYPEGEOKEY) == RASTERPIXELISPOINT)
            {
                // The tie point names the centre of the pixel rather than its corner.
                originX -= pixelWidth / 2;
                originY += pixelHeight / 2;
            }

            var image = loadImage(filename);
            var widthUnits = Math.Abs(image.PixelWidth * pixelWidth);
            var heightUnits = Math.Abs(image.PixelHeight * pixelHeight);
            var geoTiff = new GeoTiff
            {
                Name = Path.GetFileNameWithoutExtension(filename),
                Bitmap = image,
                Extent = new Rect(originX, originY - heightUnits, widthUnits, heightUnits),
                UtmZone = utmZone,
                UtmNS = utmNs
            };

            var modelType = getGeoKey(geoKeys, GTMODELTYPEGEOKEY);
            var projectedCs = getGeoKey(geoKeys, PROJECTEDCSTYPEGEOKEY);
            var geographic = modelType == MODELTYPEGEOGRAPHIC
                || (modelType == null && projectedCs == null && getGeoKey(geoKeys, GEOGRAPHICTYPEGEOKEY) != null)
                || (geoKeys == null && originX >= -180 && originX < 180 && originY >= -90 && originY < 90);

            if (geographic)
            {
                if (!geoTiff.UtmZone.IsUtmZone())
                {
                    geoTiff.UtmZone = CoordsConvert.GetUtmZone(originY, originX);
                    geoTiff.UtmNS = CoordsConvert.GetUtmNS(originY, originX);
                }
                var (utmImage, utmExtent) = BitmapHelpers.TransformLlBitmapToUtm(image, geoTiff.Extent, geoTiff.UtmZone, geoTiff.UtmNS);
                geoTiff.Bitmap = utmImage;
                geoTiff.Extent = utmExtent;
            }
            else if (projectedCs != null)
            {
                // The EPSG code of a UTM grid carries both the zone and the hemisphere.
                geoTiff.UtmZone = CoordsConvert.GetUtmZoneFromSRID(projectedCs.Value);
                geoTiff.UtmNS = CoordsConvert.GetUtmNSFromSRID(projectedCs.Value);
                if (!geoTiff.UtmZone.IsUtmZone())
                    throw new GeoImageException(_("The file '{0}' uses a coordinate system (EPSG {1}) that is not a UTM zone. Please convert it to UTM or to latitude/longitude.", filename, projectedCs.Value));
            }
            else if (modelType == MODELTYPEPROJECTED && !geoTiff.UtmZone.IsUtmZone())
                throw new GeoImageException(_("The file '{0}' does not say which coordinate system it is in.", filename));

            if (!geoTiff.UtmZone.IsUtmZone())
                throw new GeoImageException(_("The file '{0}' does not say which UTM zone it is in.", filename));
            if (geoTiff.UtmZone != utmZone && utmZone.IsUtmZone())
                throw new GeoImageException(_("The file '{0}' seems to be quite far from your existing surface (it's in a different UTM zone). Please tell the support staff if you want this to be supported", filename));

            return geoTiff;
        }

        private static double[] readDoubles(Tiff tiff, TiffTag tag)
        {
            var field = tiff.GetField(tag);
            return field != null && field.Length > 1 ? field[1].ToDoubleArray() : null;
        }

        /// <summary>
        /// The directory is a header of four shorts (the last is the key count) followed by four
        /// shorts per key: id, location, count and value. Only keys held in the directory itself
        /// (location 0) carry a short value; others return null.
        /// </summary>
        private static int? getGeoKey(short[] geoKeys, int keyId)
        {
            if (geoKeys == null || geoKeys.Length < 4)
                return null;
            var count = (ushort)geoKeys[3];
            for (int i = 0; i < count && 4 * i + 7 < geoKeys.Length; i++)
            {
                var entry = 4 + 4 * i;
                if ((ushort)geoKeys[entry] == keyId && geoKeys[entry + 1] == 0)
                    return (ushort)geoKeys[entry + 3];
            }
            return null;
        }

        /// <summary>
        /// Only the first frame is used, and the source pixel format is preserved.
        /// </summary>
        private static BitmapSource loadImage(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var frame = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                frame.Freeze();
                return frame;
            }
        }

        /// <summary>
        /// The clone shares the Bitmap reference with the original.
        /// </summary>
        public override GeoImage Clone()
        {
            return new GeoTiff()
            {
                Name = Name,
                Bitmap = Bitmap,
                Extent = Extent,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }
    }
}
