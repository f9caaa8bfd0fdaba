// Stand-in for the display maker's RallaRia.EIC SDK (not served): a named item of a setup.
namespace RallaRia.EIC.Models.RCD.Datagroup
{
    public interface INamedObject
    {
        string Name { get; }
    }
}
