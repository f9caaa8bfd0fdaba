/*
 * Extends GeoImage with a raw byte array. Cloning builds a new GeoTiff that copies Name, UtmNS,
 * UtmZone, Bitmap and Extent.
 */
using GeoImageLib.GeoImages;
using System.Drawing;

namespace TrackMap3D
{
    //
    // Summary:
    //     Handling of GeoImages.
    public class GeoImageSaver : GeoImage
    {
        public byte[] BitmapArray { get; set; }

        public override GeoImage Clone()
        {
            return new GeoTiff()
            {
                Name = Name,
                UtmNS = UtmNS,
                UtmZone = UtmZone,
                Bitmap = Bitmap,
                Extent = Extent
            };
        }
    }
}
