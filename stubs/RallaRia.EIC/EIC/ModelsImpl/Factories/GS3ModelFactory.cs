// Stand-in for the display maker's RallaRia.EIC SDK (not served): the factory for a GS3 card: a root with one folder per profile, the files in
// root/profile/RCD (root/RCD while no profile is selected). The stand-in has no licensing.
using RallaRia.EIC.ModelsImpl.Exceptions;
using RallaRia.EIC.ModelsImpl.Models.RCD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRia.EIC.ModelsImpl.Factories
{
    public class GS3ModelFactory : RcdModelFactory
    {
        private readonly string _root;
        private string _profile;

        private GS3ModelFactory(string root, Guid hostId) : base(hostId)
        {
            _root = root;
        }

        internal override RcdCard Card => new RcdCard(_profile == null ? Path.Combine(_root, "RCD") : Path.Combine(_root, _profile, "RCD"), "GS3");

        /// <summary>The profiles on the card: the root's folders that hold an RCD folder.</summary>
        public List<string> AvailableProfiles => Directory.Exists(_root)
            ? Directory.GetDirectories(_root).Where(d => Directory.Exists(Path.Combine(d, "RCD"))).Select(Path.GetFileName).ToList()
            : new List<string>();

        /// <param name="createCard">Creates the root folder when it is missing.</param>
        public static GS3ModelFactory Create(string root, Guid hostId, bool createCard, bool throwLicensingErrors = true)
        {
            if (createCard)
                Directory.CreateDirectory(root);
            return new GS3ModelFactory(root, hostId);
        }

        /// <summary>Creates the profile's folders and selects it.</summary>
        public void CreateProfile(string profile)
        {
            Directory.CreateDirectory(Path.Combine(_root, profile, "RCD"));
            _profile = profile;
        }

        /// <summary>Selects the profile; a missing one is created when asked, else it is an error.</summary>
        public void SelectProfile(string profile, bool createIfMissing)
        {
            if (!AvailableProfiles.Contains(profile))
            {
                if (!createIfMissing)
                    throw new RcdModelException("The card has no profile \"" + profile + "\".");
                CreateProfile(profile);
            }
            _profile = profile;
        }
    }
}
