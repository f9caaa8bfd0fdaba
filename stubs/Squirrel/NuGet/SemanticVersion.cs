// Stands in for the NuGet.SemanticVersion bundled with Squirrel.Windows (not served): a release
// version, "major.minor.build[.revision][-special]", ordered with pre-releases before releases.
using System;

namespace NuGet
{
    public sealed class SemanticVersion : IComparable<SemanticVersion>
    {
        internal SemanticVersion(Version version, string specialVersion = null)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            SpecialVersion = specialVersion ?? string.Empty;
        }

        /// <summary>
        /// The numeric part.
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// The pre-release label after the dash; empty for a release.
        /// </summary>
        private string SpecialVersion { get; }

        internal static SemanticVersion Parse(string text)
        {
            if (!TryParse(text, out var version))
                throw new ArgumentException($"'{text}' is not a valid version.", nameof(text));
            return version;
        }

        internal static bool TryParse(string text, out SemanticVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();
            var dash = text.IndexOf('-');
            var numeric = dash < 0 ? text : text.Substring(0, dash);
            var special = dash < 0 ? string.Empty : text.Substring(dash + 1);
            if (!numeric.Contains('.'))
                numeric += ".0";
            if (!Version.TryParse(numeric, out var parsed))
                return false;
            version = new SemanticVersion(parsed, special);
            return true;
        }

        public int CompareTo(SemanticVersion other)
        {
            if (other is null)
                return 1;
            var result = normalise(Version).CompareTo(normalise(other.Version));
            if (result != 0)
                return result;
            // A release comes after any pre-release of the same number.
            if (SpecialVersion.Length == 0 && other.SpecialVersion.Length == 0)
                return 0;
            if (SpecialVersion.Length == 0)
                return 1;
            if (other.SpecialVersion.Length == 0)
                return -1;
            return string.Compare(SpecialVersion, other.SpecialVersion, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return SpecialVersion.Length == 0 ? Version.ToString() : Version + "-" + SpecialVersion;
        }

        /// <summary>
        /// 1.2 and 1.2.0.0 are the same version.
        /// </summary>
        private static Version normalise(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
