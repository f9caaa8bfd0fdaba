// Stand-in for the display maker's RallaRia.EIC SDK (not served): the setup stream of a card.
namespace RallaRia.EIC.Models.RCD.Setup
{
    public interface ISetupStream : IStream
    {
        ISetup Setup { get; set; }

        /// <summary>Writes the setup to the card.</summary>
        void Export();

        /// <summary>Reads the setup from the card.</summary>
        void Import();
    }
}
