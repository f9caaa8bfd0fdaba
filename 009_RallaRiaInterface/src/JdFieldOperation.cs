using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRiaInterface
{
    /// <summary>
    /// A field operation with its links (measurement types among them).
    /// </summary>
    public class JdFieldOperation
    {
        [JsonProperty("links")]
        public List<JdLink> Links { get; set; }

        public string cropName { get; set; }

        public JdFieldOperationProduct product { get; set; }

        public DateTime endDate { get; set; }

        /// <summary>
        /// Crop, product and end date, e.g. "Corn - 2024-10-02", as the operation is listed and
        /// searched.
        /// </summary>
        [JsonIgnore]
        public string descriptionForSearch =>
            string.Join(" - ", new[] { cropName, product?.name, endDate.ToString("yyyy-MM-dd") }.Where(s => !string.IsNullOrEmpty(s)));

        public override string ToString()
        {
            return descriptionForSearch;
        }
    }
}
