/*
 * Keeps user-wide preferences as XML in GlobalPropertiesInstance.xml under the global settings
 * path. Load returns the deserialized Settings, or null when the file is absent. Save writes the
 * current object back and then gives every user full access to the file. Each setter stores its
 * value through the base class's setValue. guidancePath groups the last guidance selection and is
 * serialized inside Settings.
 */
using CommonLib.HelperCode;
using GradeDesignProjectVariables;
using System;
using System.IO;
using System.Xml.Serialization;

namespace ControlGradeDesign.HelperCode
{
    [Serializable]
    public class Settings : NotifyPropertyChanged
    {
        public const string GLOBAL_SETTINGS_FILE_NAME = "GlobalPropertiesInstance.xml";

        public string LastSeenPctgdpPath
        {
            get => _lastSeenPctgdpPath;
            set => setValue(ref _lastSeenPctgdpPath, value);
        }

        /// <summary>
        /// Field initializers are the defaults whenever the XML lacks an element, because
        /// XmlSerializer builds the object with the parameterless constructor and then sets only
        /// the elements present.
        /// </summary>
        private string _lastSeenPctgdpPath = string.Empty;

        private bool _hasOptedIntoEarlyAccess;

        public bool HasOptedIntoEarlyAccess
        {
            get => _hasOptedIntoEarlyAccess;
            set => setValue(ref _hasOptedIntoEarlyAccess, value);
        }

        private bool _shouldAutoUpdate = true;

        public bool ShouldAutoUpdate
        {
            get => _shouldAutoUpdate;
            set => setValue(ref _shouldAutoUpdate, value);
        }

        private bool _skipJDConnectionPage = false;

        public bool SkipJDConnectionPage
        {
            get => _skipJDConnectionPage;
            set => setValue(ref _skipJDConnectionPage, value);
        }

        private guidancePath _lastGuidancePath = new guidancePath();

        public guidancePath LastGuidancePath
        {
            get => _lastGuidancePath;
            set => setValue(ref _lastGuidancePath, value);
        }

        private PrintVariables _printVariables = new PrintVariables();

        public PrintVariables PrintVariables
        {
            // A null from deserialization or assignment is swapped for a new PrintVariables on
            // first read, so this getter does not return null.
            get => _printVariables ?? (_printVariables = new PrintVariables());
            set => setValue(ref _printVariables, value);
        }

        private bool _satelliteImageryEnabled = true;

        public bool SatelliteImageryEnabled
        {
            get => _satelliteImageryEnabled;
            set => setValue(ref _satelliteImageryEnabled, value);
        }

        /// <summary>
        /// verifies whether settings exist, and returns them if they do.  Otherwise, returns null
        /// </summary>
        public static Settings Load()
        {
            // The directory comes from GlobalProperties and the file name is fixed, so every load
            // reads one shared file.
            string settingsFileName = Path.Combine(GlobalProperties.GlobalSettingsPath, Settings.GLOBAL_SETTINGS_FILE_NAME);

            if (File.Exists(settingsFileName))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                Settings settings = null;

                if (File.Exists(settingsFileName))
                {
                    using (StreamReader fs = new StreamReader(settingsFileName))
                    {
                        // A malformed file makes Deserialize throw InvalidOperationException,
                        // which reaches the caller. The as-cast yields null if the result is not a
                        // Settings.
                        settings = serializer.Deserialize(fs) as Settings;
                    }
                }

                return settings;
            }

            // A missing file is reported as null rather than as a default instance, so the caller
            // decides what to fall back to.
            return null;
        }

        /// <summary>
        /// saves settings into properties path
        /// </summary>
        internal void Save(string testingPathOverride = null)
        {
            // A non-null override replaces only the directory. The file name stays
            // GlobalPropertiesInstance.xml.
            string settingsFileName = Path.Combine(testingPathOverride ?? GlobalProperties.GlobalSettingsPath, Settings.GLOBAL_SETTINGS_FILE_NAME);

            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            // StreamWriter truncates any existing file, so each save replaces the whole document.
            using (TextWriter fs = new StreamWriter(settingsFileName))
            {
                serializer.Serialize(fs, this);
            }

            // Permissions are set only after the using block has closed the writer.
            FileHelpers.Permissions.SetFullAccessForAll(settingsFileName);
        }
    }

    public class guidancePath : NotifyPropertyChanged
    {
        public string Client
        {
            get => _client;
            set => setValue(ref _client, value);
        }

        public string Farm
        {
            get => _farm;
            set => setValue(ref _farm, value);
        }

        public string Field
        {
            get => _field;
            set => setValue(ref _field, value);
        }

        /// <summary>
        /// updateValues does not touch this field, so it keeps either the loaded value or its "AB
        /// Curve" default.
        /// </summary>
        [Obsolete("This property is obsolete as of T3D+ 2.1. Use GuideCurveType instead.")]
        public string CurveType
        {
            get => _curveType;
            set => setValue(ref _curveType, value);
        }

        public JdEicHelpers.CurveTypes GuideCurveType
        {
            get => _guideCurveType;
            set => setValue(ref _guideCurveType, value);
        }

        public JdEicHelpers.SystemType DisplayType
        {
            get => _displayType;
            set => setValue(ref _displayType, value);
        }

        public string Profile
        {
            get => _profile;
            set => setValue(ref _profile, value);
        }

        /// <summary>
        /// Writes the backing fields directly and bypasses setValue, so none of the per-property
        /// setter handling runs for these six changes.
        /// </summary>
        public void updateValues(string client, string farm, string field, JdEicHelpers.CurveTypes guideCurveType,
            JdEicHelpers.SystemType displayType, string profile)
        {
            this._client = client;
            this._farm = farm;
            this._field = field;
            this._guideCurveType = guideCurveType;
            this._displayType = displayType;
            this._profile = profile;
        }

        private string _client = "Default Client";
        private string _farm = "Default Farm";
        private string _field = "Default Field";

        private JdEicHelpers.CurveTypes _guideCurveType = JdEicHelpers.CurveTypes.AB;

        private JdEicHelpers.SystemType _displayType = JdEicHelpers.SystemType.GuideXD;

        private string _profile = "Default Field";

        private string _curveType = "AB Curve";
    }
}
