using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports ISOXML task data (ISO 11783-10, as ADAPT exchanges it) from a folder holding
    /// TASKDATA.XML: field boundaries, guidance and drainage lines, flags and obstacles of each
    /// partfield, and the positions logged by the chosen operations (time logs) as elevation points.
    /// Coordinates are WGS 1984 latitudes and longitudes, moved into the import's UTM zone.
    /// </summary>
    public class ADAPT_Import : ImportBase, IImportFolder, ICanScan, IImportNeedsUserInput
    {
        private const string TaskDataFile = "TASKDATA.XML";

        private List<AdaptOperationData> _operationDataList = new List<AdaptOperationData>();

        public override string Name => _("ISOXML task data (ADAPT)");

        public override string Description => _("Boundaries, guidance lines, flags and logged elevations from an ISOXML TASKDATA folder");

        public string FolderDialogDescription => _("Choose the folder holding TASKDATA.XML");

        public static string NoTaskDataMessage => _("This folder holds no ISOXML task data (TASKDATA.XML).");

        /// <summary>
        /// The logged operations found by Scan; those selected are imported.
        /// </summary>
        public List<AdaptOperationData> OperationDataList
        {
            get => _operationDataList;
            private set => setValue(ref _operationDataList, value);
        }

        public string Scan(string filename, CancellationToken cancellationToken)
        {
            var taskData = findTaskData(filename);
            if (taskData == null)
                return NoTaskDataMessage;
            try
            {
                OperationDataList = findOperations(loadTaskData(taskData), Path.GetDirectoryName(taskData));
            }
            catch (System.Xml.XmlException)
            {
                return NoTaskDataMessage;
            }
            return null;
        }

        public override ImportResults Import(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            var taskData = findTaskData(filename);
            if (taskData == null)
                return ImportResults.Error(NoTaskDataMessage);
            string folder = Path.GetDirectoryName(taskData);
            List<XElement> elements;
            try
            {
                elements = loadTaskData(taskData);
            }
            catch (System.Xml.XmlException)
            {
                return ImportResults.Error(NoTaskDataMessage);
            }

            // Layers in latitude and longitude first; they are moved into UTM at the end.
            var layers = new List<ImportPointsLayer>();
            foreach (var field in elements.Where(e => e.Name == "PFD"))
            {
                string fieldName = attribute(field, "C") ?? attribute(field, "A");
                var boundaries = field.Elements("PLN").Where(p => attribute(p, "A") == "1")
                    .SelectMany(p => p.Elements("LSG").Where(l => attribute(l, "A") == "1" || attribute(l, "A") == "2"))
                    .Select(readLine).Where(l => l.Count > 1).ToList();
                var guidance = field.Descendants("LSG").Where(l => attribute(l, "A") == "5")
                    .Select(readLine).Where(l => l.Count > 1).ToList();
                var drains = field.Descendants("LSG").Where(l => attribute(l, "A") == "6")
                    .Select(readLine).Where(l => l.Count > 1).ToList();
                // Flags and obstacles.
                var markers = field.Elements("PNT").Where(p => attribute(p, "A") == "1" || attribute(p, "A") == "5")
                    .Select(readPoint).ToList();

                addLayer(layers, ImportPointsType.Boundary, boundaries, fieldName + " " + _("boundary"));
                addLayer(layers, ImportPointsType.DrainLine, guidance, fieldName + " " + _("guidance"));
                addLayer(layers, ImportPointsType.DrainLine, drains, fieldName + " " + _("drainage"));
                if (markers.Count > 0)
                    addLayer(layers, ImportPointsType.SafetyLocations, new List<List<XYZPoint>> { markers }, fieldName + " " + _("flags"));
            }

            var operations = OperationDataList?.Count > 0 ? OperationDataList : findOperations(elements, folder);
            int done = 0;
            foreach (var operation in operations.Where(o => o.IsSelected))
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressChanged.Report(100 * done++ / operations.Count, _("Reading {0}", operation.Name));
                var (points, maxVerticalError) = ReadTimeLog(folder, operation.TimeLogName, cancellationToken);
                if (points.Count > 0)
                {
                    var layer = new ImportPointsLayer(ImportPointsType.ElevationPointsQualityTestOnly, new List<List<XYZPoint>> { points }, operation.Name);
                    layer.MaxVerticalError = maxVerticalError;
                    layers.Add(layer);
                }
            }

            var results = new ImportResults();
            var first = layers.SelectMany(l => l.Points).SelectMany(p => p).FirstOrDefault();
            if (first == null)
                return results;

            var wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
            foreach (var layer in layers)
            {
                var moved = new ImportPointsLayer(layer.LineType, layer.Points.Select(p => ImportHelpers.ReprojectToUtm(p, wgs84, UtmManager)).ToList(), layer.Name)
                {
                    MaxVerticalError = layer.MaxVerticalError,
                };
                results.PointLayers.Add(moved);
            }
            return results;
        }

        /// <summary>
        /// The positions of a binary time log (name.XML describing name.BIN) that have a position
        /// fix, as longitude, latitude and height in metres, and the largest vertical error to
        /// expect from their fix kinds. Without heights in the log, no points.
        /// </summary>
        public static (List<XYZPoint> points, double maxVerticalError) ReadTimeLog(string folder, string timeLogName, CancellationToken cancellationToken = default)
        {
            var points = new List<XYZPoint>();
            double maxVerticalError = 0;
            var xmlFile = findFile(folder, timeLogName + ".XML");
            var binFile = findFile(folder, timeLogName + ".BIN");
            if (xmlFile == null || binFile == null)
                return (points, 0);

            var header = XDocument.Load(xmlFile).Root;
            var position = header?.Element("PTN");
            if (position == null || position.Attribute("C") == null)
                return (points, 0);

            // An attribute with a value is the same for every record; an empty one is logged in
            // each record; a missing one is not logged.
            bool logged(string name) => position.Attribute(name)?.Value == "";
            double constant(string name) => double.TryParse(position.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
            bool timeLogged = header.Attribute("A")?.Value == "";

            using (var reader = new BinaryReader(new BufferedStream(File.OpenRead(binFile))))
            {
                long length = reader.BaseStream.Length;
                long count = 0;
                while (reader.BaseStream.Position < length)
                {
                    if (++count % 10000 == 0)
                        cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        if (timeLogged)
                            reader.ReadBytes(6); // milliseconds since midnight and days since 1980
                        double latitude = logged("A") ? reader.ReadInt32() * 1e-7 : constant("A");
                        double longitude = logged("B") ? reader.ReadInt32() * 1e-7 : constant("B");
                        double up = (logged("C") ? reader.ReadInt32() : constant("C")) / 1000.0;
                        int status = logged("D") ? reader.ReadByte() : position.Attribute("D") != null ? (int)constant("D") : -1;
                        if (logged("E")) reader.ReadUInt16();
                        if (logged("F")) reader.ReadUInt16();
                        if (logged("G")) reader.ReadByte();
                        if (logged("H")) reader.ReadUInt32();
                        if (logged("I")) reader.ReadUInt16();
                        int values = reader.ReadByte();
                        reader.ReadBytes(values * 5); // each: data logged value number and value

                        double error = verticalError(status);
                        if (double.IsNaN(error) || (latitude == 0 && longitude == 0))
                            continue;
                        maxVerticalError = Math.Max(maxVerticalError, error);
                        points.Add(new XYZPoint(longitude, latitude, up));
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                }
            }
            return (points, maxVerticalError);
        }

        /// <summary>
        /// A rough vertical error, in metres, for an ISO 11783 position status; NaN for no fix or
        /// data not measured in the field. Unknown (-1) is taken as good.
        /// </summary>
        private static double verticalError(int status)
        {
            switch (status)
            {
                case -1:
                case 4: // RTK fixed integer
                    return 0;
                case 3: // precise GNSS
                case 5: // RTK float
                    return 0.5;
                case 2: // DGNSS
                    return 1;
                case 1: // GNSS
                    return 5;
                default:
                    return double.NaN;
            }
        }

        private static void addLayer(List<ImportPointsLayer> layers, ImportPointsType type, List<List<XYZPoint>> shapes, string name)
        {
            if (shapes.Count > 0)
                layers.Add(new ImportPointsLayer(type, shapes, name));
        }

        private static List<XYZPoint> readLine(XElement lineString)
        {
            return lineString.Elements("PNT").Select(readPoint).ToList();
        }

        /// <summary>
        /// A PNT as longitude, latitude and height (E, in millimetres, when given).
        /// </summary>
        private static XYZPoint readPoint(XElement point)
        {
            double value(string name) => double.Parse(attribute(point, name) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture);
            var up = attribute(point, "E");
            var result = new XYZPoint(value("D"), value("C"), up == null ? 0 : value("E") / 1000.0) { HasZ = up != null };
            var name = attribute(point, "B");
            if (!string.IsNullOrEmpty(name))
                result.Exports["Name"] = name;
            return result;
        }

        private static string attribute(XElement element, string name)
        {
            return element.Attribute(name)?.Value;
        }

        /// <summary>
        /// The time logs of the tasks that have both their files.
        /// </summary>
        private static List<AdaptOperationData> findOperations(List<XElement> elements, string folder)
        {
            return elements.Where(e => e.Name == "TSK")
                .SelectMany(task => task.Elements("TLG").Select(log => new AdaptOperationData
                {
                    TaskName = attribute(task, "B"),
                    TimeLogName = attribute(log, "A"),
                }))
                .Where(o => o.TimeLogName != null && findFile(folder, o.TimeLogName + ".XML") != null && findFile(folder, o.TimeLogName + ".BIN") != null)
                .ToList();
        }

        /// <summary>
        /// The task data's top level elements, with those kept in external files (XFR) read in.
        /// </summary>
        private static List<XElement> loadTaskData(string taskDataFile)
        {
            string folder = Path.GetDirectoryName(taskDataFile);
            var elements = new List<XElement>();
            foreach (var element in XDocument.Load(taskDataFile).Root.Elements())
            {
                if (element.Name == "XFR")
                {
                    var external = findFile(folder, attribute(element, "A") + ".XML");
                    if (external != null)
                        elements.AddRange(XDocument.Load(external).Root.Elements());
                }
                else
                {
                    elements.Add(element);
                }
            }
            return elements;
        }

        /// <summary>
        /// TASKDATA.XML in the folder or in its TASKDATA subfolder; null when there is none.
        /// </summary>
        private static string findTaskData(string folder)
        {
            if (!Directory.Exists(folder))
                return null;
            return findFile(folder, TaskDataFile) ?? findFile(Path.Combine(folder, "TASKDATA"), TaskDataFile);
        }

        /// <summary>
        /// The file of that name in the folder, whatever the case of its name.
        /// </summary>
        private static string findFile(string folder, string name)
        {
            if (!Directory.Exists(folder))
                return null;
            return Directory.EnumerateFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
