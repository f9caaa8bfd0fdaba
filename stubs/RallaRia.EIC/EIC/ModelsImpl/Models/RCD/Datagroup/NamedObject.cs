// Stand-in for the display maker's RallaRia.EIC SDK (not served): a named item of a setup, holding its name.
using RallaRia.EIC.Models.RCD.Datagroup;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup
{
    public class NamedObject : INamedObject
    {
        public string Name { get; set; }
    }
}
