/*
 * Holds a geo image with no extra state; cloning copies the base fields and shares the bitmap
 * reference.
 */
using System.Windows;

namespace GeoImageLib.GeoImages
{
    internal class ShapeFile : GeoImage
    {
        public override GeoImage Clone()
        {
            return new ShapeFile()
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
