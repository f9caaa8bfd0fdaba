/*
 * Converts objects to and from XML text with `XmlSerializer`. Output is UTF-8 without a byte-order
 * mark, so the returned string starts with the XML declaration rather than a BOM character.
 * `CanDeserialize` lets callers test whether some XML text fits a type before calling
 * `Deserialize`, which throws when the text does not fit.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RallaRia.Core.Messaging
{
    public class MessageSerializer : IMessageSerializer
    {
        public string Serialize<T>(T message)
        {
            // Passing `false` suppresses the BOM. Without it, decoding the bytes back to a string
            // would put an invisible U+FEFF character in front of the XML.
            var encoding = new UTF8Encoding(false);
            using (var ms = new MemoryStream())
            {
                WriteObjectToStream(ms, message, encoding);
                return encoding.GetString(ms.ToArray());
            }
        }

        public T Deserialize<T>(string text)
        {
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(XmlReader.Create(new StringReader(text)));
        }

        private static void WriteObjectToStream<T>(Stream fileStream, T objectToWrite, Encoding encoding)
        {
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlWriterSettings() { Encoding = encoding };
            serializer.Serialize(XmlWriter.Create(fileStream, settings), objectToWrite);
        }

        /// <summary>
        /// Returns whether the XML's root element matches what `XmlSerializer` expects for `T`.
        /// Malformed text that raises `XmlException` while being read yields `false` instead of an
        /// exception.
        /// </summary>
        public bool CanDeserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            try
            {
                using (var stringReader = new StringReader(xml))
                {
                    var xmlReader = XmlReader.Create(stringReader);
                    return serializer.CanDeserialize(xmlReader);
                }
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
