// Stand-in for the display maker's RallaRia.EIC SDK (not served): a crop of a setup with its varieties.
using RallaRia.EIC.Models.RCD.Datagroup;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface ICrop : INamedObject
    {
        IList<INamedObject> Varieties { get; }
    }
}
