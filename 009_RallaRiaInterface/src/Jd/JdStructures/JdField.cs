using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// A field of an organization, with its clients and farms where they come embedded.
    /// </summary>
    public class JdField
    {
        public string Name { get; set; }

        [JsonProperty("links")]
        public List<JdLink> Links { get; set; }

        public JdClients Clients { get; set; }

        public JdFarms Farms { get; set; }
    }
}
