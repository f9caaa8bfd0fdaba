using System.Collections.Generic;

namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// The farms embedded in a field.
    /// </summary>
    public class JdFarms
    {
        public List<JdFarm> Farms { get; set; }
    }
}
