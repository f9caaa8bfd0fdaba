using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRiaInterface
{
    /// <summary>
    /// A link of a platform resource: its relation name and address.
    /// </summary>
    public class JdLink
    {
        [JsonProperty("rel")]
        public string Rel { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// The links by relation name; where a relation comes twice, the first link is kept.
        /// </summary>
        public static Dictionary<string, string> ListToDictionary(List<JdLink> links)
        {
            var result = new Dictionary<string, string>();
            if (links == null)
                return result;
            foreach (var link in links)
                if (link?.Rel != null && !result.ContainsKey(link.Rel))
                    result.Add(link.Rel, link.Uri);
            return result;
        }
    }
}
