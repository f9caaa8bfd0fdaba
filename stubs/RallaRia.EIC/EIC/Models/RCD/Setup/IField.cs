// Stand-in for the display maker's RallaRia.EIC SDK (not served): a field of a setup.
using RallaRia.EIC.Models.RCD.Datagroup;
using System;

namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface IField : INamedObject
    {
        Guid ID { get; }
    }
}
