/*
 * Holds client, farm, field and name strings, plus a read-only object type string.
 */
namespace JdEicHelpers
{
    public interface IEicObject
    {
        string Client { get; set; }

        string Farm { get; set; }

        string Field { get; set; }

        string Name { get; set; }

        string EicObjectType { get; }
    }
}
