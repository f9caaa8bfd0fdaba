// Stand-in for the display maker's RallaRia.EIC SDK (not served): an implement of a setup.
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class Implement : NamedObject, IImplement
    {
        public string SerialNumber { get; set; }
        public IImplementType ImplementType { get; set; }
    }
}
