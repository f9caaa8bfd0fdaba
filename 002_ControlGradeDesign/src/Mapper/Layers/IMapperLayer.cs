/*
 * Declares an internal interface whose implementers expose one read-write double property,
 * UpHeading.
 */
namespace Mapper.Layers
{
  internal interface IMapperLayer
  {
    double UpHeading { get; set; }
  }
}
