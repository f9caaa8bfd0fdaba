// Stand-in for the display maker's RallaRia.EIC SDK (not served): a field of a setup, the farm it belongs to and its area.
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;
using RallaRia.RepresentationSystem;
using System;

namespace RallaRia.EIC.ModelsImpl.Models.RCD.Setup
{
    public class Field : NamedObject, IField
    {
        public Guid ID { get; set; }
        public IFarm Farm { get; set; }
        public VariableNumber Area { get; set; }
    }
}
