using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JdEicHelpers
{
    /// <summary>
    /// To make it easier to use the Shapefile helpers
    /// </summary>
    [Serializable]
    public class LogMetadata
    {
        /// <summary>
        /// Grower name
        /// </summary>
        public string Grower { get; set; }

        /// <summary>
        /// Default farm name
        /// </summary>
        public string Farm { get; set; }

        /// <summary>
        /// Default Field Name
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Season Year
        /// </summary>
        public Int32 Season { get; set; }

        /// <summary>
        /// Crop Name
        /// </summary>
        public string Crop { get; set; }

        /// <summary>
        /// Variety Name
        /// </summary>
        public string Variety { get; set; }

        /// <summary>
        /// Brand
        /// </summary>
        public string Brand { get; set; }

        /// <summary>
        /// Machine Name
        /// </summary>
        public string Machine { get; set; }

        /// <summary>
        /// Machine Model
        /// </summary>
        public string MachineModel { get; set; }

        /// <summary>
        /// Machine Operator
        /// </summary>
        public string MachineOperator { get; set; }

        /// <summary>
        /// Machine Type
        /// </summary>
        public string MachineType { get; set; }

        /// <summary>
        /// Implement Name
        /// </summary>
        public string Implement { get; set; }

        /// <summary>
        /// Implement Model
        /// </summary>
        public string ImplementModel { get; set; }

        /// <summary>
        /// Implement Type
        /// </summary>
        public string ImplementType { get; set; }

        /// <summary>
        /// Task Name
        /// </summary>
        public string Task { get; set; }

        /// <summary>
        /// Operation Type
        /// </summary>
        public string OperationType { get; set; }

        /// <summary>
        /// Sample Interval
        /// </summary>
        public Double LoggingInterval { get; set; }

        /// <summary>
        /// Offset applied to the rcd data standard recording timestamp.
        /// If the UtcOffset is not set, the default value will be TimeSpan.Zero.
        /// </summary>
        public TimeSpan UtcOffset { get; set; }

        /// <summary>
        /// Data Fields Available for Recording
        /// </summary>
        public List<DataType> AvailableData { get; set; }

        /// <summary>
        /// Equipment Width
        /// </summary>
        public EquipmentWidth Width { get; set; }
    }

    /// <summary>
    /// Track available record data
    /// </summary>
    [Serializable]
    public class DataType
    {
        /// <summary>
        /// Data Source ID
        /// </summary>
        public int SourceId { get; set; }

        /// <summary>
        /// ID from ISO
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Shorter name for ShapeFile limits
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Long name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Units
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Short name
        /// </summary>
        public override string ToString()
        {
            // ToString returns only the short name, so any list or display that shows a DataType
            // shows ShortName and is null when ShortName is unset.
            var returnStr = ShortName;
            return returnStr;
        }
    }

    /// <summary>
    /// Equipment width class for converting to a serializable object
    /// </summary>
    [Serializable]
    public class EquipmentWidth
    {
        /// <summary>
        /// List of widths that make up the total width
        /// </summary>
        public List<EquipmentWidthSection> Sections { get; set; }

        /// <summary>
        /// Most used Unit of Width recorded
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Units
        {
            get
            {
                // With no sections there is no unit to pick, so an empty string is returned rather
                // than null.
                if (Sections == null || Sections.Count == 0)
                {
                    return "";
                }

                // The unit used by the most sections wins. On a tie, GroupBy keeps first-seen
                // order and the sort is stable, so the unit that appears first among the tied
                // groups is returned.
                return Sections.GroupBy(s => s.Units)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Width of the swath
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double Width
        {
            // Computed from Sections and marked XmlIgnore, so it is never written out and always
            // reflects the current list.
            get
            {
                // A missing or empty section list counts as zero width instead of throwing.
                if (Sections == null || Sections.Count == 0)
                {
                    return 0.0;
                }

                // Section widths are added as plain numbers whatever their Units, so mixed units
                // give a meaningless total; e.g. sections 3.0 and 6.0 give 9.0.
                return Sections.Sum(s => s.Width);
            }
        }
    }

    /// <summary>
    /// Equipment Width
    /// </summary>
    [Serializable]
    public class EquipmentWidthSection
    {
        /// <summary>
        /// _width
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// _lateralOffset
        /// </summary>
        public double LateralOffset { get; set; }

        /// <summary>
        /// _inlineOffset
        /// </summary>
        public double InlineOffset { get; set; }

        /// <summary>
        /// units
        /// </summary>
        public string Units { get; set; }
    }
}
