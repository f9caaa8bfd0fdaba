using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using MapLib;
using netDxf;
using netDxf.Entities;

namespace ImportExportLib.DotSpatial
{
    public static class DotSpatialHelpers
    {
        /// <summary>
        /// The WGS 1984 UTM projection of the zone; utmNs "S" (or "s") is the southern hemisphere.
        /// </summary>
        public static ProjectionInfo GetUTMProjectionInfo(int utmZone, string utmNs)
        {
            bool south = !string.IsNullOrEmpty(utmNs) && char.ToUpperInvariant(utmNs[0]) == 'S';
            return ProjectionInfo.FromEpsgCode((south ? 32700 : 32600) + utmZone);
        }

        /// <summary>
        /// Adds the attribute columns a Trimble display reads, if missing: "Id" (the feature's number,
        /// from 1) and "Name" (taken from the "Layer" column). Calling it again leaves the columns and
        /// fills the rows added since. Returns the same feature set.
        /// </summary>
        public static FeatureSet AddTrimbleColumns(this FeatureSet featureSet)
        {
            var table = featureSet.DataTable;
            if (!table.Columns.Contains("Id"))
            {
                table.Columns.Add(new DataColumn("Id", typeof(int)));
            }
            if (!table.Columns.Contains("Name"))
            {
                table.Columns.Add(new DataColumn("Name", typeof(string)));
            }

            bool hasLayer = table.Columns.Contains("Layer");
            for (int i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                row["Id"] = i + 1;
                if (row["Name"] == DBNull.Value && hasLayer && row["Layer"] != DBNull.Value)
                {
                    row["Name"] = row["Layer"];
                }
            }
            return featureSet;
        }

        /// <summary>
        /// The point moved from one projection to another; Z is kept.
        /// </summary>
        public static XYZPoint Reproject(this XYZPoint point, ProjectionInfo from, ProjectionInfo to)
        {
            return Reproject(new List<XYZPoint> { point }, from, to)[0];
        }

        /// <summary>
        /// The points moved from one projection to another; Z is kept.
        /// </summary>
        public static List<XYZPoint> Reproject(List<XYZPoint> points, ProjectionInfo from, ProjectionInfo to)
        {
            var xy = new double[points.Count * 2];
            for (int i = 0; i < points.Count; i++)
            {
                xy[i * 2] = points[i].X;
                xy[i * 2 + 1] = points[i].Y;
            }
            var z = points.Select(p => p.Z).ToArray();
            global::DotSpatial.Projections.Reproject.ReprojectPoints(xy, z, from, to, 0, points.Count);
            var result = new List<XYZPoint>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                result.Add(new XYZPoint(xy[i * 2], xy[i * 2 + 1], z[i]));
            }
            return result;
        }

        /// <summary>
        /// Each marker, moved from one projection to another, as a DXF point with its label as a
        /// 1 m high text at the same place.
        /// </summary>
        public static IEnumerable<EntityObject> ToDXFMarkers(IEnumerable<PointLabel> markers, ProjectionInfo from, ProjectionInfo to)
        {
            foreach (var marker in markers ?? Enumerable.Empty<PointLabel>())
            {
                if (marker?.Position == null)
                {
                    continue;
                }
                var position = marker.Position.Reproject(from, to);
                yield return new netDxf.Entities.Point(position.X, position.Y, position.Z);
                if (!string.IsNullOrWhiteSpace(marker.Label))
                {
                    // 1 m in the target system: how far the point 1 m north of the marker lands.
                    var north = new XYZPoint(marker.Position.X, marker.Position.Y + 1, marker.Position.Z).Reproject(from, to);
                    yield return new Text(marker.Label, new Vector3(position.X, position.Y, position.Z), (north.ToPoint() - position.ToPoint()).Length);
                }
            }
        }

        /// <summary>
        /// Each line with at least two vertices, moved from one projection to another, as a DXF 3-D
        /// polyline.
        /// </summary>
        public static IEnumerable<EntityObject> ToDXFLines(IEnumerable<LineworkPath> linework, ProjectionInfo from, ProjectionInfo to)
        {
            foreach (var line in linework ?? Enumerable.Empty<LineworkPath>())
            {
                var vertices = line?.Path?.Where(v => v != null).Select(v => new XYZPoint(v.X, v.Y, v.Z).Reproject(from, to))
                    .Select(v => new Vector3(v.X, v.Y, v.Z)).ToList();
                if (vertices == null || vertices.Count < 2)
                {
                    continue;
                }
                yield return new Polyline(vertices);
            }
        }
    }
}
