/*
 * Turns UTM linework paths into guidance objects. Each point is converted to lat/long with the
 * given zone and hemisphere, and its Z is kept. Blank client, farm or field names are replaced by
 * placeholders, and path labels go through a NameManager. One builder makes a single SWM curve set
 * with one Track per path. The batch builders make one adaptive curve or AB curve per path,
 * sharing one NameManager across the batch.
 */
using CommonLib.HelperCode;
using RallaRia.EIC.Models.RCD.Enums;
using RallaRia.RepresentationSystem.ValueTypes;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JdEicHelpers
{
    public class CreatePathFromPoints
    {
        /// <summary>
        /// Every NameManager in this class is created with this value as its first argument.
        /// </summary>
        private const int MAX_NAME_LENGTH = 20;
        /// <summary>
        /// Builds one SWM curve set whose type label and bracketed name come from swmTrackType.
        /// Each input path becomes one Track.
        /// </summary>
        public static IGuidancePath CreateSwmTrack(string client, string farm, string field, IEnumerable<LineworkPath> paths, CurveTypes swmTrackType, int utmZone, string utmNS)
        {
            // The check is needed because RefPoint below calls First() on the paths.
            if (paths == null || !paths.Any())
            {
                throw new ArgumentOutOfRangeException("No paths were provided");
            }

            // The Select is lazy, so the UTM conversion runs again every time paths is enumerated:
            // once for First(), once for Count() and once for the foreach.
            paths = paths.Select(line =>
            {
                var name = line.Label;
                List<XYZPoint> path = line.Path.Select(p => new XYZPoint(CoordsConvert.ConvertUtmToLl(p.X, p.Y, utmZone, utmNS), p.Z)).ToList();
                return new LineworkPath(path, name);
            });

            // RefPoint is the first converted point of the first path, and ShapeCount is the
            // number of paths. For example, three paths give ShapeCount 3 and a Tracks capacity of
            // 3.
            SwmCurveSet result = new SwmCurveSet(swmTrackType)
            {
                Client = String.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = String.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = String.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                LastModified = DateTime.Now,
                Name = "[" + swmTrackType.ToString() + "]",
                FileName = String.Empty,
                RefPoint = new XYZPoint(paths.First().Path.First()),
                GeometryType = "Line",
                SignalType = "dtiSignalTypeUnknown",
                ShapeCount = paths.Count()
            };
            result.Tracks = new List<IAbLine>((int)result.ShapeCount);

            // A new NameManager is made on each call, so name tracking starts fresh for each set.
            NameManager nameManager = new NameManager(MAX_NAME_LENGTH, 2000, NGettext.Wpf.Translation._("Unnamed"));

            foreach (var line in paths)
            {
                string name = line.Label;
                List<XYZPoint<double>> path = line.Path;

                // A and B are the first and last points, and NumberOfSegments is the point count
                // minus one. Five points give four segments, a single point gives zero with A
                // equal to B, and an empty path throws at path[0].
                Track newTrack = new Track()
                {
                    Name = nameManager.GetUniqueOf(String.IsNullOrWhiteSpace(name) ? "Unnamed path" : name),
                    NumberOfSegments = (path.Count - 1),
                    APoint = new XYZPoint(path[0]),
                    BPoint = new XYZPoint(path[path.Count - 1]),
                };

                // The heading is the haversine bearing from A to B, using X then Y of each point.
                // Intermediate points do not affect it.
                newTrack.Heading = SphericalCoordCalcs.HaversineBearing(newTrack.APoint.X, newTrack.APoint.Y, newTrack.BPoint.X, newTrack.BPoint.Y);
                newTrack.EastShiftComponent = 0.0;
                newTrack.NorthShiftComponent = 0.0;
                newTrack.Path = path.ToXYZPoints().ToList();

                result.Tracks.Add(newTrack);
            }

            return result;
        }

        /// <summary>
        /// The result is lazy. Nothing is built until it is enumerated, and each enumeration builds
        /// new objects and calls the same NameManager again.
        /// </summary>
        public static IEnumerable<IGuidancePath> CreateAdaptiveCurveSet(string client, string farm, string field, IEnumerable<LineworkPath> paths, int utmZone, string utmNS)
        {
            NameManager nameManager = new NameManager(MAX_NAME_LENGTH, 2000, NGettext.Wpf.Translation._("Unnamed"));
            return paths.Select(path => (IGuidancePath)CreatePathFromPoints.CreateAdaptiveCurveSet(client, farm, field, path, nameManager, utmZone, utmNS));
        }
        
        /// <summary>
        /// Builds one adaptive curve from a single path, with a shift of zero and ShapeCount 1. An
        /// empty path throws at path[0].
        /// </summary>
        public static IGuidancePath CreateAdaptiveCurveSet(string client, string farm, string field, LineworkPath line, NameManager nameManager, int utmZone, string utmNS)
        {
            List<XYZPoint> path = line.Path.Select(p => new XYZPoint(CoordsConvert.ConvertUtmToLl(p.X, p.Y, utmZone, utmNS), p.Z)).ToList();
            return new AdaptiveCurveSet()
            {
                Client = String.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = String.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = String.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                Name = nameManager.GetUniqueOf(String.IsNullOrWhiteSpace(line.Label) ? "Unnamed path" : line.Label),
                FileName = String.Empty,
                GeometryType = GeometryType.Line.ToString(),
                SignalType = "dtiSignalTypeUnknown",
                RefPoint = new XYZPoint(path[0].X, path[0].Y),
                EastShiftComponent = 0.0,
                NorthShiftComponent = 0.0,
                LastModified = System.DateTime.Now,
                ShapeCount = 1,
                Curve = path
            };
        }
        

        /// <summary>
        /// Follows the same lazy, shared-NameManager pattern as the adaptive batch builder, but
        /// produces AB curve sets.
        /// </summary>
        public static IEnumerable<IGuidancePath> CreateABCurveSet(string client, string farm, string field, IEnumerable<LineworkPath> paths, int utmZone, string utmNS)
        {
            NameManager nameManager = new NameManager(MAX_NAME_LENGTH, 2000, NGettext.Wpf.Translation._("Unnamed"));
            return paths.Select(path => CreatePathFromPoints.CreateABCurveSet(client, farm, field, path, nameManager, utmZone, utmNS));
        }

        /// <summary>
        /// Builds one AB curve set whose centre curve is the converted path. An empty path throws
        /// at path[0].
        /// </summary>
        public static IGuidancePath CreateABCurveSet(string client, string farm, string field, LineworkPath line, NameManager nameManager, int utmZone, string utmNS)
        {
            List<XYZPoint> path = line.Path.Select(p => new XYZPoint(CoordsConvert.ConvertUtmToLl(p.X, p.Y, utmZone, utmNS), p.Z)).ToList();
            var result = new ABCurveSet()
            {
                Client = String.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = String.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = String.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
            };
            result.Name = nameManager.GetUniqueOf(String.IsNullOrWhiteSpace(line.Label) ? "Unnamed path" : line.Label);
            result.FileName = String.Empty;
            result.GeometryType = GeometryType.Line.ToString();
            result.SignalType = "dtiSignalTypeUnknown";
            result.EastShiftComponent = 0.0;
            result.NorthShiftComponent = 0.0;
            result.LastModified = System.DateTime.Now;
            // A and B are the first and last converted points. NumberOfSegments below is the point
            // count minus one, so 3 points give 2.
            result.APoint = path[0];
            result.BPoint = path[path.Count - 1];
            result.ShapeCount = 1;
            result.CenterCurve = path;
            result.NumberOfSegments = result.CenterCurve.Count - 1;
            return result;
        }
    }
}
