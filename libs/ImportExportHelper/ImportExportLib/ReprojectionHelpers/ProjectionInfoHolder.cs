using DotSpatial.Projections;

namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// A projection with the name it is listed under.
    /// </summary>
    public class ProjectionInfoHolder
    {
        public ProjectionInfoHolder(string name, ProjectionInfo projection)
        {
            Name = name;
            Projection = projection;
        }

        public string Name { get; }

        public ProjectionInfo Projection { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
