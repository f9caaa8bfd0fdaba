/*
 * Reads elevation and position records out of RCD log streams and turns each log block into a
 * metadata record plus column-oriented string data. The elevation import opens the card model for
 * a directory and imports its setup stream. It can optionally collect flag positions, then for
 * each chosen log stream it imports the stream, runs its spatial-layer processing on a worker
 * thread that is joined at once, and extracts rows. Row extraction asks getLogMetadata for each
 * block's column list, shape layer and GPS navigation reference, then walks the shape cursor and
 * appends values for each shape. A second import only lists stream aliases and reports progress as
 * it counts them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.HelperCode;
using RallaRia.EIC.Models.RCD;
using RallaRia.EIC.Models.RCD.Log;
using RallaRia.EIC.Models.RCD.Setup;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.RCD;
using RallaRia.EIC.SpatialTools.Interfaces;
using RallaRia.RepresentationSystem;
using NGettext.Wpf;

namespace JdEicHelpers {
    /// <summary>
    /// Static helpers only; the nested ThreadParameters type carries the state handed to the worker
    /// thread entry point processor.
    /// </summary>
    public class LogHelpers {
        /// <summary>
        /// Bundles what processor needs, because Thread.Start passes a single object to a
        /// parameterized thread entry point.
        /// </summary>
        public class ThreadParameters {
            public bool Verbose;
            public ILogStream Stream;
            public EquipmentDynamicsInfo Info;
        }

        /// <summary>
        /// Returns one (metadata, columns) pair per log block that has longitude, latitude and
        /// elevation and yields at least one shape with a nonzero position. It returns null, not an
        /// empty list, when no block qualifies, so callers must check for null. Columns follow the
        /// order of metadata.AvailableData, and each filled column holds one string per accepted
        /// shape.
        /// </summary>
        static List<Tuple<LogMetadata, List<List<string>>>>
            getElevationLogFromStream(ILogStream stream) {
            List<Tuple<LogMetadata, List<List<string>>>> output =
                new List<Tuple<LogMetadata, List<List<string>>>>();
            long numRecords = 0;

            // Each block is handled on its own: metadata, column lists and the Id-to-column map
            // are rebuilt per block.
            foreach (ILogBlock cl in stream.LogBlocks) {
                // Only the shape layer and navigation reference are used here; the meter list and
                // the calibration and turnout numbers are discarded.
                LogMetadata metadata = getLogMetadata(
                    cl,
                    out ILogTaskRegionSpatialShapeLayer shapeLayer,
                    out INavigationReference vgnr,
                    out List<IMeter> _,
                    out double _,
                    out double _);

                // A block without both coordinates or without elevation gives no elevation points.
                if (vgnr?.Longitude == null || vgnr.Latitude == null || shapeLayer?.Elevation == null) {
                    continue;
                }

                ILogTaskRegion taskRegion = cl.ConfigBlock.TaskRegion;
                // One string list per AvailableData entry, so shapeData[i] is the column described
                // by AvailableData[i].
                List<List<string>> shapeData =
                    new List<List<string>>(metadata.AvailableData.Count);
                // Maps a column Id to its index in shapeData; Ids must be unique here, since
                // Dictionary.Add throws on a repeated key.
                Dictionary<string, int> dataColumnIds =
                    new Dictionary<string, int>(metadata.AvailableData.Count);

                var dataColumnId = 0;
                foreach (var availableDataEntry in metadata.AvailableData) {
                    shapeData.Add(new List<string>());

                    // A repeated Id is renamed inside the metadata itself, so the returned
                    // AvailableData shows the suffixed name. Lookups below by a raw DomainID still
                    // reach the first column that used that Id.
                    if (dataColumnIds.ContainsKey(availableDataEntry.Id)) {
                        availableDataEntry.Id =
                            getNextAvailableId(dataColumnIds,
                                availableDataEntry.Id);
                    }

                    dataColumnIds.Add(availableDataEntry.Id,
                        dataColumnId);
                    dataColumnId++;
                }

                // The cursor is reset before walking, so every shape in the layer is visited from
                // the start even if the layer was read before.
                shapeLayer.ResetShapeCursor();
                while (shapeLayer.MoveToNextShape()) {
                    ISpatialShape spatialShape = shapeLayer.CurrentShape;

                    // A shape is skipped when the reference's current longitude and latitude are
                    // both zero or missing; a single zero coordinate still counts as a position.
                    if ((vgnr.Longitude.Value?.SourceValue ?? 0) == 0 &&
                        (vgnr.Latitude.Value?.SourceValue ?? 0) == 0) {
                        continue;
                    }

                    // Each value goes to the column whose Id equals its representation's DomainID,
                    // which getLogMetadata registered for these same elements; a DomainID absent
                    // from the map would throw KeyNotFoundException.
                    shapeData[dataColumnIds[vgnr.Longitude
                            .Representation
                            .DomainID]]
                        .Add(vgnr.Longitude.Value.SourceValue.ToString());
                    shapeData[dataColumnIds[vgnr.Latitude
                            .Representation
                            .DomainID]]
                        .Add(vgnr.Latitude.Value.SourceValue.ToString());
                    shapeData[dataColumnIds[shapeLayer.Elevation
                            .Representation
                            .DomainID]]
                        .Add(shapeLayer.Elevation.Value.SourceValue.ToString());
                    // Optional fields are appended under the same null checks that made
                    // getLogMetadata add their columns, so each such column gets a value for every
                    // accepted shape. Columns not written in this loop, such as width, meters and
                    // the descriptive names, stay empty.
                    if (shapeLayer.Heading != null)
                    shapeData[dataColumnIds[shapeLayer.Heading.Representation
                            .DomainID]]
                        .Add(shapeLayer.Heading.Value.SourceValue.ToString());
                    if (shapeLayer.GPSAccuracy != null)
                    shapeData[dataColumnIds[shapeLayer.GPSAccuracy
                            .Representation
                            .DomainID]]
                        .Add(shapeLayer.GPSAccuracy.Value.SourceValue.ToString());
                    if (shapeLayer.GPSVerticalAccuracy != null)
                    shapeData[dataColumnIds[shapeLayer.GPSVerticalAccuracy
                            .Representation
                            .DomainID]]
                        .Add(shapeLayer.GPSVerticalAccuracy.Value.SourceValue.ToString());
                    // Time is written in the round-trip "o" format, which keeps fractional seconds
                    // and the DateTime kind. vrTime is always registered by getLogMetadata, so
                    // this lookup always finds a column.
                    shapeData[dataColumnIds["vrTime"]]
                        .Add(shapeLayer.Time.ToString("o"));
                    // Duration uses the fixed vrDuration Id rather than a DomainID, because that
                    // is the Id getLogMetadata gives the delta-time column.
                    if (shapeLayer.DeltaTime != null)
                    shapeData[dataColumnIds["vrDuration"]]
                        .Add(shapeLayer.DeltaTime.Value.SourceValue.ToString());
                    if (shapeLayer.DeltaDistance != null)
                    shapeData[dataColumnIds[shapeLayer.DeltaDistance
                            .Representation
                            .DomainID]]
                        .Add(shapeLayer.DeltaDistance.Value.SourceValue.ToString());

                    numRecords += 1;
                }

                // Column 0 is the longitude column, because getLogMetadata adds longitude first
                // whenever it exists and the check above ensures it does. An empty column 0 means
                // the layer had no shapes or every shape had a zero position, and the block is
                // dropped.
                if (shapeData[0].Count > 0) {
                    output.Add(Tuple.Create(metadata, shapeData));
                }
            }

            return output.Count > 0 ? output : null;
        }

        /// <summary>
        /// Builds the metadata and column list for one block. Through out parameters it also
        /// returns the block's shape layer, its GPS navigation reference, the distinct meters of
        /// all its log operations, and calibration and turnout numbers from harvest yield meters.
        /// The order in which AvailableData entries are added defines the column order used by
        /// getElevationLogFromStream.
        /// </summary>
        static LogMetadata getLogMetadata(
            ILogBlock logBlock,
            out ILogTaskRegionSpatialShapeLayer shapeLayer,
            out INavigationReference vehicleGPSNavigationReference,
            out List<IMeter> metersAll,
            out double calibrationNumber,
            out double turnoutNumber) {

            LogMetadata metadata = new LogMetadata() {
                AvailableData = new List<DataType>()
            };

            // Each descriptive name is taken from the first entry of its setup list only; a null
            // or empty list leaves that field unset.
            if (logBlock.ConfigBlock.Setup.Clients != null &&
                logBlock.ConfigBlock.Setup.Clients.Count > 0) {
                metadata.Grower = logBlock.ConfigBlock.Setup.Clients[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Farms != null &&
                logBlock.ConfigBlock.Setup.Farms.Count > 0) {
                metadata.Farm = logBlock.ConfigBlock.Setup.Farms[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Fields != null &&
                logBlock.ConfigBlock.Setup.Fields.Count > 0) {
                metadata.Field = logBlock.ConfigBlock.Setup.Fields[0].Name;
            }

            // Season, log interval and time stamps are read from the task region without null
            // checks, so every block handled here must have a task region.
            metadata.Season = logBlock.ConfigBlock.TaskRegion.CropSeason;

            if (logBlock.ConfigBlock.Setup.Crops != null &&
                logBlock.ConfigBlock.Setup.Crops.Count > 0) {
                metadata.Crop = logBlock.ConfigBlock.Setup.Crops[0].Name;

                if (logBlock.ConfigBlock.Setup.Crops[0].Varieties != null &&
                    logBlock.ConfigBlock.Setup.Crops[0].Varieties.Count > 0) {
                    metadata.Variety =
                        logBlock.ConfigBlock.Setup.Crops[0].Varieties[0].Name;
                }
            }

            if (logBlock.ConfigBlock.Setup.Brands != null &&
                logBlock.ConfigBlock.Setup.Brands.Count > 0) {
                metadata.Brand = logBlock.ConfigBlock.Setup.Brands[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.MachineModels != null &&
                logBlock.ConfigBlock.Setup.MachineModels.Count > 0) {
                metadata.MachineModel =
                    logBlock.ConfigBlock.Setup.MachineModels[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Machines != null &&
                logBlock.ConfigBlock.Setup.Machines.Count > 0) {
                metadata.Machine =
                    logBlock.ConfigBlock.Setup.Machines[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.MachineTypes != null &&
                logBlock.ConfigBlock.Setup.MachineTypes.Count > 0) {
                metadata.MachineType =
                    logBlock.ConfigBlock.Setup.MachineTypes[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.ImplementModels != null &&
                logBlock.ConfigBlock.Setup.ImplementModels.Count > 0) {
                metadata.ImplementModel =
                    logBlock.ConfigBlock.Setup.ImplementModels[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Implements != null &&
                logBlock.ConfigBlock.Setup.Implements.Count > 0) {
                metadata.Implement =
                    logBlock.ConfigBlock.Setup.Implements[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.ImplementTypes != null &&
                logBlock.ConfigBlock.Setup.ImplementTypes.Count > 0) {
                metadata.ImplementType =
                    logBlock.ConfigBlock.Setup.ImplementTypes[0].Name;
            }

            if (logBlock.ConfigBlock.Setup.Tasks != null &&
                logBlock.ConfigBlock.Setup.Tasks.Count > 0) {
                metadata.Task = logBlock.ConfigBlock.Setup.Tasks[0].Name;
            }

            metadata.LoggingInterval =
                logBlock.ConfigBlock.TaskRegion.LogInterval.SourceValue;

            DateTime localTime = logBlock.ConfigBlock.TaskRegion.LocalTimeStamp;
            DateTime utcTime = logBlock.ConfigBlock.TaskRegion
                .UtcTimeStamp;
            // The offset is local minus UTC; a local stamp of 08:00 with a UTC stamp of 14:00
            // gives a UtcOffset of minus six hours.
            metadata.UtcOffset = localTime.Subtract(utcTime);

            // The operator is optional; MachineOperator stays unset when the task region has none.
            if (logBlock.ConfigBlock.TaskRegion.Operator != null) {
                metadata.MachineOperator =
                    logBlock.ConfigBlock.TaskRegion.Operator.Name;
            }

            shapeLayer = logBlock.ConfigBlock.TaskRegion.SpatialLayer;
            // The GPS reference is the first navigation reference whose navigation type has domain
            // tag 5140. It may be null, and then no longitude or latitude column is added.
            vehicleGPSNavigationReference =
                getNavigationReference(logBlock, 5140);

            // Longitude must stay the first entry, because getElevationLogFromStream tests column
            // 0 to decide whether a block produced any rows.
            if (vehicleGPSNavigationReference?.Longitude != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = vehicleGPSNavigationReference.Longitude?.Representation
                        .DomainID,
                    Name = vehicleGPSNavigationReference.Longitude?.Representation
                        .Name,
                    ShortName = vehicleGPSNavigationReference.Longitude
                        ?.Representation.DomainIDShort,
                    Units = vehicleGPSNavigationReference.Longitude
                        ?.SourceUnitOfMeasure.Label
                });
            }

            if (vehicleGPSNavigationReference?.Latitude != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = vehicleGPSNavigationReference.Latitude.Representation
                        .DomainID,
                    Name = vehicleGPSNavigationReference.Latitude.Representation
                        .Name,
                    ShortName = vehicleGPSNavigationReference.Latitude
                        .Representation.DomainIDShort,
                    Units = vehicleGPSNavigationReference.Latitude
                        .SourceUnitOfMeasure.Label
                });
            }

            // The shape layer is dereferenced without a null check, so every block reaching here
            // must have a spatial layer.
            if (shapeLayer.Elevation != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = shapeLayer.Elevation.Representation.DomainID,
                    Name = shapeLayer.Elevation.Representation.Name,
                    ShortName = shapeLayer.Elevation.Representation
                        .DomainIDShort,
                    Units = shapeLayer.Elevation.SourceUnitOfMeasure.Label
                });
            }

            if (shapeLayer.Heading != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = shapeLayer.Heading.Representation.DomainID,
                    Name = shapeLayer.Heading.Representation.Name,
                    ShortName = shapeLayer.Heading.Representation
                        .DomainIDShort,
                    Units = shapeLayer.Heading.SourceUnitOfMeasure.Label
                });
            }

            if (shapeLayer.GPSAccuracy != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = shapeLayer.GPSAccuracy.Representation.DomainID,
                    Name = shapeLayer.GPSAccuracy.Representation.Name,
                    ShortName = shapeLayer.GPSAccuracy.Representation
                        .DomainIDShort,
                    Units = shapeLayer.GPSAccuracy.SourceUnitOfMeasure.Label
                });
            }

            if (shapeLayer.GPSVerticalAccuracy != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = shapeLayer.GPSVerticalAccuracy.Representation.DomainID,
                    Name = shapeLayer.GPSVerticalAccuracy.Representation.Name,
                    ShortName = shapeLayer.GPSVerticalAccuracy.Representation
                        .DomainIDShort,
                    Units = shapeLayer.GPSVerticalAccuracy.SourceUnitOfMeasure
                        .Label
                });
            }

            // vrTime is added unconditionally, so getElevationLogFromStream can write a time value
            // for every shape.
            metadata.AvailableData.Add(new DataType
                { Id = "vrTime", Name = "Time", ShortName = "Time", Units = "" });

            if (shapeLayer.DeltaTime != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = "vrDuration", Name = "Duration", ShortName = "Duration",
                    Units = shapeLayer.DeltaTime.SourceUnitOfMeasure.Label
                });
            }

            if (shapeLayer.DeltaDistance != null) {
                metadata.AvailableData.Add(new DataType {
                    Id = shapeLayer.DeltaDistance.Representation.DomainID,
                    Name = shapeLayer.DeltaDistance.Representation.Name,
                    ShortName = shapeLayer.DeltaDistance.Representation
                        .DomainIDShort,
                    Units = shapeLayer.DeltaDistance.SourceUnitOfMeasure.Label
                });
            }

            // Sections from every equipment configuration are gathered into one width description,
            // in configuration order and then section order.
            EquipmentWidth width = new EquipmentWidth { Sections = new List<EquipmentWidthSection>() };

            foreach (IEquipmentConfiguration ec in logBlock.ConfigBlock
                .EquipmentConfigurations) {
                foreach (ISection sector in ec.Sections) {
                    EquipmentWidthSection section = new EquipmentWidthSection {
                        Width = sector.Width.SourceValue,
                        Units = sector.Width.SourceUnitOfMeasure.Label,
                        LateralOffset = sector.LateralOffset.SourceValue,
                        InlineOffset = sector.InlineOffset.SourceValue
                    };
                    width.Sections.Add(section);
                }
            }

            metadata.Width = width;
            // The Width column takes its units from the combined width object;
            // getElevationLogFromStream writes no per-shape values into it.
            metadata.AvailableData.Add(new DataType
                { Id = "vrWidth", Name = "Width", ShortName = "Width", Units = width.Units });

            // Each task measurement adds a column named after its meter's target element. Units
            // are set only when that element is backed by a VR column, and stay unset otherwise.
            foreach (ITaskMeasurement measurement in logBlock.ConfigBlock
                .TaskRegion.TaskMeasurements) {
                var dt = new DataType {
                    Id = measurement.Meter.TargetElement.Representation
                        .DomainID,
                    Name = measurement.Meter.TargetElement.Representation.Name,
                    ShortName = measurement.Meter.TargetElement.Representation
                        .DomainIDShort
                };

                if (measurement.Meter.TargetElement.IsVRColumn) {
                    dt.Units = measurement.Meter.TargetElement.VRColumn
                        .SourceUnitOfMeasure.Label;
                }

                metadata.AvailableData.Add(dt);
            }

            // Operation type names are collected without duplicates in first-seen order and
            // joined, so types A, B, A give "A + B". The harvest and cotton checks below search
            // this joined text case-insensitively.
            List<string>
                operationTypes =
                    new List<string>(logBlock.ConfigBlock.TaskRegion
                        .LogOperations.Count);
            foreach (ILogOperation lo in logBlock.ConfigBlock.TaskRegion
                .LogOperations) {
                if (!operationTypes.Contains(lo.Type.ToString())) {
                    operationTypes.Add(lo.Type.ToString());
                }
            }

            metadata.OperationType = string.Join(" + ", operationTypes.ToArray());

            // One meter list per log operation, kept in operation order.
            List<List<IMeter>> metersList =
                new List<List<IMeter>>(logBlock.ConfigBlock.TaskRegion
                    .LogOperations.Count);
            foreach (ILogOperation lo in logBlock.ConfigBlock.TaskRegion
                .LogOperations) {
                List<IMeter> metersInner =
                    new List<IMeter>(lo.Meters.Count);
                foreach (IMeter im in lo.Meters) {
                    metersInner.Add(im);
                }

                metersList.Add(metersInner);
            }

            if (metersList.Count > 1) {
                List<IEnumerable<int>>
                    CommonIds = metersList
                        .Select(x => x.Select(y => y.ID))
                        .ToList();

                for (int i = 1; i < CommonIds.Count; ++i) {
                    if (!CommonIds[0].SequenceEqual(CommonIds[i])) {
                        break;
                    }
                }
            }

            // Meters are merged across operations, keeping the first meter seen for each ID;
            // operations with meter IDs 1,2 and 2,3 give 1,2,3.
            metersAll = new List<IMeter>();
            foreach (List<IMeter> ml in metersList) {
                foreach (IMeter meter in ml) {
                    if (metersAll.Count(m => m.ID == meter.ID) == 0) {
                        metersAll.Add(meter);
                    }
                }
            }

            // Both numbers default to zero and stay zero unless a harvest yield meter below
            // supplies a value. When several meters qualify, the last one processed wins.
            calibrationNumber = 0;
            turnoutNumber = 0;

            // Only meters with rates add columns. For each such meter, its metered, measured,
            // control and target elements that exist each add a column tagged with the meter's ID
            // as SourceId, in that order.
            foreach (IMeter meter in metersAll) {
                if (meter.HasRates) {
                    if (meter.MeteredElement != null) {
                        DataType dt = new DataType {
                            SourceId = meter.ID,
                            Id = meter.MeteredElement
                                .Representation.DomainID,
                            Name = meter.MeteredElement.Representation
                                .Name,
                            ShortName = meter.MeteredElement
                                .Representation.DomainIDShort
                        };

                        if (meter.MeteredElement.IsVRColumn) {
                            dt.Units = meter.MeteredElement.VRColumn
                                .SourceUnitOfMeasure.Label;
                        }

                        metadata.AvailableData.Add(dt);
                    }

                    if (meter.MeasuredElement != null) {
                        DataType dt = new DataType {
                            SourceId = meter.ID,
                            Id = meter.MeasuredElement
                                .Representation.DomainID,
                            Name = meter.MeasuredElement.Representation
                                .Name,
                            ShortName = meter.MeasuredElement
                                .Representation.DomainIDShort
                        };

                        if (meter.MeasuredElement.IsVRColumn) {
                            dt.Units = meter.MeasuredElement.VRColumn
                                .SourceUnitOfMeasure.Label;

                            // Calibration is read only for a measured, VR-backed element in a
                            // harvest operation whose spatial column has a value and whose short
                            // name contains YIELD. Turnout additionally needs the operation type
                            // to mention cotton.
                            if (metadata.OperationType.ToUpperInvariant().Contains("HARVEST")) {
                                if (meter.MeasuredElement.VRSpatialColumn.Value !=
                                    null) {
                                    // A failure while reading calibration or turnout, including a
                                    // null short name, is reported to telemetry, and the column is
                                    // still added below.
                                    try {
                                        if (dt.ShortName.ToUpperInvariant()
                                                .Contains("YIELD")) {
                                            calibrationNumber = meter
                                                .MeasuredElement
                                                .Calibration;

                                            if (metadata.OperationType.ToUpperInvariant().Contains("COTTON")) {
                                                if (meter.MeasuredElement
                                                        .Turnout !=
                                                    null) {
                                                    VariableNumber turnout =
                                                        meter.MeasuredElement
                                                            .Turnout;

                                                    if (turnout != null) {
                                                        turnoutNumber =
                                                            turnout.SourceValue;
                                                    }
                                                }
                                            }
                                        }
                                    } catch (Exception e) {
                                        Telemetry.TrackException(e);
                                    }
                                }
                            }
                        }

                        metadata.AvailableData.Add(dt);
                    }

                    if (meter.ControlElement != null) {
                        DataType dt = new DataType {
                            SourceId = meter.ID,
                            Id = meter.ControlElement
                                .Representation.DomainID,
                            Name = meter.ControlElement.Representation
                                .Name,
                            ShortName = meter.ControlElement
                                .Representation.DomainIDShort
                        };

                        if (meter.ControlElement.IsVRColumn) {
                            dt.Units = meter.ControlElement.VRColumn
                                .SourceUnitOfMeasure.Label;
                        }

                        metadata.AvailableData.Add(dt);
                    }

                    if (meter.TargetElement != null) {
                        DataType dt = new DataType {
                            SourceId = meter.ID,
                            Id = meter.TargetElement
                                .Representation.DomainID,
                            Name = meter.TargetElement.Representation
                                .Name,
                            ShortName = meter.TargetElement
                                .Representation.DomainIDShort
                        };

                        if (meter.TargetElement.IsVRColumn) {
                            dt.Units = meter.TargetElement.VRColumn
                                .SourceUnitOfMeasure.Label;
                        }

                        metadata.AvailableData.Add(dt);
                    }
                }
            }

            // The Calibration and Turnout columns depend only on the operation type, so they
            // appear even when no calibration or turnout number was found.
            if (metadata.OperationType.ToUpperInvariant().Contains("HARVEST")) {
                metadata.AvailableData.Add(new DataType
                    { Id = "Calibration", Name = "Calibration", ShortName = "Calibration", Units = "" });

                if (metadata.OperationType.ToUpperInvariant().Contains("COTTON")) {
                    metadata.AvailableData.Add(new DataType
                        { Id = "Turnout", Name = "Turnout", ShortName = "Turnout", Units = "" });
                }
            }

            // The fixed descriptive columns always come last and in this order, after every
            // measured column.
            metadata.AvailableData.Add(new DataType
                { Id = "Brand", Name = "Brand", ShortName = "Brand", Units = "" });
            metadata.AvailableData.Add(new DataType {
                Id = "Variety", Name = "Variety", ShortName = "Variety", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "Machine", Name = "Machine", ShortName = "Machine", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "MachineModel", Name = "MachineModel", ShortName = "MachineModel", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "MachineType", Name = "MachineType", ShortName = "MachineType", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "MachineOperator", Name = "MachineOperator", ShortName = "MachineOperator", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "Implement", Name = "Implement", ShortName = "Implement", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "ImplementModel", Name = "ImplementModel", ShortName = "ImplementModel", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "ImplementType", Name = "ImplementType", ShortName = "ImplementType", Units = ""
            });
            metadata.AvailableData.Add(new DataType {
                Id = "Task", Name = "Task", ShortName = "Task", Units = ""
            });
            metadata.AvailableData.Add(new DataType
                { Id = "OperationType", Name = "OperationType", ShortName = "OperationType", Units = "" });

            return metadata;
        }

        /// <summary>
        /// Searches equipment configurations in order and returns the first navigation reference
        /// with a non-null type whose enumeration member has the given domainTag, or null when none
        /// matches.
        /// </summary>
        static INavigationReference getNavigationReference(ILogBlock logBlock,
            int domainTag) {
            foreach (IEquipmentConfiguration ec in logBlock.ConfigBlock
                .EquipmentConfigurations) {
                foreach (INavigationReference navRef in ec
                    .NavigationReferences) {
                    if (navRef.NavigationType != null &&
                        navRef.NavigationType.EnumerationMember.DomainTag ==
                        domainTag) {
                        return navRef;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first free name, starting with id itself and then appending a bracketed
        /// serial: with X and X[1] already present, X becomes X[2]. The caller adds the result to
        /// the map, so a later repeat counts on to X[3].
        /// </summary>
        static string getNextAvailableId(
            Dictionary<string, int> dataColumnIds,
            string id) {
            int serial = 0;
            string idTemp = id;

            while (dataColumnIds.ContainsKey(idTemp)) {
                serial++;
                idTemp = id + "[" + serial + "]";
            }

            return idTemp;
        }

        /// <summary>
        /// Worker thread entry point: runs the stream's spatial-layer processing with the given
        /// dynamics settings, and passes printStatus as the progress callback only in verbose mode.
        /// A state of any other type is ignored. Exceptions are reported to telemetry and
        /// swallowed, so the thread ends normally and the caller's Join returns.
        /// </summary>
        static void processor(object state) {
            if (state is ThreadParameters stateParam) {
                try {
                    if (stateParam.Verbose) {
                        stateParam.Stream.ProcessSpatialLayers(stateParam.Info,
                            printStatus);
                    } else {
                        stateParam.Stream.ProcessSpatialLayers(stateParam.Info);
                    }
                } catch (Exception e) {
                    Telemetry.TrackException(e);
                    // We just move on to the next thread
                }
            }
        }

        /// <summary>
        /// Prints the percentage to the console in the form "42% complete.".
        /// </summary>
        static void printStatus(int percentComplete) {
            Console.WriteLine($"{percentComplete}% complete.");
        }

        /// <summary>
        /// Returns the aliases found on the card at directoryInfo: flag-stream aliases first when
        /// readFlag is set, then every log stream alias. Only the setup stream is imported here;
        /// the flag and log streams are read for their aliases without being imported.
        /// </summary>
        [Obsolete("Use the new RCDImport tool instead")]
        public static List<string>
            ImportLogStreamAliasesFromRcd_Obsolete(DirectoryInfo directoryInfo,
                bool readFlag,
                ProgressChangedEventHandler progressCallback = null) {
            List<string> aliases = new List<string>();
            // The model is loaded outside any try block, so a failure here reaches the caller.
            RcdCardModel model = RcdHelpers.GetModelForPath(directoryInfo.FullName);

            model.SetupStream?.Import();

            if (readFlag) {
                foreach (IFieldFlagStream fh in model.FieldFlagStreams) {
                    aliases.Add(fh.Alias);
                }
            }

            IList<ILogStream> logStreams = model.LogStreams;

            int numLogStreams = logStreams.Count;
            int currentLogStreamIndex = 0;
            int percentComplete = 0;
            int previousPercentComplete = 0;

            foreach (ILogStream ls in logStreams) {
                aliases.Add(ls.Alias);

                currentLogStreamIndex += 1;
                // Integer arithmetic gives whole percents: with three streams the steps are 33, 66
                // and 100. With no log streams the loop never runs, so the division is never
                // reached.
                percentComplete = Convert.ToInt32(100 * currentLogStreamIndex / numLogStreams);
                // Progress is reported only when the whole-percent value rises, so more than 100
                // streams do not produce repeated reports of the same value.
                if (percentComplete > previousPercentComplete) {
                    progressCallback?.Report(percentComplete,
                        Translation.@_("Found data for {0}", ls.Alias));
                    previousPercentComplete = percentComplete;
                }
            }

            return aliases;
        }

        /// <summary>
        /// Imports flag positions and elevation rows from the card in directory, limited to the
        /// given aliases when that list is not null. Flag entries come first, one per flag session
        /// layer, followed by the elevation blocks of each chosen log stream. It returns null on
        /// cancellation; after an exception it returns the entries gathered so far.
        /// </summary>
        [Obsolete("Use the new RCDImport tool instead")]
        public static List<Tuple<LogMetadata, List<List<string>>>>
            ImportElevationsFromRcd_Obsolete(string directory,
                List<string> aliases = null,
                bool importFlags = true,
                CancellationToken cancellationToken = default,
                ProgressChangedEventHandler progressCallback = null) {
            // A missing directory is rejected before the try block, so this ArgumentException
            // reaches the caller instead of going to telemetry.
            if (!Directory.Exists(directory)) {
                throw new ArgumentException("directory");
            }

            List<Tuple<LogMetadata, List<List<string>>>> logs =
                new List<Tuple<LogMetadata, List<List<string>>>>();

            try {
                RcdCardModel model = RcdHelpers.GetModelForPath(directory);
                model.SetupStream?.Import();

                // Every flag stream is imported even when its alias is filtered out; the alias
                // filter only decides whether its layers are added.
                if (importFlags) {
                    foreach (IFieldFlagStream fh in model.FieldFlagStreams) {
                        fh.Import();
                        if (aliases == null || aliases.Contains(fh.Alias)) {
                            foreach (IFlagSessionLayer sl in fh
                                .FlagSessionLayers) {
                                // Each flag layer becomes its own entry with a single row: the
                                // West and South values of the layer's MBR and the flag name. Its
                                // metadata has Field set to "Flag" and every other field unset.
                                List<List<string>> shapeData =
                                    new List<List<string>>() {
                                        new List<string>() {
                                            sl.MBR.West.ToString(),
                                            sl.MBR.South.ToString(),
                                            sl.NamedFlag.Name
                                        }
                                    };

                                logs.Add(Tuple.Create(
                                    new LogMetadata() {
                                        Field = "Flag"
                                    }, shapeData));
                            }
                        }
                    }
                }

                IList<ILogStream> logStreams = model.LogStreams;

                // The progress denominator is the alias count when filtering, so aliases that
                // match no stream keep progress below 100. An empty alias list matches nothing, so
                // the division is never reached.
                int desiredLogStreams = aliases != null
                    ? aliases.Count
                    : logStreams.Count;
                int currentLogstream = 0;

                foreach (ILogStream ls in logStreams) {
                    if (aliases != null && !aliases.Contains(ls.Alias)) {
                        continue;
                    }

                    // Both filters and verbose output are off for every stream, and the yield and
                    // moisture delay overrides are fixed values passed on to spatial processing.
                    bool useStatusTransitionFilter = false;
                    bool useHarvestFilter = false;
                    bool verbose = false;

                    ls.Import();

                    EquipmentDynamicsInfo info = new EquipmentDynamicsInfo(
                        useStatusTransitionFilter,
                        useHarvestFilter) {
                        UseStatusTransitionFilter = useStatusTransitionFilter,
                        UseHarvestFilter = useHarvestFilter,
                        OverrideYieldDelay = 14,
                        OverrideMoistureDelay = 18
                    };

                    ThreadParameters parms = new ThreadParameters {
                        Verbose = verbose,
                        Stream = ls,
                        Info = info
                    };

                    // The worker thread is joined at once, so streams are processed one at a time
                    // and this method blocks until each finishes. Extraction below starts only
                    // after Join returns, whether processing finished or failed.
                    Thread t = new Thread(processor);
                    t.Start(parms);

                    t.Join();

                    // Extraction returns null when no block had positioned elevation shapes; such
                    // a stream adds nothing.
                    List<Tuple<LogMetadata, List<List<string>>>>
                        newLog = getElevationLogFromStream(ls);
                    if (newLog != null) {
                        logs.AddRange(newLog);
                    }

                    currentLogstream += 1;

                    // Progress is reported only once some entry exists; the second of four streams
                    // gives 100 * 2 / 4 = 50. The text uses the last entry in logs, which can be a
                    // flag entry or an earlier stream's block when this stream yielded nothing.
                    if (logs.Count > 0) {
                        LogMetadata metadata =
                            logs[logs.Count - 1].Item1;

                        progressCallback?.Report(Convert.ToInt32(100 *
                                                                 currentLogstream /
                                                                 desiredLogStreams),
                            "Retrieving data for " + metadata.Grower + "/" +
                            metadata.Farm + "/" + metadata.Field + " - " +
                            metadata.Task);
                    }

                    // Cancellation is checked only after a stream finishes, and it returns null,
                    // dropping every entry gathered so far.
                    if (cancellationToken.IsCancellationRequested) {
                        progressCallback?.Report(100, "Cancellation pending");
                        return null;
                    }
                }
            } catch (MessageBoxException e) {
                // A MessageBoxException is shown to the user, and the partial list is then
                // returned below.
                MessageBoxHelper.Show(e);
            } catch (Exception e) {
                // Any other failure goes to telemetry, and the entries gathered before it are
                // still returned.
                Telemetry.TrackException(e);
            }

            return logs;
        }
    }
}
