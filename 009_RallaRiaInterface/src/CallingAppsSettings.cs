using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRiaInterface
{
    /// <summary>
    /// The programs that call the RallaRia cloud and each one's app credentials and addresses.
    /// These are settings: they are read from CallingAppsSettings.json beside the program, e.g.
    /// { "TorvoRix": { "Key": "...", "Secret": "...", "Endpoint": "https://.../platform/" } };
    /// without that file every app has no keys.
    /// </summary>
    public static class CallingAppsSettings
    {
        public enum OurAppIds
        {
            TorvoRix
        }

        /// <summary>
        /// The entries of an app's JdKeys. Endpoint is the platform's base address, ending in "/".
        /// The three OAuth 1 addresses are used by the token-and-secret sign-in.
        /// </summary>
        public enum JDCredentialsIndex
        {
            Key,
            Secret,
            Endpoint,
            Product,
            RequestTokenUrl,
            AuthorizeUrl,
            AccessTokenUrl,
            /// <summary>
            /// The id of the app's contribution definition that uploaded map layers are filed under.
            /// </summary>
            ContributionDefinition
        }

        public class AppSettings
        {
            public Dictionary<JDCredentialsIndex, string> JdKeys { get; set; } = new Dictionary<JDCredentialsIndex, string>();
        }

        public static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "CallingAppsSettings.json");

        /// <summary>
        /// Name of the request header that asks the platform for a change signature (sent empty
        /// where a call asks for one); a setting ("ETagRequestHeader" in the file), none by default.
        /// </summary>
        public static string ETagRequestHeader { get; set; }

        public static Dictionary<OurAppIds, AppSettings> Apps { get; } = load();

        private static Dictionary<OurAppIds, AppSettings> load()
        {
            var apps = new Dictionary<OurAppIds, AppSettings>();
            foreach (OurAppIds id in Enum.GetValues(typeof(OurAppIds)))
                apps[id] = new AppSettings();
            if (!File.Exists(SettingsFile))
                return apps;

            var file = JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(File.ReadAllText(SettingsFile));
            foreach (var entry in file ?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>())
            {
                if (entry.Key == "ETagRequestHeader")
                    ETagRequestHeader = (string)entry.Value;
                else if (Enum.TryParse(entry.Key, out OurAppIds id))
                    apps[id].JdKeys = entry.Value.ToObject<Dictionary<JDCredentialsIndex, string>>() ?? new Dictionary<JDCredentialsIndex, string>();
            }
            return apps;
        }
    }
}
