// Stand-in for DotSpatial.Projections.ProjectedSystems (DotSpatial is not served): the projected categories.
using DotSpatial.Projections.ProjectedCategories;

namespace DotSpatial.Projections
{
    public class ProjectedSystems
    {
        public ProjectedSystems()
        {
            UtmWgs1984 = new UtmWgs1984();
        }

        public UtmWgs1984 UtmWgs1984 { get; }

        public string[] Names
        {
            get { return new[] { nameof(UtmWgs1984) }; }
        }

        /// <summary>Null for an unknown category name.</summary>
        public CoordinateSystemCategory GetCategory(string name)
        {
            return name == nameof(UtmWgs1984) ? UtmWgs1984 : null;
        }
    }
}
