// Stand-in for the display maker's RallaRia.EIC SDK (not served): a value of a defined representation: one of its members.
namespace RallaRia.RepresentationSystem
{
    public class DefinedTypeValue
    {
        public DefinedTypeValue(DefinedRepresentation representation, EnumerationMember enumerationMember)
        {
            Representation = representation;
            EnumerationMember = enumerationMember;
        }

        public DefinedRepresentation Representation { get; }

        public EnumerationMember EnumerationMember { get; }

        public override string ToString() => EnumerationMember?.Value;
    }
}
