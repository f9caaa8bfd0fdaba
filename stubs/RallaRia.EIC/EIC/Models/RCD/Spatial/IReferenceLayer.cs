// Stand-in for the display maker's RallaRia.EIC SDK (not served): a reference layer (aerial image) of a field.
using System;
using System.Drawing;

namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface IReferenceLayer
    {
        string Name { get; }
        Guid FieldID { get; }
        IMBR MBR { get; }
        Bitmap AerialImage { get; set; }
    }
}
