using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRiaInterface
{
    /// <summary>
    /// One map layer: title, extent and legends as the platform has them, and the file resource
    /// uploaded with it.
    /// </summary>
    public class JdMapLayerItem
    {
        [JsonProperty("links")]
        public List<JdLink> Links { get; set; }

        public string title { get; set; }

        public object extent { get; set; }

        public object legends { get; set; }

        public JdMapLayerResource resource { get; set; }

        /// <summary>
        /// Where set on a zip layer, the zip is also stored as an organization file of this name.
        /// </summary>
        public string filename { get; set; }
    }
}
