// Stand-in for netDxf.DxfDocument (netDxf package, not served): a drawing of entities with comments,
// saved as an ASCII DXF file (999 comment lines, a HEADER section and an ENTITIES section).
using System.Collections.Generic;
using System.IO;
using System.Text;
using netDxf.Entities;

namespace netDxf
{
    public class DxfDocument
    {
        private readonly List<EntityObject> _entities = new List<EntityObject>();

        public List<string> Comments { get; } = new List<string>();

        public void AddEntity(EntityObject entity)
        {
            if (entity != null)
            {
                _entities.Add(entity);
            }
        }

        /// <summary>
        /// Writes the drawing to the file, replacing it.
        /// </summary>
        public bool Save(string file)
        {
            using (var stream = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                stream.NewLine = "\r\n";
                var writer = new DxfWriter(stream);
                foreach (var comment in Comments)
                {
                    writer.Pair(999, (comment ?? string.Empty).Replace("\r", " ").Replace("\n", " "));
                }

                writer.Pair(0, "SECTION");
                writer.Pair(2, "HEADER");
                writer.Pair(9, "$ACADVER");
                writer.Pair(1, "AC1009");
                writer.Pair(0, "ENDSEC");

                writer.Pair(0, "SECTION");
                writer.Pair(2, "ENTITIES");
                foreach (var entity in _entities)
                {
                    entity.Write(writer);
                }
                writer.Pair(0, "ENDSEC");
                writer.Pair(0, "EOF");
            }
            return true;
        }
    }
}
