using System;
using System.Linq;
using System.IO;
using System.Globalization;

using System.Collections.Generic;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// A WorldFile represents the data in a worldfile, which includes transformation data that allows an image to be placed on a UTM grid
    /// https://en.wikipedia.org/wiki/World_file
    /// </summary>
    public class WorldFile
    {
        /// <summary>
        /// The keys are lowercase, so lookups must lowercase the extension first. The order of each
        /// array decides which world file wins when several exist.
        /// </summary>
        private static readonly Dictionary<string, string[]> KNOWNIMAGEEXTENSIONS = new() // A list of image extensions that have a correposnding world file extension
        {
            { ".tiff", new[] { ".tfw" } },
            { ".tif", new[] { ".tfw" } },
            { ".jpg", new[] { ".jgw", ".jpw" } },
            { ".jpeg", new[] { ".jgw", ".jpw" } },
            { ".png", new[] { ".pnw", ".pgw" } },
            { ".gif", new[] { ".gfw" } },
            { ".bmp", new[] { ".bpw" } },
        };

        public static WorldFile Load(string filename)
        {
            var worldFileLines = File.ReadAllLines(filename);
            return ParseWorldFile(worldFileLines);
        }

        public static WorldFile ParseWorldFile(string[] worldFileLines)
        {
            return new WorldFile()
            {
                XScale = parseValue(worldFileLines[0]),
                YRotation = parseValue(worldFileLines[1]),
                XRotation = parseValue(worldFileLines[2]),
                YScale = parseValue(worldFileLines[3]),
                XOrigin = parseValue(worldFileLines[4]),
                YOrigin = parseValue(worldFileLines[5])
            };
        }

        // World files hold invariant numbers; older snapshot exports wrote the user's culture, so
        // a value the invariant culture rejects (e.g. "0,5") is read in the current one.
        private static double parseValue(string line)
        {
            if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return value;
            return Convert.ToDouble(line, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The X scale factor; pixel size in the X direction in units of the ground reference
        /// </summary>
        public double XScale { get; private set; } // A

        /// <summary>
        /// The rotation about the Y axis.
        /// </summary>
        public double YRotation { get; private set; } // D

        /// <summary>
        /// The rotation about the X axis.
        /// </summary>
        public double XRotation { get; private set; } // B

        /// <summary>
        /// The Y scale factor; pixel size in the Y direction in units of the ground reference
        /// </summary>
        public double YScale { get; private set; } // E

        /// <summary>
        /// The X coordinate of the center of the upper left hand corner pixel in the image.
        /// </summary>
        public double XOrigin { get; private set; } // C

        /// <summary>
        /// The Y coordinate of the center of the upper left hand corner pixel in the image.
        /// </summary>
        public double YOrigin { get; private set; } // F

        /// <summary>
        /// Returns null for extensions not in the table. Otherwise it returns the paired extensions
        /// followed by .wld and .world, e.g. a.jpg gives a.jgw, a.jpw, a.wld, a.world.
        /// </summary>
        public static IEnumerable<string> GetWorldFilePathFromImagePath(string filename)
        {
            var extension = Path.GetExtension(filename).ToLowerInvariant();
            if (!KNOWNIMAGEEXTENSIONS.ContainsKey(extension))
                return null;
            return KNOWNIMAGEEXTENSIONS[extension].Concat(new[] { ".wld", ".world" })
                .Select(extensionForWorldFile => Path.ChangeExtension(filename, extensionForWorldFile));
        }

        /// <summary>
        /// Uses the same lowercase lookup, so true here means GetWorldFilePathFromImagePath won't
        /// return null.
        /// </summary>
        public static bool CanProcess(string filename)
        {
            var extension = Path.GetExtension(filename).ToLowerInvariant();
            return KNOWNIMAGEEXTENSIONS.ContainsKey(extension);
        }
    }
}
