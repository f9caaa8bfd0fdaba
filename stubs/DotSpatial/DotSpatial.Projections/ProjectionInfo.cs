// Stand-in for DotSpatial.Projections.ProjectionInfo (DotSpatial is not served): a coordinate system
// described the DotSpatial way, whose maths is handed to ProjNET through the WKT it builds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        private const double DEGREE = 0.0174532925199433;
        private CoordinateSystem _coordinateSystem;

        /// <summary>
        /// The constructor is private, so instances come only from the static factories here,
        /// whereas DotSpatial's ProjectionInfo can also be built with new.
        /// </summary>
        private ProjectionInfo()
        {
        }

        public string Name { get; private set; }

        public GeographicInfo GeographicInfo { get; private set; }

        /// <summary>The projected unit; metres unless a proj4 string names another.</summary>
        public LinearUnit Unit { get; private set; }

        /// <summary>The UTM zone, or null when this is not a UTM projection.</summary>
        public int? Zone { get; private set; }

        public bool IsSouth { get; private set; }

        private bool IsLatLon { get; set; }

        /// <summary>The projection method; null for a geographic system.</summary>
        public ProjectionTransform Transform { get; private set; }

        private string ProjectionMethod { get; set; }

        private IReadOnlyList<(string Name, double Value)> Parameters { get; set; } = new List<(string, double)>();

        /// <summary>The same system as ProjNET sees it, built from its WKT on first use.</summary>
        internal CoordinateSystem CoordinateSystem
        {
            get { return _coordinateSystem ?? (_coordinateSystem = new CoordinateSystemFactory().CreateFromWkt(ToEsriString())); }
        }

        public static ProjectionInfo FromEpsgCode(int epsgCode)
        {
            if (epsgCode == 4326)
            {
                return Geographic("GCS_WGS_1984", new Datum("D_WGS_1984", Spheroid.Wgs84()));
            }

            if (epsgCode > 32600 && epsgCode <= 32660)
            {
                return Utm(epsgCode - 32600, false);
            }

            if (epsgCode > 32700 && epsgCode <= 32760)
            {
                return Utm(epsgCode - 32700, true);
            }

            // Any other code throws here, whereas DotSpatial looks up a wide range of EPSG codes.
            throw new ArgumentOutOfRangeException(nameof(epsgCode), epsgCode, "Only WGS 1984 (4326) and its UTM zones (326zz, 327zz) are known.");
        }

        /// <summary>
        /// Reads the proj4 keys of a local WGS 1984 system: +proj=tmerc or laea, +lat_0, +lon_0,
        /// +x_0, +y_0 (metres) and +units (m, ft or us-ft).
        /// </summary>
        public static ProjectionInfo FromProj4String(string proj4String)
        {
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in proj4String.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = token.TrimStart('+');
                var equals = item.IndexOf('=');
                keys[equals < 0 ? item : item.Substring(0, equals)] = equals < 0 ? string.Empty : item.Substring(equals + 1);
            }

            double number(string key)
            {
                return keys.TryGetValue(key, out var text) ? double.Parse(text, CultureInfo.InvariantCulture) : 0;
            }

            // Datums other than WGS84 throw, a missing +datum counts as WGS84 and +ellps is never
            // read, whereas DotSpatial reads many datums and ellipsoids.
            if (keys.TryGetValue("datum", out var datumName) && !string.Equals(datumName, "WGS84", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Datum " + datumName + " is not supported; use WGS84.");
            }

            keys.TryGetValue("proj", out var proj);
            string method;
            switch (proj)
            {
                case "tmerc":
                    method = "Transverse_Mercator";
                    break;
                case "laea":
                    method = "Lambert_Azimuthal_Equal_Area";
                    break;
                default:
                    // Projections other than tmerc and laea throw, whereas DotSpatial reads many
                    // more proj4 projections.
                    throw new NotSupportedException("Projection " + proj + " is not supported.");
            }

            keys.TryGetValue("units", out var units);
            LinearUnit unit;
            switch (units)
            {
                case null:
                case "m":
                    unit = new LinearUnit("Meter", 1);
                    break;
                case "ft":
                    unit = new LinearUnit("Foot", 0.3048);
                    break;
                case "us-ft":
                    unit = new LinearUnit("Foot_US", 1200.0 / 3937.0);
                    break;
                default:
                    throw new NotSupportedException("Unit " + units + " is not supported.");
            }

            // proj4 gives the false origin in metres; WKT wants it in the projected unit.
            var parameters = new List<(string, double)>
            {
                ("latitude_of_origin", number("lat_0")),
                ("central_meridian", number("lon_0")),
                ("scale_factor", 1),
                ("false_easting", number("x_0") / unit.Meters),
                ("false_northing", number("y_0") / unit.Meters)
            };
            // Any +k or +k_0 is ignored and the scale factor is fixed at 1, whereas DotSpatial
            // takes it from those keys.
            return Projected("Custom_" + method, new GeographicInfo("GCS_WGS_1984", new Datum("D_WGS_1984", Spheroid.Wgs84())), method, parameters, unit);
        }

        private static ProjectionInfo Geographic(string name, Datum datum)
        {
            return new ProjectionInfo
            {
                Name = name,
                GeographicInfo = new GeographicInfo(name, datum),
                Unit = new LinearUnit("Degree", double.NaN),
                IsLatLon = true
            };
        }

        internal static ProjectionInfo Utm(int zone, bool south)
        {
            if (zone < 1 || zone > 60)
            {
                throw new ArgumentOutOfRangeException(nameof(zone), zone, "A UTM zone is 1 to 60.");
            }

            var parameters = new List<(string, double)>
            {
                ("latitude_of_origin", 0),
                ("central_meridian", zone * 6 - 183),
                ("scale_factor", 0.9996),
                ("false_easting", 500000),
                ("false_northing", south ? 10000000 : 0)
            };
            var info = Projected($"WGS_1984_UTM_Zone_{zone}{(south ? "S" : "N")}",
                                 new GeographicInfo("GCS_WGS_1984", new Datum("D_WGS_1984", Spheroid.Wgs84())),
                                 "Transverse_Mercator",
                                 parameters,
                                 new LinearUnit("Meter", 1));
            info.Zone = zone;
            info.IsSouth = south;
            return info;
        }

        private static ProjectionInfo Projected(string name, GeographicInfo geographic, string method, List<(string, double)> parameters, LinearUnit unit)
        {
            return new ProjectionInfo
            {
                Name = name,
                GeographicInfo = geographic,
                Unit = unit,
                Transform = new ProjectionTransform(method),
                ProjectionMethod = method,
                Parameters = parameters,
                IsSouth = parameters.Any(p => p.Item1 == "false_northing" && p.Item2 >= 10000000)
            };
        }

        /// <summary>The system as ESRI-style WKT, the form ProjNET reads.</summary>
        public string ToEsriString()
        {
            string n(double value) => value.ToString("R", CultureInfo.InvariantCulture);
            var spheroid = GeographicInfo.Datum.Spheroid;
            var geographic = $"GEOGCS[\"{GeographicInfo.Name}\",DATUM[\"{GeographicInfo.Datum.Name}\",SPHEROID[\"{spheroid.Name}\",{n(spheroid.EquatorialRadius)},{n(spheroid.InverseFlattening)}]],"
                             + $"PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",{n(DEGREE)}]]";
            if (IsLatLon)
            {
                return geographic;
            }

            var parameters = string.Concat(Parameters.Select(p => $",PARAMETER[\"{p.Name}\",{n(p.Value)}]"));
            return $"PROJCS[\"{Name}\",{geographic},PROJECTION[\"{ProjectionMethod}\"]{parameters},UNIT[\"{Unit.Name}\",{n(Unit.Meters)}]]";
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
