// Stand-in for the display maker's RallaRia.EIC SDK (not served): the setup of a card: clients, farms, fields, equipment and the other named lists.
using RallaRia.EIC.Models.RCD.Datagroup;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface ISetup
    {
        IList<IClient> Clients { get; set; }
        IList<IFarm> Farms { get; set; }
        IList<IField> Fields { get; set; }
        IList<IMachine> Machines { get; set; }
        IList<IImplement> Implements { get; set; }
        IList<IMachineType> MachineTypes { get; set; }
        IList<IImplementType> ImplementTypes { get; set; }
        IList<ICrop> Crops { get; }
        IList<INamedObject> Brands { get; }
        IList<INamedObject> MachineModels { get; }
        IList<INamedObject> ImplementModels { get; }
        IList<INamedObject> Tasks { get; }
    }
}
