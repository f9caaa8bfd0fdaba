using ControlGradeDesign.Windows;
using CommonLib.HelperCode;
using System.Xml.Serialization;

namespace ControlGradeDesign.HelperCode
{
    public class Permissions : NotifyPropertyChanged
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and a constructor with only
        /// optional parameters does not count. This one starts in dealer demo mode.
        /// </summary>
        public Permissions() : this(true)
        {
        }

        private Permission _satelliteImageryEnabled = Permission.Granted;
        private Permission _layerDeleter = Permission.Granted;
        /// <summary>
        /// SetFor always sets this to Granted, so this initial value is overwritten during
        /// construction.
        /// </summary>
        private Permission _ultimate2022v1 = Permission.ClosedForServiceOrMaintenance;
        private Permission _canImport = Permission.Granted;
        private Permission _canExport  = Permission.Granted;
        private Permission _isVersionManagerEnabled = Permission.Demonstration;

        /// <summary>
        /// Property setters run after SetFor, so field initializers apply first and values read by
        /// a deserializer override what SetFor chose.
        /// </summary>
        public Permissions(bool dealerDemoMode = true)
        {
            SetFor(dealerDemoMode);
        }

        /// <summary>
        /// SatelliteImageryEnabled and CanExport are not touched here and keep their current
        /// values.
        /// </summary>
        public void SetFor(bool dealerDemoMode)
        {
            if (!dealerDemoMode)
            {
                // This runs only when leaving demo mode.
                ClockWatch.ResetError();
            }

            // Design
            Ultimate2022v1 = Permission.Granted;

            // ImportExport
            CanImport = dealerDemoMode ? Permission.Demonstration : Permission.Granted;

            // Layers
            LayerDeleter = dealerDemoMode ? Permission.Demonstration : Permission.Granted;

            // Tools
            IsVersionManagerEnabled = dealerDemoMode ? Permission.Demonstration : Permission.Granted;
        }

        // Layers
        public Permission LayerDeleter
        {
            get => _layerDeleter;
            set => setValue(ref _layerDeleter, value);
        }
        // Design
        public Permission Ultimate2022v1
        {
            get => _ultimate2022v1;
            set => setValue(ref _ultimate2022v1, value);
        }

        public Permission SatelliteImageryEnabled
        {
            get => _satelliteImageryEnabled;
            set => setValue(ref _satelliteImageryEnabled, value);
        }
        // Files
        public Permission CanImport
        {
            get => _canImport;
            set => setValue(ref _canImport, value);
        }
        public Permission CanExport
        {
            get => _canExport;
            set => setValue(ref _canExport, value);
        }

        // Tools
        public Permission IsVersionManagerEnabled
        {
            get => _isVersionManagerEnabled;
            set => setValue(ref _isVersionManagerEnabled, value);
        }

        // Design Computed
        [XmlIgnore]
        public bool CanDesignSurface => true;
        // DrainageDesigns
        [XmlIgnore]
        public bool CanDesignDrainage => true;
        // Files computed
        [XmlIgnore]
        public bool CanExportGuidanceLines => CanExport == Permission.Granted;

        /// <summary>
        /// Put permissions into "demo mode" so things can be shown as if in a dealership demo room.
        /// </summary>
        public static bool ForceDemoMode { get; set; } = false;

        /// <summary>
        /// Put permissions into "dealer demo mode" so permissions are available for
        /// demo purposes but not to actually use the tool in production.  Dealer
        /// credentials are still required to enter the program.
        /// </summary>
        public static bool ForceDealerDemoMode
        {
            get
            {
                // Credentials are checked on every read, so setting true has no effect until
                // CredentialsWindow reports them valid.
                return _forceDealerDemoMode && CredentialsWindow.CredentialsAreValid();
            }
            set
            {
                _forceDealerDemoMode = value;
            }
        }

        static bool _forceDealerDemoMode;
    }
}
