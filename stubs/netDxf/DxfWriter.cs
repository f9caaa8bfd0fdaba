// Part of the netDxf stand-in (netDxf package, not served): writes group code / value pairs of an
// ASCII DXF file.
using System.Globalization;
using System.IO;

namespace netDxf
{
    internal class DxfWriter
    {
        private readonly TextWriter _writer;

        public DxfWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void Pair(int code, string value)
        {
            _writer.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            _writer.WriteLine(value);
        }

        /// <summary>
        /// Starts an entity: its name, on layer "0".
        /// </summary>
        public void Start(string entityName)
        {
            Pair(0, entityName);
            Pair(8, "0");
        }

        /// <summary>
        /// A point as the codes code, code + 10 and code + 20 (e.g. 10, 20, 30).
        /// </summary>
        public void Vector(int code, Vector3 vector)
        {
            Pair(code, Number(vector.X));
            Pair(code + 10, Number(vector.Y));
            Pair(code + 20, Number(vector.Z));
        }

        public static string Number(double value)
        {
            return value.ToString("0.0###########", CultureInfo.InvariantCulture);
        }
    }
}
