// Stand-in for the display maker's RallaRia.EIC SDK (not served): the folder of a card (GS2: the folder given; GS3: root/profile/RCD) and the names
// of the stand-in's files in it. Each display generation reads only its own files.
using System;
using System.IO;

namespace RallaRia.EIC.ModelsImpl.Models.RCD
{
    internal class RcdCard
    {
        public RcdCard(string folder, string generation)
        {
            Folder = folder;
            Generation = generation;
        }

        public string Folder { get; }
        public string Generation { get; }
        public string SetupFile => Path.Combine(Folder, Generation + "_Setup.json");
        public string FieldFilePattern => Generation + "_Field_*.json";
        public string FieldFile(Guid fieldId) => Path.Combine(Folder, Generation + "_Field_" + fieldId + ".json");
        public string ImageFile(Guid fieldId, int index) => Path.Combine(Folder, Generation + "_Field_" + fieldId + "_" + index + ".png");
    }
}
