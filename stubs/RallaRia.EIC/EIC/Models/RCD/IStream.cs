// Stand-in for the display maker's RallaRia.EIC SDK (not served): a stream (file) of a card.
namespace RallaRia.EIC.Models.RCD
{
    public interface IStream
    {
    }
}
