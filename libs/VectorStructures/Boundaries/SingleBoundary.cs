using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace VectorStructures.Boundaries
{
    /// <summary>
    /// One region: an outer ring, stored unclosed, with optional holes. InnerRings stays null until
    /// a hole is added.
    /// </summary>
    public class SingleBoundary
    {
        public SingleBoundary()
        {
        }

        public SingleBoundary(List<Point> boundary)
        {
            Boundary = boundary;
        }

        public string BoundaryName { get; set; }

        /// <summary>
        /// The outer ring, in UTM metres.
        /// </summary>
        public List<Point> Boundary { get; set; }

        /// <summary>
        /// The holes; may be null.
        /// </summary>
        public List<List<Point>> InnerRings { get; set; }

        public int UtmZone { get; set; }

        /// <summary>
        /// "N" or "S"
        /// </summary>
        public string UtmNs { get; set; }

        /// <summary>
        /// Caller's own data; not saved.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public object Tag { get; set; }
    }
}
