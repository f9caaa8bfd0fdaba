// Stand-in for SharpKml.Base.Serializer (SharpKml package, not served): writes an element tree as KML text.
using System.IO;
using System.Text;
using System.Xml;

namespace SharpKml.Base
{
    public class Serializer
    {
        /// <summary>
        /// The KML text made by the last call to Serialize.
        /// </summary>
        public string Xml { get; private set; }

        public void Serialize(Element root)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true,
                Encoding = Encoding.UTF8,
            };
            var stringWriter = new StringWriter();
            using (var writer = XmlWriter.Create(stringWriter, settings))
            {
                root.Write(writer);
            }
            Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + stringWriter.ToString();
        }
    }
}
