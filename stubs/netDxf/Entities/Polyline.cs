// Stand-in for netDxf.Entities.Polyline (netDxf package, not served): a 3-D POLYLINE entity with its
// VERTEX entities and SEQEND.
using System.Collections.Generic;

namespace netDxf.Entities
{
    public class Polyline : EntityObject
    {
        public Polyline(IEnumerable<Vector3> vertexes)
        {
            Vertexes = new List<Vector3>(vertexes);
        }

        public List<Vector3> Vertexes { get; }

        internal override void Write(DxfWriter writer)
        {
            writer.Start("POLYLINE");
            writer.Pair(66, "1");
            writer.Vector(10, new Vector3(0, 0, 0));
            // 8: 3-D polyline.
            writer.Pair(70, "8");
            foreach (var vertex in Vertexes)
            {
                writer.Start("VERTEX");
                writer.Vector(10, vertex);
                // 32: vertex of a 3-D polyline.
                writer.Pair(70, "32");
            }
            writer.Start("SEQEND");
        }
    }
}
