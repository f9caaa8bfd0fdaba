// Stand-in for the display maker's RallaRia.EIC SDK (not served): a field export: Export writes the field's reference layers as JSON (name, bounds,
// image file) and each image as PNG beside it; Read takes the JSON back (images not loaded).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RallaRia.EIC.Models.RCD;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Spatial;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace RallaRia.EIC.ModelsImpl.Models.RCD
{
    public class FieldExportStream : IFieldExportStream
    {
        private readonly RcdCard _card;

        internal FieldExportStream(RcdCard card, IField field)
        {
            _card = card;
            Field = field;
        }

        public IField Field { get; }

        public IList<IReferenceLayer> ReferenceLayers { get; set; } = new List<IReferenceLayer>();

        public void Export()
        {
            Directory.CreateDirectory(_card.Folder);
            var layers = new List<object>();
            int index = 0;
            foreach (var layer in ReferenceLayers ?? new List<IReferenceLayer>())
            {
                string image = null;
                if (layer.AerialImage != null)
                {
                    image = _card.ImageFile(Field.ID, index);
                    layer.AerialImage.Save(image, ImageFormat.Png);
                    image = Path.GetFileName(image);
                }
                layers.Add(new
                {
                    layer.Name,
                    MBR = layer.MBR == null ? null : new { layer.MBR.North, layer.MBR.South, layer.MBR.East, layer.MBR.West },
                    Image = image
                });
                index++;
            }
            var json = new { FieldID = Field.ID, FieldName = Field.Name, ReferenceLayers = layers };
            File.WriteAllText(_card.FieldFile(Field.ID), JsonConvert.SerializeObject(json, Formatting.Indented));
        }

        internal static FieldExportStream Read(RcdCard card, string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var field = new Field { ID = (Guid)json["FieldID"], Name = (string)json["FieldName"] };
            var stream = new FieldExportStream(card, field);
            foreach (var layer in json["ReferenceLayers"] as JArray ?? new JArray())
            {
                var mbr = layer["MBR"] as JObject;
                stream.ReferenceLayers.Add(new ReferenceLayer
                {
                    Name = (string)layer["Name"],
                    FieldID = field.ID,
                    MBR = mbr == null ? null : new MBR("arcdeg", "arcdeg", (double)mbr["North"], (double)mbr["South"], (double)mbr["East"], (double)mbr["West"])
                });
            }
            return stream;
        }
    }
}
