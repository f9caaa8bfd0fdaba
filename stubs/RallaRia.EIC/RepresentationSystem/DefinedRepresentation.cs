// Stand-in for the display maker's RallaRia.EIC SDK (not served): a representation whose values are enumeration members.
namespace RallaRia.RepresentationSystem
{
    public class DefinedRepresentation : Representation
    {
        public DefinedRepresentation(int code, string domainId) : base(code, domainId)
        {
        }

        public EnumerationMemberCollection EnumerationMembers { get; } = new EnumerationMemberCollection();
    }
}
