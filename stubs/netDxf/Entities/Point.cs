// Stand-in for netDxf.Entities.Point (netDxf package, not served): a POINT entity.
namespace netDxf.Entities
{
    public class Point : EntityObject
    {
        public Point(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; set; }

        internal override void Write(DxfWriter writer)
        {
            writer.Start("POINT");
            writer.Vector(10, Position);
        }
    }
}
