using MapLib;
using System;

namespace BrirorenImageLib.HelperCode
{
    /// <summary>
    /// Reads the raster of a PCTI layer.
    /// </summary>
    public static class PctiRead
    {
        /// <summary>
        /// The layer's raster, with its data units; status tells why it could not be read (empty
        /// when it was). The layout of PCTI files is not known to this program, so the status
        /// always says so.
        /// </summary>
        public static RasterStoreFast GetRasterStoreFromPcti(PctiLayerPreviewInfo layer, out string status)
        {
            if (layer == null)
                throw new ArgumentNullException(nameof(layer));
            status = "PCTI files cannot be read by this version (layer " + layer.LayerDisplayName + ").";
            return null;
        }
    }
}
