// Stand-in for the display maker's RallaRia.EIC SDK (not served): the factory for a GS2 card, whose files lie in the folder given. The stand-in has
// no licensing, so there is no licensing error to throw.
using RallaRia.EIC.ModelsImpl.Models.RCD;
using System;
using System.IO;

namespace RallaRia.EIC.ModelsImpl.Factories
{
    public class GS2ModelFactory : RcdModelFactory
    {
        private readonly RcdCard _card;

        private GS2ModelFactory(string rcdPath, Guid hostId) : base(hostId)
        {
            _card = new RcdCard(rcdPath, "GS2");
        }

        internal override RcdCard Card => _card;

        /// <param name="createCard">Creates the card folder when it is missing.</param>
        public static GS2ModelFactory Create(string rcdPath, Guid hostId, bool createCard, bool throwLicensingErrors)
        {
            if (createCard)
                Directory.CreateDirectory(rcdPath);
            return new GS2ModelFactory(rcdPath, hostId);
        }
    }
}
