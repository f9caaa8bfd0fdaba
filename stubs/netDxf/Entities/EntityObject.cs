// Stand-in for netDxf.Entities.EntityObject (netDxf package, not served): the base of the drawing's
// entities; each writes its own group codes into the ENTITIES section.
namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        internal abstract void Write(DxfWriter writer);
    }
}
