// Stand-in for the display maker's RallaRia.EIC SDK (not served): a block of a log stream.
namespace RallaRia.EIC.Models.RCD.Log
{
    public interface ILogBlock
    {
        IConfigBlock ConfigBlock { get; }
    }
}
