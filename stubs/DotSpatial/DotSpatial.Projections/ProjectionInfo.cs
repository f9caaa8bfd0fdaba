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

        private ProjectionInfo()
        {
        }

        public string Name { get; set; }

        public GeographicInfo GeographicInfo { get; private set; }

        /// <summary>The projected unit; metres unless a proj4 string names another.</summary>
        public LinearUnit Unit { get; private set; }

        /// <summary>The UTM zone, or null when this is not a UTM projection.</summary>
        public int? Zone { get; private set; }

        public bool IsSouth { get; private set; }

        public bool IsLatLon { get; private set; }

        /// <summary>The projection method; null for a geographic system.</summary>
        public ITransform Transform { get; private set; }

        internal string ProjectionMethod { get; private set; }

        internal IReadOnlyList<(string Name, double Value)> Parameters { get; private set; } = new List<(string, double)>();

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

            throw new ArgumentOutOfRangeException(nameof(epsgCode), epsgCode, "Only WGS 1984 (4326) and its UTM zones (326zz, 327zz) are known.");
        }

        /// <summary>
        /// Reads the proj4 keys that describe WGS 1984 / GRS 1980 systems: +proj=longlat, utm, tmerc,
        /// laea or merc, with +zone, +south, +lat_0, +lon_0, +k/+k_0, +x_0, +y_0 (metres), +units or +to_meter.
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

            double number(string key, double fallback)
            {
                return keys.TryGetValue(key, out var text) ? double.Parse(text, CultureInfo.InvariantCulture) : fallback;
            }

            keys.TryGetValue("ellps", out var ellipsoid);
            keys.TryGetValue("datum", out var datumName);
            var spheroid = string.Equals(ellipsoid, "GRS80", StringComparison.OrdinalIgnoreCase) ? Spheroid.Grs80() : Spheroid.Wgs84();
            if (datumName != null && !string.Equals(datumName, "WGS84", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Datum " + datumName + " is not supported; use WGS84.");
            }

            var geographic = new GeographicInfo("GCS_" + spheroid.Name, new Datum("D_" + spheroid.Name, spheroid));
            keys.TryGetValue("proj", out var proj);
            switch (proj)
            {
                case "longlat":
                case "latlong":
                    return Geographic(geographic.Name, geographic.Datum);
                case "utm":
                    return Utm((int)number("zone", 0), keys.ContainsKey("south"));
            }

            string method;
            switch (proj)
            {
                case "tmerc":
                    method = "Transverse_Mercator";
                    break;
                case "laea":
                    method = "Lambert_Azimuthal_Equal_Area";
                    break;
                case "merc":
                    method = "Mercator_1SP";
                    break;
                default:
                    throw new NotSupportedException("Projection " + proj + " is not supported.");
            }

            var unit = new LinearUnit("Meter", 1);
            if (keys.TryGetValue("to_meter", out var toMeter))
            {
                unit = new LinearUnit("Custom", double.Parse(toMeter, CultureInfo.InvariantCulture));
            }
            else if (keys.TryGetValue("units", out var units))
            {
                switch (units)
                {
                    case "m":
                        break;
                    case "km":
                        unit = new LinearUnit("Kilometer", 1000);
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
            }

            // proj4 gives the false origin in metres; WKT wants it in the projected unit.
            var parameters = new List<(string, double)>
            {
                ("latitude_of_origin", number("lat_0", 0)),
                ("central_meridian", number("lon_0", 0)),
                ("scale_factor", number("k_0", number("k", 1))),
                ("false_easting", number("x_0", 0) / unit.Meters),
                ("false_northing", number("y_0", 0) / unit.Meters)
            };
            return Projected("Custom_" + method, geographic, method, parameters, unit);
        }

        internal static ProjectionInfo Geographic(string name, Datum datum)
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

        internal static ProjectionInfo Projected(string name, GeographicInfo geographic, string method, List<(string, double)> parameters, LinearUnit unit)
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
