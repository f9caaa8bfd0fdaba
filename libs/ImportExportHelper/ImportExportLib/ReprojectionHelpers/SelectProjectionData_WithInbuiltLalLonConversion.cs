using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using DotSpatial.Projections;

namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// The projection picker's choices: coordinate system type (geographic or projected), category,
    /// projection, and the planar and elevation units. Geographic WGS 1984 is among the choices, so
    /// data can be written as latitude/longitude without a separate conversion step. The choices are
    /// remembered by CacheUtil; setting the type refills the categories, and setting the category
    /// refills the projections, each selecting its first entry.
    /// </summary>
    public class SelectProjectionData_WithInbuiltLalLonConversion : NotifyPropertyChanged, ICacheable
    {
        public const string GEOGRAPHIC = "Geographic";
        public const string PROJECTED = "Projected";

        private string _selectedCoordinateSystemType;
        private List<string> _coordinateSystemCategories = new List<string>();
        private string _selectedCoordinateSystemCategory;
        private List<ProjectionInfoHolder> _projections = new List<ProjectionInfoHolder>();
        private ProjectionInfoHolder _selectedProjection;
        private string _selectedPlanarUnit = "Meters";
        private string _selectedElevationUnit = "Meters";

        public List<string> CoordinateSystemTypes { get; } = new List<string> { GEOGRAPHIC, PROJECTED };

        public List<string> PlanarUnits { get; } = new List<string> { "Meters", "Feet", "US Survey Feet" };

        public List<string> ElevationUnits { get; } = new List<string> { "Meters", "Feet", "US Survey Feet" };

        [Cache(PROJECTED)]
        public string SelectedCoordinateSystemType
        {
            get => _selectedCoordinateSystemType;
            set
            {
                if (!setValue(ref _selectedCoordinateSystemType, value))
                    return;

                switch (value)
                {
                    case GEOGRAPHIC:
                        CoordinateSystemCategories = KnownCoordinateSystems.Geographic.Names.ToList();
                        break;
                    case PROJECTED:
                        CoordinateSystemCategories = KnownCoordinateSystems.Projected.Names.ToList();
                        break;
                    default:
                        CoordinateSystemCategories = new List<string>();
                        break;
                }

                SelectedCoordinateSystemCategory = CoordinateSystemCategories.FirstOrDefault();
            }
        }

        public List<string> CoordinateSystemCategories
        {
            get => _coordinateSystemCategories;
            private set => setValue(ref _coordinateSystemCategories, value);
        }

        /// <summary>
        /// A name that is not among CoordinateSystemCategories leaves the projections empty.
        /// </summary>
        [Cache]
        public string SelectedCoordinateSystemCategory
        {
            get => _selectedCoordinateSystemCategory;
            set
            {
                if (!setValue(ref _selectedCoordinateSystemCategory, value))
                    return;

                CoordinateSystemCategory category = null;
                if (value != null && CoordinateSystemCategories.Contains(value))
                {
                    category = SelectedCoordinateSystemType == GEOGRAPHIC
                                   ? KnownCoordinateSystems.Geographic.GetCategory(value)
                                   : KnownCoordinateSystems.Projected.GetCategory(value);
                }

                Projections = category == null
                                  ? new List<ProjectionInfoHolder>()
                                  : category.Names.Select(n => new ProjectionInfoHolder(n, category.GetProjection(n))).ToList();
                SelectedProjection = Projections.FirstOrDefault();
            }
        }

        public List<ProjectionInfoHolder> Projections
        {
            get => _projections;
            private set => setValue(ref _projections, value);
        }

        public ProjectionInfoHolder SelectedProjection
        {
            get => _selectedProjection;
            set => setValue(ref _selectedProjection, value, nameof(SelectedProjection), nameof(SelectedProjectionName));
        }

        [Cache("Meters")]
        public string SelectedPlanarUnit
        {
            get => _selectedPlanarUnit;
            set => setValue(ref _selectedPlanarUnit, value);
        }

        [Cache("Meters")]
        public string SelectedElevationUnit
        {
            get => _selectedElevationUnit;
            set => setValue(ref _selectedElevationUnit, value);
        }

        /// <summary>
        /// The chosen projection by name, so the cache can remember it; an unknown name keeps the
        /// current choice.
        /// </summary>
        [Cache]
        private string SelectedProjectionName
        {
            get => SelectedProjection?.Name;
            set
            {
                var match = Projections.FirstOrDefault(p => p.Name == value);
                if (match != null)
                    SelectedProjection = match;
            }
        }

        /// <summary>
        /// Selects WGS 1984 UTM for the zone and hemisphere ("S" is south, anything else north). A
        /// zone of 0 or less selects zone 15 north.
        /// </summary>
        public void SetProjectionToUtm(int utmZone, string utmNs)
        {
            SelectedCoordinateSystemType = PROJECTED;
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.FirstOrDefault(c => c == "UtmWgs1984");
            var zone = utmZone > 0 ? utmZone : 15;
            var south = utmZone > 0 && utmNs == "S";
            var match = Projections.FirstOrDefault(p => p.Projection.Zone == zone && p.Projection.IsSouth == south
                                                        && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                                                        && p.Projection.Transform?.Name == "Transverse_Mercator");
            if (match != null)
                SelectedProjection = match;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException, named after the offending choice, when a projection or a
        /// unit is missing or unknown.
        /// </summary>
        public void Validate()
        {
            if (SelectedProjection?.Projection == null)
                throw new ArgumentOutOfRangeException("Projection", "Please select a projection.");
            if (!PlanarUnits.Contains(SelectedPlanarUnit))
                throw new ArgumentOutOfRangeException("Planar units", SelectedPlanarUnit, "Please select the planar units.");
            if (!ElevationUnits.Contains(SelectedElevationUnit))
                throw new ArgumentOutOfRangeException("Elevation units", SelectedElevationUnit, "Please select the elevation units.");
        }

        /// <summary>
        /// The chosen projection, or null when none is chosen.
        /// </summary>
        public ProjectionInfo GetSelectedProjectionInfo()
        {
            return SelectedProjection?.Projection;
        }
    }
}
