using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using g3;
using MapLib;

namespace ImportExportLib
{
    /// <summary>
    /// Writes an Ezigrade file (.ezigrade): the thinned surface mesh, whose vertices carry both the
    /// existing and the design elevation (the two meshes share their triangles and XY positions),
    /// with the marker points and the guide lines. An XML document in UTM metres:
    /// <code>
    /// &lt;Ezigrade Version="1"&gt;
    ///   &lt;Vertices&gt;&lt;V Easting=".." Northing=".." Existing=".." Design=".." /&gt;..&lt;/Vertices&gt;
    ///   &lt;Triangles&gt;&lt;T A="0" B="1" C="2" /&gt;..&lt;/Triangles&gt;   (indices into Vertices, counter-clockwise)
    ///   &lt;Points&gt;&lt;Point Label=".." Easting=".." Northing=".." Elevation=".." /&gt;&lt;/Points&gt;
    ///   &lt;Lines&gt;&lt;Line Label=".."&gt;&lt;V Easting=".." Northing=".." Elevation=".." /&gt;..&lt;/Line&gt;&lt;/Lines&gt;
    /// &lt;/Ezigrade&gt;
    /// </code>
    /// </summary>
    public class Ezigrade_Export
    {
        /// <summary>
        /// Why the last Export returned false.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Writes the file. The meshes' vertices are relative to offset; designMesh gives the
        /// triangles and positions, existingMesh the existing elevation of the vertex of the same
        /// id. False, with Error set, when a mesh is missing or has no triangle, or writing fails.
        /// </summary>
        public bool Export(string filename, DMesh3 existingMesh, DMesh3 designMesh, Point offset, IEnumerable<PointLabel> markers,
            IEnumerable<LineworkPath> linework)
        {
            Error = null;
            if (existingMesh == null || designMesh == null || designMesh.TriangleCount == 0)
            {
                Error = "An Ezigrade file needs an existing and a design surface mesh.";
                return false;
            }

            try
            {
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var writer = XmlWriter.Create(filename, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Ezigrade");
                    writer.WriteAttributeString("Version", "1");

                    // Mesh ids may have gaps, so the vertices are numbered again in the order written.
                    var index = new Dictionary<int, int>();
                    writer.WriteStartElement("Vertices");
                    foreach (var id in designMesh.VertexIndices())
                    {
                        var design = designMesh.GetVertex(id);
                        var existing = existingMesh.IsVertex(id) ? existingMesh.GetVertex(id).z : design.z;
                        index[id] = index.Count;
                        writer.WriteStartElement("V");
                        writer.WriteAttributeString("Easting", ExportHelpers.Number(offset.X + design.x));
                        writer.WriteAttributeString("Northing", ExportHelpers.Number(offset.Y + design.y));
                        writer.WriteAttributeString("Existing", ExportHelpers.Number(existing));
                        writer.WriteAttributeString("Design", ExportHelpers.Number(design.z));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement("Triangles");
                    foreach (var triangle in designMesh.Triangles())
                    {
                        writer.WriteStartElement("T");
                        writer.WriteAttributeString("A", index[triangle.a].ToString());
                        writer.WriteAttributeString("B", index[triangle.b].ToString());
                        writer.WriteAttributeString("C", index[triangle.c].ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement("Points");
                    foreach (var point in ExportHelpers.WithPosition(markers))
                    {
                        writer.WriteStartElement("Point");
                        writer.WriteAttributeString("Label", point.Label ?? string.Empty);
                        writer.WriteAttributeString("Easting", ExportHelpers.Number(point.Position.X));
                        writer.WriteAttributeString("Northing", ExportHelpers.Number(point.Position.Y));
                        writer.WriteAttributeString("Elevation", ExportHelpers.Number(point.Position.Z));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement("Lines");
                    foreach (var line in ExportHelpers.WithVertices(linework))
                    {
                        writer.WriteStartElement("Line");
                        writer.WriteAttributeString("Label", line.Label ?? string.Empty);
                        foreach (var vertex in line.Path.Where(v => v != null))
                        {
                            writer.WriteStartElement("V");
                            writer.WriteAttributeString("Easting", ExportHelpers.Number(vertex.X));
                            writer.WriteAttributeString("Northing", ExportHelpers.Number(vertex.Y));
                            writer.WriteAttributeString("Elevation", ExportHelpers.Number(vertex.Z));
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                return true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                return false;
            }
        }
    }
}
