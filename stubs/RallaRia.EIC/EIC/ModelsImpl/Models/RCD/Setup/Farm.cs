// Stand-in for the display maker's RallaRia.EIC SDK (not served): a farm of a setup and the client it belongs to.
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class Farm : NamedObject, IFarm
    {
        public IClient Client { get; set; }
    }
}
