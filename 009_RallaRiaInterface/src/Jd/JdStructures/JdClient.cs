namespace RallaRiaInterface.Jd.JdStructures
{
    /// <summary>
    /// A client (grower) of an organization.
    /// </summary>
    public class JdClient
    {
        public string Name { get; set; }
    }
}
