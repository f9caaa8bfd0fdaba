namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// A farm of an organization.
    /// </summary>
    public class JdFarm
    {
        public string Name { get; set; }
    }
}
