using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.Models;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CtrlGradeDesign.Windows.Import.ImportSubcontrols
{
    /// <summary>
    /// Interaction logic for ESRI_ASCII_Import_Options_Design.xaml
    /// </summary>
    public partial class ESRI_ASCII_Import_Options_Design : UserControl, ICacheable
    {
        /// <summary>
        /// Resolves to null when the DataContext is not an ESRI_ASCII_Import, so callers below
        /// assume the import is already attached.
        /// </summary>
        ESRI_ASCII_Import _import => this.DataContext as ESRI_ASCII_Import;
        public static readonly DependencyProperty UTMZoneLockedProperty = DependencyProperty.Register("UTMUnset", typeof(bool), typeof(ESRI_ASCII_Import_Options_Design));

		public static readonly DependencyProperty UTMNSProperty =
			DependencyProperty.Register("UTMNS", typeof(string), typeof(ESRI_ASCII_Import_Options_Design),
				new PropertyMetadata(utm_changed));

		public static readonly DependencyProperty UTMZoneProperty =
			DependencyProperty.Register("UTMZone", typeof(int), typeof(ESRI_ASCII_Import_Options_Design),
				new PropertyMetadata(utm_changed));

		/// <summary>
		/// True when the loaded file carries no UTM zone; refreshed each time the panel's
		/// visibility changes.
		/// </summary>
		public bool UTMUnset { get => (bool)GetValue(UTMZoneLockedProperty); set => SetValue(UTMZoneLockedProperty, value);}

        [Cache("N")]
        public string UTMNS { get => (string)GetValue(UTMNSProperty); set => SetValue(UTMNSProperty, value); }

        [Cache(14)]
        public int UTMZone { get => (int)GetValue(UTMZoneProperty); set => SetValue(UTMZoneProperty, value); }

        /// <summary>
        /// Sets values on import - the ui doesn't do this to avoid pushing logic into view
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void utm_changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            // Zone and hemisphere share this callback, so it fires as each half changes.
            var ei = (ESRI_ASCII_Import_Options_Design)d;
            // Pushes to the import only once the zone is valid and a hemisphere is set.
            if (UTMManager.IsUtmZone(ei.UTMZone) && ei.UTMNS != null)
                {
                ei._import.UtmManager.SetUtmZone(ei.UTMZone, ei.UTMNS);
                }
            }
        public ESRI_ASCII_Import_Options_Design()
        {
            InitializeComponent();

			

			this.IsVisibleChanged += eSRI_ASCII_Import_Options_Design_IsVisibleChanged;
		}

		private void eSRI_ASCII_Import_Options_Design_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
            this.UTMUnset = !_import.UtmManager.IsUTMZoneSet();

            if (UTMUnset)
            {
                //when we first goto the import window for a particular file type ESRI ASCII import in this case we get a null object in the constructor of this class so we cant set the values based on the cache. We get to wait for the user to load the file then when the window either appears (IsVisibleChanged) or when they change the file and we find that the utm is not set 
                //on that file we then set back to the cached values. This will not be needed if files are ASC with UTM set in the worldfile or projection file.
                CacheUtil.RestoreFromCache(this);
            }
            else
            {
                // The hemisphere must be N or S in either case; any other text counts as invalid
                // and the file's values replace it.
                var hasValidUtm = UTMManager.IsUtmZone(UTMZone) && (UTMNS.ToUpperInvariant() == "N" || UTMNS.ToUpperInvariant() == "S");

                // NewValue is the new visibility, so this is true when the panel is being hidden;
                // the user's values are cached only then.
                bool newLoaded = (e.NewValue is bool ? !(bool)e.NewValue : false);
                

                //if the values are valid then we want to overwrite the file values and then we save the new values to cache
                if (hasValidUtm) {
                    if (newLoaded)
                        CacheUtil.CacheValues(this);
                }
                //if the values are not valid then we want to take the values from the file
                else
                {
                    UTMZone = _import.UtmManager.UTMZone;
                    // Falls back to north when the file gives no hemisphere.
                    UTMNS = _import.UtmManager.UTMNS ?? "N";
                }
            }
        }

		private void utmMap_Click(object sender, RoutedEventArgs e)
		{
			Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()) { UseShellExecute = true });
		}
	}
}
