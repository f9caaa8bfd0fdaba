// Stand-in for the display maker's RallaRia.EIC SDK (not served): a field's reference layer, holding its image.
using RallaRia.EIC.Models.RCD.Spatial;
using System;
using System.Drawing;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Spatial
{
    public class ReferenceLayer : IReferenceLayer
    {
        public string Name { get; set; }
        public Guid FieldID { get; set; }
        public IMBR MBR { get; set; }
        public Bitmap AerialImage { get; set; }
    }
}
