// Stand-in for the display maker's RallaRia.EIC SDK (not served): the export of a field's reference layers.
using RallaRia.EIC.Models.RCD.Spatial;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD
{
    public interface IFieldExportStream : IStream
    {
        IList<IReferenceLayer> ReferenceLayers { get; set; }

        void Export();
    }
}
