// Stand-in for the display maker's RallaRia.EIC SDK (not served): an operation logged in a task region.
using RallaRia.RepresentationSystem;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Log
{
    public interface ILogOperation
    {
        DefinedTypeValue Type { get; }
        IList<IMeter> Meters { get; }
    }
}
