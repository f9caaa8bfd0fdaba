// Stand-in for the display maker's RallaRia.EIC SDK (not served): the error of a card operation that cannot be done (e.g. a missing profile).
using System;

namespace RallaRia.EIC.ModelsImpl.Exceptions
{
    public class RcdModelException : Exception
    {
        public RcdModelException(string message) : base(message)
        {
        }
    }
}
