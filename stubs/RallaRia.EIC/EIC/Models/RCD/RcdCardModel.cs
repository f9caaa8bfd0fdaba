// Stand-in for the display maker's RallaRia.EIC SDK (not served): the streams of one card folder. The display's own log and flag files are in the
// maker's format, which the stand-in does not read: it finds the setup and field exports it wrote
// itself, and no log or flag streams.
using RallaRia.EIC.Models.RCD.Log;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.Models.RCD;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRia.EIC.Models.RCD
{
    public class RcdCardModel : ICardModel
    {
        private readonly RcdCard _card;
        private List<IStream> _fieldExports = new List<IStream>();

        internal RcdCardModel(RcdCard card)
        {
            _card = card;
            Refresh();
        }

        /// <summary>The card's setup, or null when it has none.</summary>
        public ISetupStream SetupStream { get; private set; }

        public IList<ILogStream> LogStreams { get; } = new List<ILogStream>();

        public IList<IFieldFlagStream> FieldFlagStreams { get; } = new List<IFieldFlagStream>();

        public IList<IStream> GetAllStreams()
        {
            var streams = new List<IStream>();
            if (SetupStream != null)
                streams.Add(SetupStream);
            streams.AddRange(_fieldExports);
            streams.AddRange(LogStreams);
            streams.AddRange(FieldFlagStreams);
            return streams;
        }

        public void Refresh()
        {
            SetupStream = File.Exists(_card.SetupFile) ? new SetupStream(_card) : null;
            _fieldExports = Directory.Exists(_card.Folder)
                ? Directory.GetFiles(_card.Folder, _card.FieldFilePattern).Select(f => (IStream)FieldExportStream.Read(_card, f)).ToList()
                : new List<IStream>();
        }
    }
}
