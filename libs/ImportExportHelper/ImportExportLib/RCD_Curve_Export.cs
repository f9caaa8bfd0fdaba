using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLib.HelperCode;
using JdEicHelpers;
using MapLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RallaRia.EIC.ModelsImpl.Factories;

namespace ImportExportLib
{
    /// <summary>
    /// Writes guidance lines and flags to a display's data card (RCD): the client, farm and field
    /// as the card's setup (RcdHelpers), and the guidance sets built from the paths (JdEicHelpers'
    /// curve types, in latitude/longitude) as JSON files beside it, one per set:
    /// "&lt;curve type&gt; - &lt;set name&gt;.json" holding {"CurveType": .., "Client": .., "Farm": .., "Field":
    /// .., "Sets": [the sets' properties]}; the flags as "Flags - Flags.json" in the same shape.
    /// GS2 cards keep their files in the folder given, the others in folder/profile/RCD.
    /// </summary>
    public class RCD_Curve_Export
    {
        /// <summary>
        /// Guidance names longer than this are trimmed (and made unique) by the curve builders.
        /// </summary>
        private const int MAX_NAME_LENGTH = 20;

        /// <summary>
        /// Exports the paths as curveType guidance (AB: a straight line from each path's first to
        /// its last point; AbCurve and AdaptiveCurve: one set per path; the multi-track types: one
        /// set of all paths as tracks; adaptive curves go in one file when AdaptiveCurveAll is
        /// among curveTypes) and the point labels as flags. Throws ArgumentOutOfRangeException when
        /// there is neither a path nor a point label, or the zone is unknown.
        /// </summary>
        public void ExportCurves(string rcdPath, SystemType systemType, string client, string farm, string field, string profile,
            IEnumerable<LineworkPath> paths, IEnumerable<PointLabel> pointLabels, List<CurveTypes> curveTypes, int utmZone, string utmNs,
            CurveTypes curveType = CurveTypes.AB)
        {
            if (string.IsNullOrWhiteSpace(rcdPath))
            {
                throw new ArgumentException("Invalid directory (" + rcdPath + ")", nameof(rcdPath));
            }
            if (!utmZone.IsUtmZone())
            {
                throw new ArgumentOutOfRangeException(nameof(utmZone), "Unknown UTM zone");
            }
            var lines = (paths ?? Enumerable.Empty<LineworkPath>()).Where(p => p?.Path?.Count > 0).ToList();
            var flags = (pointLabels ?? Enumerable.Empty<PointLabel>()).Where(p => p?.Position != null).ToList();
            if (!lines.Any() && !flags.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(paths), "There is no guidance line or point label to export");
            }

            string folder;
            RcdModelFactory factory;
            if (systemType == SystemType.GS2_1800 || systemType == SystemType.GS2_2600 || systemType == SystemType.GS2_2630)
            {
                factory = GS2ModelFactory.Create(rcdPath, RcdHelpers.HostID, true, RcdHelpers.ThrowLicensingErrors);
                folder = rcdPath;
            }
            else
            {
                var gs3Factory = GS3ModelFactory.Create(rcdPath, RcdHelpers.HostID, true, RcdHelpers.ThrowLicensingErrors);
                if (!string.IsNullOrEmpty(profile))
                {
                    gs3Factory.SelectProfile(profile, true);
                    folder = Path.Combine(rcdPath, profile, "RCD");
                }
                else
                {
                    folder = Path.Combine(rcdPath, "RCD");
                }
                factory = gs3Factory;
            }

            var setupStream = RcdHelpers.GetSetupStream(factory, client, farm, field, profile);
            setupStream.Export();
            Directory.CreateDirectory(folder);

            if (lines.Any())
            {
                var sets = guidanceSets(client, farm, field, lines, curveType, utmZone, utmNs);
                var written = RcdHelpers.CalcCurrentCurveType(sets, curveTypes ?? new List<CurveTypes>());
                if (written == CurveTypes.None)
                {
                    written = curveType;
                }
                if (written == CurveTypes.AdaptiveCurveAll)
                {
                    write(folder, written.Description(), "All", client, farm, field, sets);
                }
                else
                {
                    foreach (var set in sets)
                    {
                        write(folder, written.Description(), set.Name, client, farm, field, new[] { set });
                    }
                }
            }

            if (flags.Any())
            {
                var flagSet = new FlagCurveSet(client, farm, field, "Flags") { LastModified = DateTime.Now };
                var names = new NameManager(MAX_NAME_LENGTH, 2000, NGettext.Wpf.Translation._("Unnamed"));
                foreach (var flag in flags)
                {
                    var latLon = CoordsConvert.ConvertUtmToLl(flag.Position.X, flag.Position.Y, utmZone, utmNs);
                    flagSet.Flags.Add((names.GetUniqueOf(string.IsNullOrWhiteSpace(flag.Label) ? "Flag" : flag.Label), latLon));
                }
                write(folder, flagSet.EicObjectType, flagSet.Name, client, farm, field, new[] { flagSet });
            }
        }

        private static List<IGuidancePath> guidanceSets(string client, string farm, string field, List<LineworkPath> lines, CurveTypes curveType,
            int utmZone, string utmNs)
        {
            switch (curveType)
            {
                case CurveTypes.AB:
                    {
                        var names = new NameManager(MAX_NAME_LENGTH, 2000, NGettext.Wpf.Translation._("Unnamed"));
                        return lines.Select(line =>
                        {
                            var first = line.Path.First();
                            var last = line.Path.Last();
                            var a = new XYZPoint(CoordsConvert.ConvertUtmToLl(first.X, first.Y, utmZone, utmNs), first.Z);
                            var b = new XYZPoint(CoordsConvert.ConvertUtmToLl(last.X, last.Y, utmZone, utmNs), last.Z);
                            return (IGuidancePath)new ABLine
                            {
                                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                                Name = names.GetUniqueOf(string.IsNullOrWhiteSpace(line.Label) ? "Unnamed path" : line.Label),
                                APoint = a,
                                BPoint = b,
                                Heading = SphericalCoordCalcs.HaversineBearing(a.X, a.Y, b.X, b.Y),
                                GeometryType = "Line",
                                SignalType = "dtiSignalTypeUnknown",
                                Active = true,
                                LastModified = DateTime.Now,
                            };
                        }).ToList();
                    }
                case CurveTypes.AbCurve:
                    return CreatePathFromPoints.CreateABCurveSet(client, farm, field, lines, utmZone, utmNs).ToList();
                case CurveTypes.AdaptiveCurve:
                case CurveTypes.AdaptiveCurveAll:
                    return CreatePathFromPoints.CreateAdaptiveCurveSet(client, farm, field, lines, utmZone, utmNs).ToList();
                default:
                    return new List<IGuidancePath> { CreatePathFromPoints.CreateSwmTrack(client, farm, field, lines, curveType, utmZone, utmNs) };
            }
        }

        private static void write(string folder, string curveType, string name, string client, string farm, string field, IEnumerable<object> sets)
        {
            var json = new JObject
            {
                ["CurveType"] = curveType,
                ["Client"] = client,
                ["Farm"] = farm,
                ["Field"] = field,
                ["Sets"] = JArray.FromObject(sets),
            };
            var fileName = validFileName(curveType + " - " + name) + ".json";
            File.WriteAllText(Path.Combine(folder, fileName), json.ToString(Formatting.Indented));
        }

        private static string validFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }
    }
}
