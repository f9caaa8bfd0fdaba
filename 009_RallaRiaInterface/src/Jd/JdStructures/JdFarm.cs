namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// A farm of an organization.
    /// </summary>
    public class JdFarm
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
