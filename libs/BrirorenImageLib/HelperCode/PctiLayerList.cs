using System;
using System.Collections.Generic;

namespace BrirorenImageLib.HelperCode
{
    /// <summary>
    /// Lists the layers of a PCTI image file.
    /// </summary>
    public static class PctiLayerList
    {
        /// <summary>
        /// The layers of the file. The layout of PCTI files is not known to this program (no
        /// caller or file shows it), so reading one is refused.
        /// </summary>
        /// <exception cref="NotSupportedException">Always: PCTI files cannot be read.</exception>
        public static List<PctiLayerPreviewInfo> GetAllLayers(string filename)
        {
            throw new NotSupportedException("PCTI files cannot be read by this version: " + filename);
        }
    }
}
