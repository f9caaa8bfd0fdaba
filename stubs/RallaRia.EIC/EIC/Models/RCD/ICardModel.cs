// Stand-in for the display maker's RallaRia.EIC SDK (not served): the model of a card folder.
namespace RallaRia.EIC.Models.RCD
{
    public interface ICardModel
    {
        /// <summary>Reads again which streams the card folder holds.</summary>
        void Refresh();
    }
}
