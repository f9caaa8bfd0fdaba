// Stand-in for the display maker's RallaRia.EIC SDK (not served): an equipment configuration of a logged block.
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface IEquipmentConfiguration
    {
        IList<INavigationReference> NavigationReferences { get; }
        IList<ISection> Sections { get; }
    }
}
