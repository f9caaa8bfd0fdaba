using System.Collections.Generic;

namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// The clients embedded in a field.
    /// </summary>
    public class JdClients
    {
        public List<JdClient> Clients { get; set; }
    }
}
