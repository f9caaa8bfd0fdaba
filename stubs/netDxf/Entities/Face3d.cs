// Stand-in for netDxf.Entities.Face3d (netDxf package, not served): a triangular 3DFACE entity; its
// third corner is written again as the fourth, as the format asks of a triangle.
namespace netDxf.Entities
{
    public class Face3d : EntityObject
    {
        public Face3d(Vector3 firstVertex, Vector3 secondVertex, Vector3 thirdVertex)
        {
            FirstVertex = firstVertex;
            SecondVertex = secondVertex;
            ThirdVertex = thirdVertex;
        }

        public Vector3 FirstVertex { get; set; }

        public Vector3 SecondVertex { get; set; }

        public Vector3 ThirdVertex { get; set; }

        internal override void Write(DxfWriter writer)
        {
            writer.Start("3DFACE");
            writer.Vector(10, FirstVertex);
            writer.Vector(11, SecondVertex);
            writer.Vector(12, ThirdVertex);
            writer.Vector(13, ThirdVertex);
        }
    }
}
