// Stands in for Squirrel.Windows' ReleaseEntry (the package is not served): one line of a RELEASES
// file, "SHA1 filename size", where the file name is "<name>-<version>[-full|-delta].nupkg".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
    public class ReleaseEntry
    {
        private static readonly Regex _fileNamePattern = new Regex(
            @"^.+?-(?<version>\d+(\.\d+){0,3}(-(?!full\.nupkg$|delta\.nupkg$)[0-9A-Za-z\.]+)?)(?<kind>-full|-delta)?\.nupkg$",
            RegexOptions.IgnoreCase);

        private ReleaseEntry(string sha1, string filename, long filesize, SemanticVersion version, bool isDelta)
        {
            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            Version = version;
            IsDelta = isDelta;
        }

        internal string SHA1 { get; }
        internal string Filename { get; }
        internal long Filesize { get; }
        public SemanticVersion Version { get; }
        internal bool IsDelta { get; }

        /// <summary>
        /// Reads one RELEASES line.
        /// </summary>
        private static ReleaseEntry ParseReleaseEntry(string line)
        {
            var parts = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Any first field is taken as the SHA1 in this stub, while Squirrel.Windows matches
            // each line against a pattern that needs a 40-hex-digit SHA1 first.
            if (parts.Length != 3)
                throw new FormatException($"A RELEASES line must hold a SHA1, a file name and a size: '{line}'.");
            var match = _fileNamePattern.Match(parts[1]);
            if (!match.Success)
                throw new FormatException($"'{parts[1]}' is not a release package name.");
            return new ReleaseEntry(parts[0], parts[1], long.Parse(parts[2], CultureInfo.InvariantCulture),
                SemanticVersion.Parse(match.Groups["version"].Value), string.Equals(match.Groups["kind"].Value, "-delta", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a RELEASES file's text; blank lines and lines starting with # are skipped.
        /// </summary>
        internal static List<ReleaseEntry> ParseReleaseFile(string fileContents)
        {
            var entries = new List<ReleaseEntry>();
            foreach (var line in (fileContents ?? string.Empty).Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;
                entries.Add(ParseReleaseEntry(trimmed));
            }
            return entries;
        }
    }
}
