// Stand-in for the display maker's RallaRia.EIC SDK (not served): the members of a defined representation by value or tag; a member not yet known is
// added (by value it gets the next free tag, by tag its value is the tag's number).
using System.Collections.Generic;
using System.Linq;

namespace RallaRia.RepresentationSystem
{
    public class EnumerationMemberCollection
    {
        private readonly List<EnumerationMember> _members = new List<EnumerationMember>();

        public EnumerationMember this[string value]
        {
            get
            {
                lock (_members)
                {
                    var member = _members.FirstOrDefault(m => m.Value == value);
                    if (member == null)
                        _members.Add(member = new EnumerationMember(_members.Count == 0 ? 1 : _members.Max(m => m.DomainTag) + 1, value));
                    return member;
                }
            }
        }

        public EnumerationMember this[int domainTag]
        {
            get
            {
                lock (_members)
                {
                    var member = _members.FirstOrDefault(m => m.DomainTag == domainTag);
                    if (member == null)
                        _members.Add(member = new EnumerationMember(domainTag, domainTag.ToString()));
                    return member;
                }
            }
        }
    }
}
