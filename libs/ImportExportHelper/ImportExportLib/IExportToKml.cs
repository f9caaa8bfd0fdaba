using System.Collections.Generic;
using SharpKml.Dom;

namespace ImportExportLib
{
    /// <summary>
    /// A layer that can write itself into a KML document.
    /// </summary>
    public interface IExportToKml
    {
        /// <summary>
        /// The layer as a KML folder of placemarks. styles gets the shared styles the placemarks refer
        /// to; their ids are made from startStyleId so they stay unique across layers.
        /// </summary>
        Folder GetKmlFeatures(int startStyleId, out List<Style> styles);
    }
}
