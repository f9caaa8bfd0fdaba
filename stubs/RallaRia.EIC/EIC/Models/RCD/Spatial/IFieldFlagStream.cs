// Stand-in for the display maker's RallaRia.EIC SDK (not served): the flags of a field.
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Spatial
{
    public interface IFieldFlagStream : IStream
    {
        string Alias { get; }
        IList<IFlagSessionLayer> FlagSessionLayers { get; }
        void Import();
    }
}
