// Stand-in for netDxf.Entities.Text (netDxf package, not served): a single-line TEXT entity.
namespace netDxf.Entities
{
    public class Text : EntityObject
    {
        public Text(string text, Vector3 position, double height)
        {
            Value = text;
            Position = position;
            Height = height;
        }

        public string Value { get; set; }

        public Vector3 Position { get; set; }

        public double Height { get; set; }

        internal override void Write(DxfWriter writer)
        {
            writer.Start("TEXT");
            writer.Vector(10, Position);
            writer.Pair(40, DxfWriter.Number(Height));
            // A line break would end the value early.
            writer.Pair(1, (Value ?? string.Empty).Replace("\r", " ").Replace("\n", " "));
        }
    }
}
