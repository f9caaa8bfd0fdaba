using CommonLib.HelperCode;
using RallaRia.EIC.Models.RCD;
using RallaRia.EIC.Models.RCD.Datagroup;
using RallaRia.EIC.Models.RCD.Enums;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.Factories;
using RallaRia.RepresentationSystem;
using RallaRia.UnitSystem;
using RallaRia.EIC.ModelsImpl.Models.RCD;
using RallaRia.EIC.ModelsImpl.Models.RCD.Datagroup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Setup;
using RallaRia.EIC.ModelsImpl.Models.RCD.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RallaRia.EIC.ModelsImpl.Exceptions;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Markup;
using NGettext.Wpf;

namespace JdEicHelpers
{
    /// <summary>
    /// Helpers for building RCD model
    /// </summary>
    public class RcdHelpers
    {
        private const string MODEL_NUM = "8320";
        private const int FIELD_AREA_REP = 10;

        /// <summary>
        /// Passed to both the GS2 and GS3 factory calls when loading a card, so setting it false
        /// changes how licensing failures surface for every later load.
        /// </summary>
        public static bool ThrowLicensingErrors { get; set; } = true;
        /// <summary>
        /// Passed as the host identifier on every factory Create call here; changing it changes the
        /// identity used for all card loads.
        /// </summary>
        public static readonly Guid HostID = new Guid("{c152f4c6-0838-4431-a189-66f1868a3162}");

        /// <summary>
        /// Loads the RCD card model for the given folder, trying the GS2 layout first and then the GS3 profile layout
        /// </summary>
        public static RcdCardModel GetModelForPath(string rcdFolder)
        {
            if (string.IsNullOrWhiteSpace(rcdFolder))
            {
                throw new ArgumentException("Invalid directory (" + rcdFolder + ")", nameof(rcdFolder));
            }

            // The GS2 layout is tried first; a card that yields any stream is taken as GS2 and
            // returned.
            var cardModel = (RcdCardModel)GS2ModelFactory.Create(rcdFolder, HostID, false, ThrowLicensingErrors).CreateCardModel();
            if (cardModel.GetAllStreams().Count > 0)
                return cardModel;

            // For the GS3 layout the folder is expected as root/profile/RCD: its parent's name is
            // the profile and the grandparent is the card root. For "E:\Card\Bob\RCD" the profile
            // is "Bob" and the root is "E:\Card".
            var directory = Path.GetDirectoryName(rcdFolder);
            var profile = Path.GetFileName(directory);
            // A folder with no parent directory name cannot supply a profile, so the user is told
            // how the folders should be laid out.
            if (String.IsNullOrEmpty(profile))
            {
                throw new CommonLib.HelperCode.MessageBoxException(Translation._("1. Please check your source data.") + "\n" +
                    Translation._("2. If this is GS3 or SWM. We recommend moving RCD folder to the right place.") + " ex) root/profile/RCD");
            }
            var gs3Factory = GS3ModelFactory.Create(Path.GetDirectoryName(directory), HostID, false, ThrowLicensingErrors);
            // The profile must be selected before the card model is created, since that model is
            // built from the selected profile.
            gs3Factory.SelectProfile(profile, false);
            cardModel = (RcdCardModel)gs3Factory.CreateCardModel();
            return cardModel;
        }

        /// <summary>
        /// This function sets up a RCD model with a single master setup stream with one lowest level (OOB) farm.
        /// The singular client and farm reference the setup stream, and are contained in an IList in the setup stream.
        /// </summary>
        /// <param name="factory">M/R/M factory</param>
        /// <param name="client">Name of the desired client</param>
        /// <param name="farm">Name of the desired farm</param>
        /// <param name="field">Name of the desired field</param>
        /// <param name="profile">Name of the user profile</param>
        public static ISetupStream GetSetupStream(RcdModelFactory factory, string client, string farm, string field, string profile = "")
        {
            // Only a GS3 factory has profiles; a missing named profile is created before setup is
            // built, and an empty name leaves profiles untouched.
            if (factory is GS3ModelFactory
                && !string.IsNullOrEmpty(profile)
                && !(factory as GS3ModelFactory).AvailableProfiles.Contains(profile))
            {
                (factory as GS3ModelFactory).CreateProfile(profile);
            }

            // The field area is always 10 acres here, whatever the caller's data.
            return CreateMasterSetup(factory, client, farm, field, 10);
        }

