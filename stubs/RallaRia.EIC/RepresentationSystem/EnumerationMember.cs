// Stand-in for the display maker's RallaRia.EIC SDK (not served): one member of a defined representation.
namespace RallaRia.RepresentationSystem
{
    public class EnumerationMember
    {
        public EnumerationMember(int domainTag, string value)
        {
            DomainTag = domainTag;
            Value = value;
        }

        public int DomainTag { get; }

        public string Value { get; }
    }
}
