// Stand-in for DotSpatial.Projections.Transforms.ITransform (DotSpatial is not served): the projection method's name.
namespace DotSpatial.Projections
{
    public interface ITransform
    {
        string Name { get; }
    }
}
