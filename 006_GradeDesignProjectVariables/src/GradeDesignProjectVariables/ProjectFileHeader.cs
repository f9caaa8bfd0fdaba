/*
 * Reads and writes the fixed 32768-byte header at the front of a project file. The header holds a
 * six-character marker, the version, the compression mode, and three 128-byte zero-padded UTF-8
 * strings, followed by zeros. WriteTo takes the grower, farm and field from GlobalProperties
 * rather than from the header's own properties. Read fills the properties in the same order and
 * returns false on a bad marker or any exception; the static ReadHeader overloads turn that
 * failure into null. Static SHA-256 helpers hash a stream or a buffer, and CheckHash treats the
 * last 32 bytes of a buffer as the hash of the bytes before them.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using CommonLib.HelperCode;

namespace GradeDesignProjectVariables
{
    public class ProjectFileHeader : INotifyPropertyChanged
    {
        /// <summary>
        /// Total bytes the header occupies. WriteTo pads with zeros to reach this length.
        /// </summary>
        public const int HEADER_LENGTH = 32768;
        public const int MAX_STRING_LENGTH = 128;
        public const int HASH_LENGTH = 32;

        /// <summary>
        /// Plain ASCII, so its six characters are six UTF-8 bytes. Read depends on that when it
        /// uses Length as a byte count.
        /// </summary>
        public static string FORMAT_STRING = "PCTGDP"; 

        public enum CompressionModes
        {
            None = 0,
            Zip = 1
        }

        private readonly ProjectVariables _projVars;
        private int _version = 100;
        private CompressionModes _compressionMode = CompressionModes.Zip;
        /// <summary>
        /// Shared by all string reads on this instance and grown to the largest maxLength
        /// requested.
        /// </summary>
        private byte[] _stringBuffer;
        /// <summary>
        /// Four-byte scratch space shared by readInt and readEnum.
        /// </summary>
        private readonly byte[] _intBuffer = new byte[4];
        private string _grower, _farm, _field;

        /// <summary>
        /// Used by ReadHeader, which fills every field through Read.
        /// </summary>
        public ProjectFileHeader() { }

        public ProjectFileHeader(ProjectVariables projVars)
        {
            this._projVars = projVars;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Version
        {
            get { return this._version; }
            set
            {
                if (this._version != value)
                {
                    this._version = value;
                    this.OnPropertyChanged("Version");
                }
            }
        }

        public CompressionModes CompressionMode
        {
            get { return this._compressionMode; }
            set
            {
                if (this._compressionMode != value)
                {
                    this._compressionMode = value;
                    this.OnPropertyChanged("CompressionMode");
                }
            }
        }

        public string Grower
        {
            get { return this._grower; }
            set
            {
                if (this._grower != value)
                {
                    this._grower = value;
                    this.OnPropertyChanged("Grower");
                }
            }
        }

        public string Farm
        {
            get { return this._farm; }
            set
            {
                if (this._farm != value)
                {
                    this._farm = value;
                    this.OnPropertyChanged("Farm");
                }
            }
        }

        public string Field
        {
            get { return this._field; }
            set
            {
                if (this._field != value)
                {
                    this._field = value;
                    this.OnPropertyChanged("Field");
                }
            }
        }

        /// <summary>
        /// Resulting layout, with offsets relative to the start: bytes 0–5 hold the marker, 6–9 the
        /// version, 10–13 the mode, 14–141 the grower, 142–269 the farm, 270–397 the field, and
        /// zeros fill the rest. Integers are written with BitConverter, which uses the machine's
        /// byte order.
        /// </summary>
        public void WriteTo(Stream stream)
        {
            this.write(stream, FORMAT_STRING);
            this.write(stream, this.Version);
            this.write(stream, (int)this.CompressionMode);
            GlobalProperties gp = GlobalProperties.Instance;
            // Overwrites this header's own values from the global settings. This raises
            // PropertyChanged for any value that differs.
            this.Grower = gp.LastGrower;
            this.Farm = gp.LastFarm;
            this.Field = gp.LastField;
            this.write(stream, this.Grower, MAX_STRING_LENGTH);
            this.write(stream, this.Farm, MAX_STRING_LENGTH);
            this.write(stream, this.Field, MAX_STRING_LENGTH);

            // Assumes the header starts at stream position 0: 32768 − 398 = 32370 padding bytes.
            // If the position is already at or past 32768, the count is zero or negative and
            // nothing is written.
            int count = HEADER_LENGTH - (int)stream.Position;
            this.writeNull(stream, count);
        }

        /// <summary>
        /// Reads from the current position and stops after the field string, at byte 398. It does
        /// not skip the zero padding, so the caller must seek to HEADER_LENGTH before reading the
        /// body.
        /// </summary>
        public bool Read(Stream stream)
        {
            try
            {
                //  first check that we have the correct format
                if(this.readString(stream, FORMAT_STRING.Length) != FORMAT_STRING)
                {
                    return false;
                }

                // Values already assigned stay assigned if a later step throws. For example, a bad
                // enum code leaves the new Version in place, yet the method returns false.
                this.Version = this.readInt(stream);
                this.CompressionMode = this.readEnum<CompressionModes>(stream);
                this.Grower = this.readString(stream, MAX_STRING_LENGTH);
                this.Farm = this.readString(stream, MAX_STRING_LENGTH);
                this.Field = this.readString(stream, MAX_STRING_LENGTH);

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// When maxLength is positive, the field always takes exactly maxLength bytes. When
        /// maxLength is 0, as for the marker, the bytes are written as is, with no limit and no
        /// padding.
        /// </summary>
        private void write(Stream stream, String value, int maxLength = 0)
        {
            if (string.IsNullOrEmpty(value))
            {
                // A null or empty value still fills its whole fixed slot with zeros, so later
                // fields keep their offsets.
                if (maxLength > 0)
                {
                    this.writeNull(stream, maxLength);
                }
                return;
            }

            if (maxLength > 0)
            {
                // Removes one character at a time until the UTF-8 size fits. A 130-character ASCII
                // name is cut to 128 characters, and a name with multi-byte characters loses whole
                // characters.
                while (Encoding.UTF8.GetByteCount(value) > maxLength)
                {
                    value = value.Substring(0, value.Length - 1);
                }
            }

            var data = Encoding.UTF8.GetBytes(value);
            stream.Write(data, 0, data.Length);
            if (maxLength > 0)
            {
                // Pads the rest of the slot: a 10-byte name gets 118 zeros.
                this.writeNull(stream, maxLength - data.Length);
            }
        }

        private void write(Stream stream, int value)
        {
            var data = BitConverter.GetBytes(value);
            stream.Write(data, 0, data.Length);
        }

        private void writeNull(Stream stream, int count)
        {
            while (count > 0)
            {
                stream.WriteByte(0);
                count--;
            }
        }

        private String readString(Stream stream, int maxLength)
        {
            if(this._stringBuffer == null || this._stringBuffer.Length < maxLength)
            {
                this._stringBuffer = new byte[maxLength];
            }
            // Read may return fewer bytes than requested. Only the bytes actually read are
            // decoded, and trailing zero padding is trimmed off.
            int length = stream.Read(this._stringBuffer, 0, maxLength);
            return Encoding.UTF8.GetString(this._stringBuffer, 0, length).TrimEnd('\0');
        }

        private int readInt(Stream stream)
        {
            // A short read throws here, and Read catches it and returns false.
            if(stream.Read(this._intBuffer, 0, 4) != 4)
            {
                throw new Exception("No data");
            }
            return BitConverter.ToInt32(this._intBuffer, 0);
        }

        private T readEnum<T>(Stream stream)
        {
            if(stream.Read(this._intBuffer, 0, 4) != 4)
            {
                throw new Exception("No data");
            }
            var value = BitConverter.ToInt32(this._intBuffer, 0);
            // Rejects codes with no matching member, such as 2 for CompressionModes.
            if(!Enum.IsDefined(typeof(T), value))
            {
                throw new Exception("Bad enum code");
            }
            return (T)Enum.ToObject(typeof(T), value);
        }

        /// <summary>
        /// Returns null rather than a partly filled header when the marker or any field fails to
        /// read.
        /// </summary>
        public static ProjectFileHeader ReadHeader(Stream stream)
        {
            var projFileHdr = new ProjectFileHeader();
            if(projFileHdr.Read(stream))
            {
                return projFileHdr;
            }
            return null;
        }

        public static ProjectFileHeader ReadHeader(string filename)
        {
            // FileShare.Read lets other readers keep the file open while the header is read.
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ReadHeader(stream);
            }
        }

        /// <summary>
        /// Hashes from the current position to the end, then restores the position, so the stream
        /// must be seekable.
        /// </summary>
        public static byte[] CalculateHash(Stream stream)
        {
            using (var hasher = SHA256.Create())
            {
                long position = stream.Position;
                byte[] result = hasher.ComputeHash(stream);
                stream.Position = position;
                return result;
            }
        }

        public static byte[] CalculateHash(byte[] data, int length)
        {
            using (var hasher = SHA256.Create())
            {
                // Hashes only the first length bytes of data.
                return hasher.ComputeHash(data, 0, length);
            }
        }

        public static bool CheckHash(byte[] data)
        {
            if (data.Length < HASH_LENGTH)
            {
                return false;
            }
            // For a 100-byte array, the hash of bytes 0–67 is compared with bytes 68–99. An array
            // of exactly 32 bytes is checked against the hash of empty content.
            int length = data.Length - HASH_LENGTH;
            byte[] hash = CalculateHash(data, length);
            for (int i = 0; i < HASH_LENGTH; i++)
            {
                if(hash[i] != data[i + length])
                {
                    return false;
                }
            }
            return true;
        }

        protected virtual void OnPropertyChanged(string propName)
        {
            // Copies the handler first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                var args = new PropertyChangedEventArgs(propName);
                handler(this, args);
            }
        }
    }
}
