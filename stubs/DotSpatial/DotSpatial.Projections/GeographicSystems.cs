// Stand-in for DotSpatial.Projections.GeographicSystems (DotSpatial is not served): the geographic categories.
using DotSpatial.Projections.GeographicCategories;

namespace DotSpatial.Projections
{
    public class GeographicSystems
    {
        internal GeographicSystems()
        {
            World = new World();
        }

        public World World { get; }

        public string[] Names
        {
            get { return new[] { nameof(World) }; }
        }

        /// <summary>Null for an unknown category name.</summary>
        public CoordinateSystemCategory GetCategory(string name)
        {
            return name == nameof(World) ? World : null;
        }
    }
}
