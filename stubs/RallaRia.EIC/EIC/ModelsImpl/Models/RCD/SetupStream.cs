// Stand-in for the display maker's RallaRia.EIC SDK (not served): a card's setup stream: Export writes the setup it holds as JSON to the card (farms
// and fields name their client and farm), Import reads it back.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Setup;
using RallaRia.RepresentationSystem;
using RallaRia.UnitSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRia.EIC.ModelsImpl.Models.RCD
{
    public class SetupStream : ISetupStream
    {
        private readonly RcdCard _card;

        internal SetupStream(RcdCard card)
        {
            _card = card;
        }

        public ISetup Setup { get; set; }

        public void Export()
        {
            var s = Setup ?? new Setup.Setup();
            var json = new
            {
                Clients = s.Clients?.Select(c => new { c.Name }),
                Farms = s.Farms?.Select(f => new { f.Name, Client = (f as Farm)?.Client?.Name }),
                Fields = s.Fields?.Select(f => new
                {
                    f.ID,
                    f.Name,
                    Farm = (f as Field)?.Farm?.Name,
                    Area = (f as Field)?.Area == null ? null : new { Representation = ((Field)f).Area.Representation.Code, Value = ((Field)f).Area.SourceValue, Unit = ((Field)f).Area.SourceUnitOfMeasure?.Code }
                }),
                MachineTypes = s.MachineTypes?.Select(t => t.Name),
                ImplementTypes = s.ImplementTypes?.Select(t => t.Name),
                Machines = s.Machines?.Select(m => new { m.Name, (m as Machine)?.SerialNumber, MachineType = (m as Machine)?.MachineType?.Name }),
                Implements = s.Implements?.Select(i => new { i.Name, (i as Implement)?.SerialNumber, ImplementType = (i as Implement)?.ImplementType?.Name })
            };
            Directory.CreateDirectory(_card.Folder);
            File.WriteAllText(_card.SetupFile, JsonConvert.SerializeObject(json, Formatting.Indented));
        }

        public void Import()
        {
            var json = JObject.Parse(File.ReadAllText(_card.SetupFile));
            var setup = new Setup.Setup();
            var clients = list(json, "Clients", o => new Client { Name = (string)o["Name"] });
            var farms = list(json, "Farms", o => new Farm { Name = (string)o["Name"], Client = clients?.FirstOrDefault(c => c.Name == (string)o["Client"]) });
            var fields = list(json, "Fields", o => new Field
            {
                ID = (Guid)o["ID"],
                Name = (string)o["Name"],
                Farm = farms?.FirstOrDefault(f => f.Name == (string)o["Farm"]),
                Area = o["Area"] is JObject a && a.HasValues
                    ? new VariableNumber((int)a["Representation"], new BaseNumber((double)a["Value"], UnitSystemManager.Instance.UnitOfMeasures[(string)a["Unit"]]))
                    : null
            });
            var machineTypes = list(json, "MachineTypes", t => new OutOfBoxMachineType { Name = (string)t });
            var implementTypes = list(json, "ImplementTypes", t => new OutOfBoxImplementType { Name = (string)t });
            setup.Clients = clients?.Cast<IClient>().ToList();
            setup.Farms = farms?.Cast<IFarm>().ToList();
            setup.Fields = fields?.Cast<IField>().ToList();
            setup.MachineTypes = machineTypes?.Cast<IMachineType>().ToList();
            setup.ImplementTypes = implementTypes?.Cast<IImplementType>().ToList();
            setup.Machines = list(json, "Machines", o => (IMachine)new Machine { Name = (string)o["Name"], SerialNumber = (string)o["SerialNumber"], MachineType = machineTypes?.FirstOrDefault(t => t.Name == (string)o["MachineType"]) });
            setup.Implements = list(json, "Implements", o => (IImplement)new Implement { Name = (string)o["Name"], SerialNumber = (string)o["SerialNumber"], ImplementType = implementTypes?.FirstOrDefault(t => t.Name == (string)o["ImplementType"]) });
            Setup = setup;
        }

        private static List<T> list<T>(JObject json, string name, Func<JToken, T> read)
        {
            return json[name] is JArray array ? array.Select(read).ToList() : null;
        }
    }
}