        /// <summary>
        /// creates the master setup stream from the provided data
        /// </summary>
        public static ISetupStream CreateMasterSetup(RcdModelFactory factory, string client, string farm, string field, double fieldAreaInAcres)
        {
            var setupStream = factory.CreateSetupStream();
            IClient clientObj = factory.CreateClient(client);
            IFarm farmObj = factory.CreateFarm(farm, clientObj);
            IField fieldObj = factory.CreateField(field, farmObj, CreateFieldArea(fieldAreaInAcres));

            setupStream.Setup = factory.CreateSetup();
            // Each list holds exactly one client, farm and field, and the field refers to the
            // farm, which refers to the client.
            setupStream.Setup.Clients = new List<IClient>() { clientObj };
            setupStream.Setup.Farms = new List<IFarm>() { farmObj };
            setupStream.Setup.Fields = new List<IField>() { fieldObj };

            // Default machine and implement entries are only added for GS2; a GS3 setup has none.
            if (factory is GS2ModelFactory) // OOB enums did not exist in GS3 libraries
            {
                setupStream.Setup.MachineTypes = factory.CreateOutOfBoxMachineTypes();
                setupStream.Setup.ImplementTypes = factory.CreateOutOfBoxImplementTypes();
                setupStream.Setup.Machines = new List<IMachine>() { factory.CreateMachine(MODEL_NUM, "tractor-default", factory.CreateOutOfBoxMachineType(MachineType.Tractor)) };
                setupStream.Setup.Implements = new List<IImplement>() { factory.CreateImplement("Default_Impl", "impl-default", factory.CreateOutOfBoxImplementType(ImplementType.Default)) };
            }

            return setupStream;
        }

        /// <summary>
        /// creates an IMBR object that encloses all the provided points
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<Point> pointList)
        {
            // The starting extremes make any real coordinate replace them. The list must not be
            // empty, because Min and Max on an empty sequence throw.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;

            minX = Math.Min(pointList.Min(p => p.X), minX);
            minY = Math.Min(pointList.Min(p => p.Y), minY);
            maxX = Math.Max(pointList.Max(p => p.X), maxX);
            maxY = Math.Max(pointList.Max(p => p.Y), maxY);

            // The factory takes latitude bounds (Y) before longitude bounds (X), in degrees. For
            // points (1,5) and (3,2) it gets minY 2, maxY 5, minX 1, maxX 3.
            return factory.CreateMBR("arcdeg", "arcdeg", minY, maxY, minX, maxX);
        }

