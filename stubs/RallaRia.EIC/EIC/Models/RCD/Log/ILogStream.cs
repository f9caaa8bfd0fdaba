// Stand-in for the display maker's RallaRia.EIC SDK (not served): a log stream of a card.
using RallaRia.EIC.ModelsImpl.RCD;
using System;
using System.Collections.Generic;

namespace RallaRia.EIC.Models.RCD.Log
{
    public interface ILogStream : IStream
    {
        string Alias { get; }
        IList<ILogBlock> LogBlocks { get; }
        void Import();
        void ProcessSpatialLayers(EquipmentDynamicsInfo info);
        void ProcessSpatialLayers(EquipmentDynamicsInfo info, Action<int> progress);
    }
}
