using System;
using System.Collections.Generic;

namespace RallaRiaInterface
{
    /// <summary>
    /// A downloadable layer image: its title, its links (the "self" link is the item's own
    /// resource) and its date.
    /// </summary>
    public class LayerImageItem
    {
        public LayerImageItem(string title, List<JdLink> links, DateTime date)
        {
            Name = title;
            Links = links;
            this.date = date;
        }

        public string Name { get; set; }

        public List<JdLink> Links { get; set; }

        public DateTime date { get; set; }
    }
}