        /// <summary>
        /// creates an IMBR object that encloses all the provided points
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<List<Point>> listOfPointLists)
        {
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;

            // Every inner list must be non-empty, since Min and Max throw otherwise. An empty
            // outer list leaves the MaxValue and MinValue extremes in place.
            foreach (var pointList in listOfPointLists)
            {
                minX = Math.Min(pointList.Min(p => p.X), minX);
                minY = Math.Min(pointList.Min(p => p.Y), minY);
                maxX = Math.Max(pointList.Max(p => p.X), maxX);
                maxY = Math.Max(pointList.Max(p => p.Y), maxY);
            }

            return factory.CreateMBR("arcdeg", "arcdeg", minY, maxY, minX, maxX);
        }

        /// <summary>
        /// creates an IMBR object that encloses all the provided points
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<XYZPoint> pointList)
        {
            // Z is dropped; only the horizontal extent goes into the rectangle.
            return GetMinimumBoundingRectangle(factory, pointList.Select(p => new Point(p.X, p.Y)).ToList());
        }

        /// <summary>
        /// creates an IMBR object that encloses all the provided points
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<List<XYZPoint>> listOfPointLists)
        {
            return GetMinimumBoundingRectangle(factory, listOfPointLists.Select(pl => pl.Select(p => new Point(p.X, p.Y)).ToList()).ToList());
        }

        /// <summary>
        /// creates an IVariableNumber with the argument value in acres
        /// </summary>
        public static VariableNumber CreateFieldArea(double acres)
        {
            // The area is always stored with the unit "ac" and representation 10, so the value
            // must already be in acres.
            return CreateVariableNum(FIELD_AREA_REP, "ac", acres);
        }

        /// <summary>
        /// Generic method for creating a variable number
        /// </summary>
        public static VariableNumber CreateVariableNum(int rep, string uom, double val)
        {
            // The unit key must exist in the unit registry or the indexer lookup fails.
            return new VariableNumber(rep, new BaseNumber(val, UnitSystemManager.Instance.UnitOfMeasures[uom]));
        }

        /// <summary>
        /// generic method for creating a defined type value
        /// </summary>
        public static DefinedTypeValue CreateDefinedTypeVal(int rep, string enumRep)
        {
            // The representation must be a defined (enumerated) one or this cast throws, and the
            // member key must exist in it.
            var representation = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            var definedTypeValue = representation.EnumerationMembers[enumRep];
            return new DefinedTypeValue(representation, definedTypeValue);
        }

        /// <summary>
        /// generic method for creating a defined type value
        /// </summary>
        public static DefinedTypeValue CreateDefinedTypeVal(int rep, int enumRep)
        {
            var representation = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            var definedTypeValue = representation.EnumerationMembers[enumRep];
            return new DefinedTypeValue(representation, definedTypeValue);
        }

        /// <summary>
        /// generic method for creating a defined type value
        /// </summary>
        public static DefinedTypeValue CreateDefinedTypeVal(string rep, string enumRep)
        {
            var representation = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            var definedTypeValue = representation.EnumerationMembers[enumRep];
            return new DefinedTypeValue(representation, definedTypeValue);
        }

        /// <summary>
        /// Figures out what EICCurveType based on what types are currently loaded
        /// </summary>
        public static CurveTypes CalcCurrentCurveType(List<IGuidancePath> paths, IEnumerable<CurveTypes> validCurveTypes)
        {
            // Stays None if the first path's type matches no flag description or is none of the
            // handled classes.
            CurveTypes curveType = CurveTypes.None;
            CurveTypes pathCurveType = CurveTypes.None;
            foreach (CurveTypes flag in Enum.GetValues(typeof(CurveTypes)))
            {
                // Only the first path decides the result, so the list must be non-empty and is
                // assumed to hold one type. If several flags share the same description, the last
                // one in enum order wins.
                if (paths[0].EicObjectType.Equals(flag.Description()))
                {
                    pathCurveType = flag;
                }
            }

            if (paths[0] is ABLine)
            {
                curveType = pathCurveType;
            }
            else if (paths[0] is AdaptiveCurveSet)
            {
                // For adaptive curves, AdaptiveCurveAll is preferred when allowed, taking
                // precedence over the path's own description match.
                if (validCurveTypes.Contains(CurveTypes.AdaptiveCurveAll))
                {
                    curveType = CurveTypes.AdaptiveCurveAll;
                }
                else
                {
                    curveType = pathCurveType;
                }
            }
            else if (paths[0] is ABCurveSet)
            {
                curveType = pathCurveType;
            }
            else if (paths[0] is SwmCurveSet)
            {
                curveType = pathCurveType;
            }
            return curveType;
        }

        /// <summary>
        /// Writes a metadata file beside the shapefile. For "Fields.shp" it writes
        /// "Fields-Deere-Metadata.json" in the same folder and overwrites any existing file.
        /// </summary>
        public static void CreateMetadataForJdocUpload(string fileName, string clientName, string farmName)
        {
            //"Merged Field Boundaries.shp" => "Merged Field Boundaries-Deere-Metadata.json"
            string fileNameWithExtension = Path.GetFileNameWithoutExtension(fileName) + "-Deere-Metadata.json";
            // Client and farm names are inserted as raw text.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(fileName), fileNameWithExtension),
                new string[]
                {
                    "{",
                    "\"Version\": \"1.0\",",
                    "\"ClientName\": \"" + clientName + "\", ",
                    "\"FarmName\": \"" + farmName + "\", ",
                    "\"ShapeDataType\": \"Boundary\"",
                    "}"
                }
            );
        }
    }
}
