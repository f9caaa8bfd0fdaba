// Stand-in for netDxf.Entities.EntityObject (netDxf package, not served): the base of the drawing's
// entities; each writes its own group codes into the ENTITIES section.
namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        /// <summary>
        /// The layer the entity is drawn on (group code 8).
        /// </summary>
        public string Layer { get; set; } = "0";

        internal abstract void Write(DxfWriter writer);
    }
}
