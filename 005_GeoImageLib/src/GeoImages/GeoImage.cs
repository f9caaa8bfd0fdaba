using CommonLib.HelperCode;
using CommonLib.Models;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// An image that has some geographical reference to it
    /// </summary>
    public abstract class GeoImage : IHasUtmZone, IHasUtmZoneUtmNS
    {
        /// <summary>
        /// Extent is read in the UTM zone and hemisphere given by UtmZone and UtmNS.
        /// </summary>
        public string Name { get; set; }
        public BitmapSource Bitmap { get; set; }
        public virtual Rect Extent { get; set; } // In UTM coords
        public string UtmNS { get; set; }
        public int UtmZone { get; set; }

        /// <summary>
        /// The clones here share the Bitmap reference with the original; pixels are not copied.
        /// </summary>
        public abstract GeoImage Clone();
    }
}
