// Stand-in for the display maker's RallaRia.EIC SDK (not served): the setup lists, holding what they are given.
using RallaRia.EIC.Models.RCD.Datagroup;
using RallaRia.EIC.Models.RCD.Setup;
using System.Collections.Generic;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class Setup : ISetup
    {
        public IList<IClient> Clients { get; set; }
        public IList<IFarm> Farms { get; set; }
        public IList<IField> Fields { get; set; }
        public IList<IMachine> Machines { get; set; }
        public IList<IImplement> Implements { get; set; }
        public IList<IMachineType> MachineTypes { get; set; }
        public IList<IImplementType> ImplementTypes { get; set; }
        public IList<ICrop> Crops { get; set; }
        public IList<INamedObject> Brands { get; set; }
        public IList<INamedObject> MachineModels { get; set; }
        public IList<INamedObject> ImplementModels { get; set; }
        public IList<INamedObject> Tasks { get; set; }
    }
}
