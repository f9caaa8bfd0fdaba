using System;
using System.IO;

using GeoImageLib.GeoImages;

using static NGettext.Wpf.Translation;

namespace GeoImageLib
{
    /// <summary>
    /// Opens image files that carry a georeference as GeoImages, in UTM.
    /// </summary>
    public static class GeoImageFactory
    {
        /// <summary>
        /// Lower-case extensions with the dot: the image types a world file can accompany (TIFFs may
        /// also carry their own GeoTIFF georeference).
        /// </summary>
        public static readonly string[] AcceptedImageExtensions = { ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        /// <summary>
        /// A TIFF's own georeference wins over a world file beside it. The zone and hemisphere are
        /// those of the open project; an invalid zone means there is none yet.
        /// </summary>
        public static GeoImage[] Create(string filename, int utmZone, string utmNs)
        {
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException("Parameter was null or empty", nameof(filename));
            if (!File.Exists(filename))
                throw new FileNotFoundException("File doesn't exist (" + filename + ")");

            var extension = Path.GetExtension(filename).ToLowerInvariant();
            if (Array.IndexOf(AcceptedImageExtensions, extension) < 0)
                throw new GeoImageException(_("Files of type '{0}' can't be opened as a georeferenced image.", extension));

            if (extension == ".tif" || extension == ".tiff")
            {
                var geoTiff = GeoTiff.Create(filename, utmZone, utmNs);
                if (geoTiff != null)
                    return new GeoImage[] { geoTiff };
            }

            return new GeoImage[] { WorldFileBased.Create(filename, utmZone, utmNs) };
        }
    }
}
