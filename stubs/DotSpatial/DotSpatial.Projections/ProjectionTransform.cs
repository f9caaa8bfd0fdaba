// Stand-in for DotSpatial's transform classes (DotSpatial is not served): only the method name is kept,
// the maths is done by ProjNET.
namespace DotSpatial.Projections
{
    public class ProjectionTransform
    {
        internal ProjectionTransform(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
