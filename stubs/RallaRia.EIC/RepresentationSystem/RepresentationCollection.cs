// Stand-in for the display maker's RallaRia.EIC SDK (not served): the representations by code or domain id; one not yet known is added as a defined
// representation.
using System.Collections.Concurrent;

namespace RallaRia.RepresentationSystem
{
    public class RepresentationCollection
    {
        private readonly ConcurrentDictionary<int, Representation> _byCode = new ConcurrentDictionary<int, Representation>();
        private readonly ConcurrentDictionary<string, Representation> _byId = new ConcurrentDictionary<string, Representation>();

        public Representation this[int code] => _byCode.GetOrAdd(code, c => new DefinedRepresentation(c, c.ToString()));

        public Representation this[string domainId] => _byId.GetOrAdd(domainId, id => new DefinedRepresentation(0, id));
    }
}
