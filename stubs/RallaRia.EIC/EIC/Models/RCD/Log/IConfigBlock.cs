// Stand-in for the display maker's RallaRia.EIC SDK (not served): the configuration of a log block.
using RallaRia.EIC.Models.RCD.Setup;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Log
{
    public interface IConfigBlock
    {
        ISetup Setup { get; }
        ILogTaskRegion TaskRegion { get; }
        IList<IEquipmentConfiguration> EquipmentConfigurations { get; }
    }
}
