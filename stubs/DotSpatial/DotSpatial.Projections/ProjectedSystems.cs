// Stand-in for DotSpatial.Projections.ProjectedSystems (DotSpatial is not served): the projected categories.
using DotSpatial.Projections.ProjectedCategories;

namespace DotSpatial.Projections
{
    public class ProjectedSystems
    {
        private readonly UtmWgs1984 _utmWgs1984 = new UtmWgs1984();

        public string[] Names
        {
            get { return new[] { nameof(UtmWgs1984) }; }
        }

        /// <summary>Null for an unknown category name.</summary>
        public CoordinateSystemCategory GetCategory(string name)
        {
            return name == nameof(UtmWgs1984) ? _utmWgs1984 : null;
        }
    }
}
