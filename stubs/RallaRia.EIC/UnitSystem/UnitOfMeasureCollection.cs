// Stand-in for the display maker's RallaRia.EIC SDK (not served): the units of measure by code; a code not yet known is added.
using System.Collections.Concurrent;

namespace RallaRia.UnitSystem
{
    public class UnitOfMeasureCollection
    {
        private readonly ConcurrentDictionary<string, UnitOfMeasure> _units = new ConcurrentDictionary<string, UnitOfMeasure>();

        public UnitOfMeasure this[string code] => _units.GetOrAdd(code, c => new UnitOfMeasure(c));
    }
}
