using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RallaRiaInterface
{
    /// <summary>
    /// A map layer summary of an organization, with its layers where they come embedded.
    /// </summary>
    public class JdMapLayerSummaryItem
    {
        [JsonProperty("links")]
        public List<JdLink> Links { get; set; }

        public string title { get; set; }

        public string text { get; set; }

        public DateTime dateCreated { get; set; }

        public object metadata { get; set; }

        public List<JdMapLayerItem> mapLayers { get; set; }
    }
}
