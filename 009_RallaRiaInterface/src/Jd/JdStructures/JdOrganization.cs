using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// An organization the user is a member or partner of, as the platform lists it.
    /// </summary>
    public class JdOrganization
    {
        public string Name { get; set; }

        [JsonProperty("links")]
        public List<JdLink> Links { get; set; }
    }
}
