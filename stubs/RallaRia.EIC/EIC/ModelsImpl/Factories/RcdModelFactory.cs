// Stand-in for the display maker's RallaRia.EIC SDK (not served): the factory of a card's model objects; they hold what they are given.
using RallaRia.EIC.Models.RCD;
using RallaRia.EIC.Models.RCD.Enums;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.Models.RCD;
using RallaRia.EIC.ModelsImpl.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Spatial;
using RallaRia.RepresentationSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRia.EIC.ModelsImpl.Factories
{
    public abstract class RcdModelFactory
    {
        protected RcdModelFactory(Guid hostId)
        {
            HostId = hostId;
        }

        public Guid HostId { get; }

        internal abstract RcdCard Card { get; }

        public ICardModel CreateCardModel() => new RcdCardModel(Card);

        public ISetupStream CreateSetupStream() => new SetupStream(Card);

        public ISetup CreateSetup() => new Setup();

        public IClient CreateClient(string name) => new Client { Name = name };

        public IFarm CreateFarm(string name, IClient client) => new Farm { Name = name, Client = client };

        public IField CreateField(string name, IFarm farm, VariableNumber area) => new Field { ID = Guid.NewGuid(), Name = name, Farm = farm, Area = area };

        public IMachine CreateMachine(string name, string serialNumber, IMachineType machineType) => new Machine { Name = name, SerialNumber = serialNumber, MachineType = machineType };

        public IImplement CreateImplement(string name, string serialNumber, IImplementType implementType) => new Implement { Name = name, SerialNumber = serialNumber, ImplementType = implementType };

        public IMachineType CreateOutOfBoxMachineType(MachineType machineType) => new OutOfBoxMachineType { Name = machineType.ToString() };

        public IList<IMachineType> CreateOutOfBoxMachineTypes() => Enum.GetValues(typeof(MachineType)).Cast<MachineType>().Select(CreateOutOfBoxMachineType).ToList();

        public IImplementType CreateOutOfBoxImplementType(ImplementType implementType) => new OutOfBoxImplementType { Name = implementType.ToString() };

        public IList<IImplementType> CreateOutOfBoxImplementTypes() => Enum.GetValues(typeof(ImplementType)).Cast<ImplementType>().Select(CreateOutOfBoxImplementType).ToList();

        public IMBR CreateMBR(string latitudeUnit, string longitudeUnit, double latitude1, double latitude2, double longitude1, double longitude2)
            => new MBR(latitudeUnit, longitudeUnit, latitude1, latitude2, longitude1, longitude2);

        public IReferenceLayer CreateReferenceLayer(string name, Guid fieldId, IMBR mbr) => new ReferenceLayer { Name = name, FieldID = fieldId, MBR = mbr };

        public IFieldExportStream CreateFieldExportStream(IField field) => new FieldExportStream(Card, field);
    }
}
