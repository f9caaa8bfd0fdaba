using System;
using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Hands out names that are unique within one manager and no longer than a maximum length, for
    /// targets that limit names (e.g. a display's guidance lines).
    /// </summary>
    public class NameManager
    {
        private readonly int _maxLength;
        private readonly int _maxSerial;
        private readonly string _defaultName;
        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="maxLength">Longest name handed out.</param>
        /// <param name="maxSerial">Highest serial number appended to make a name unique.</param>
        /// <param name="defaultName">Used for a blank name.</param>
        public NameManager(int maxLength, int maxSerial, string defaultName)
        {
            _maxLength = maxLength;
            _maxSerial = maxSerial;
            _defaultName = defaultName;
        }

        /// <summary>
        /// The name cut to the maximum length; a name already handed out (case ignored) gets " 2",
        /// " 3", ... with the name cut short enough to keep the serial, e.g. "Path", "Path 2".
        /// </summary>
        public string GetUniqueOf(string name)
        {
            string baseName = string.IsNullOrWhiteSpace(name) ? _defaultName : name.Trim();
            string candidate = cut(baseName, _maxLength);
            for (int serial = 2; !_used.Add(candidate); serial++)
            {
                if (serial > _maxSerial)
                    throw new InvalidOperationException("No unique name is left for \"" + baseName + "\".");
                string suffix = " " + serial;
                candidate = cut(baseName, _maxLength - suffix.Length).TrimEnd() + suffix;
            }
            return candidate;
        }

        private static string cut(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, Math.Max(0, length));
        }
    }
}
