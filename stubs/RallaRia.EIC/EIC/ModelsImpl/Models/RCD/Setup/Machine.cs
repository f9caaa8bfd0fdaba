// Stand-in for the display maker's RallaRia.EIC SDK (not served): a machine of a setup.
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class Machine : NamedObject, IMachine
    {
        public string SerialNumber { get; set; }
        public IMachineType MachineType { get; set; }
    }
}
