// Stand-in for the display maker's RallaRia.EIC SDK (not served): an out-of-box machine type.
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class OutOfBoxMachineType : NamedObject, IMachineType
    {
    }
}
