// Stand-in for the display maker's RallaRia.EIC SDK (not served): a representation (the kind of a value), named by its code.
namespace RallaRia.RepresentationSystem
{
    public class Representation
    {
        public Representation(int code, string domainId)
        {
            Code = code;
            DomainID = domainId;
        }

        public int Code { get; }

        public string DomainID { get; }

        public string DomainIDShort => DomainID;

        public string Name => DomainID;
    }
}
