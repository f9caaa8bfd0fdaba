// Stand-in for SharpKml.Base.Element (SharpKml package, not served): the base of every KML element;
// each element writes itself as KML through the Serializer.
using System.Globalization;
using System.Xml;

namespace SharpKml.Base
{
    public abstract class Element
    {
        internal const string KmlNamespace = "http://www.opengis.net/kml/2.2";
        internal const string AtomNamespace = "http://www.w3.org/2005/Atom";
        internal const string GxNamespace = "http://www.google.com/kml/ext/2.2";

        /// <summary>
        /// Writes this element, with its tag and content, to the writer.
        /// </summary>
        protected internal abstract void Write(XmlWriter writer);

        protected static void WriteValue(XmlWriter writer, string name, string value)
        {
            if (value != null)
                writer.WriteElementString(name, KmlNamespace, value);
        }

        protected static void WriteValue(XmlWriter writer, string name, double? value)
        {
            if (value.HasValue)
                writer.WriteElementString(name, KmlNamespace, FormatDouble(value.Value));
        }

        protected static void WriteValue(XmlWriter writer, string name, int? value)
        {
            if (value.HasValue)
                writer.WriteElementString(name, KmlNamespace, value.Value.ToString(CultureInfo.InvariantCulture));
        }

        protected static void WriteValue(XmlWriter writer, string name, bool? value, string ns = KmlNamespace)
        {
            if (value.HasValue)
                writer.WriteElementString(name, ns, value.Value ? "1" : "0");
        }

        internal static string FormatDouble(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
