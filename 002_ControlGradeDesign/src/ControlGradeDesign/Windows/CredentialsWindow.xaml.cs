/*
 * Keeps a license snapshot in a file under the global settings path, encrypted with a
 * machine-derived key, and offers a dialog for entering an unlock code. Static helpers load, save
 * and check that snapshot, so other code can call CredentialsAreValid, IsActiveDealerDemo or
 * CheckUnlockCodeOnline without opening the window. ShowDialogIfRequired opens the dialog modally
 * only when the stored snapshot fails the check. On load the dialog reads the file into the bound
 * Credentials and explains why the license can't be used. OK passes the snapshot to
 * UnlockCodeHelper, which saves through SaveCredentialsToDisk. Closing while the saved license is
 * still invalid asks whether to shut the application down.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using UnlockLib;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for CredentialsWindow.xaml
    /// </summary>
    public partial class CredentialsWindow : CommonWindows.HelperCode.WindowBase
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is set on Loaded or just before
        /// ShowDialog, cleared on Closed, and read by ShowDialogIfRequired to avoid stacking a
        /// second dialog.
        /// </summary>
        public static bool IsShowing { get; private set; } = false;

        #region XAML Bound
        /// <summary>
        /// A reference default in PropertyMetadata is one object shared by every window of this
        /// type that never sets its own. applyUnlock starts its busy scope on that object.
        /// </summary>
        public static readonly DependencyProperty BusyStatusProperty =
            DependencyProperty.Register("BusyStatus", typeof(BusyStatus), typeof(CredentialsWindow), new PropertyMetadata(new BusyStatus()));
        public BusyStatus BusyStatus
        {
            get { return (BusyStatus)GetValue(BusyStatusProperty); }
            set { SetValue(BusyStatusProperty, value); }
        }

        /// <summary>
        /// True while an unlock request is running. applyUnlock resets it in a finally block, so it
        /// also goes false when the unlock throws.
        /// </summary>
        public static readonly DependencyProperty SendingProperty =
            DependencyProperty.Register("Sending", typeof(bool), typeof(CredentialsWindow), new PropertyMetadata(false));
        public bool Sending
        {
            get { return (bool)GetValue(SendingProperty); }
            set { SetValue(SendingProperty, value); }
        }


        /// <summary>
        /// Null until Loaded fills it from disk. applyUnlock passes this same object to
        /// UnlockCodeHelper.
        /// </summary>
        public static readonly DependencyProperty CredentialsProperty =
            DependencyProperty.Register("Credentials", typeof(UnlockDetailsSnapshot), typeof(CredentialsWindow), new PropertyMetadata(null));
        public UnlockDetailsSnapshot Credentials
        {
            get { return (UnlockDetailsSnapshot)GetValue(CredentialsProperty); }
            set { SetValue(CredentialsProperty, value); }
        }

        #endregion


        /// <summary>
        /// Path of the encrypted snapshot. The same string instance is the lock object for loading
        /// and saving, so reads and writes in this process are serialized.
        /// </summary>
        private static readonly string UNLOCKFILELOCATION = Path.Combine(GlobalProperties.GlobalSettingsPath, "wpCred");

        public CredentialsWindow()
        {
            InitializeComponent();
            // The Loaded handler unsubscribes itself, so the disk load and the message setup run
            // once per window.
            this.Loaded += credentialsWindow_Loaded;
            this.Closing += credentialsWindow_Closing;
            this.Closed += credentialsWindow_Closed;
        }

        private void credentialsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IsShowing = true;
            this.Loaded -= credentialsWindow_Loaded;
            // Never null here: loadCredentialsFromDisk falls back to an empty snapshot when the
            // file is missing, decrypts to null, deserializes to null or throws.
            Credentials = loadCredentialsFromDisk();
            errorMessageTextBlock.Text = "";
            // if unlock code has expired
            if(Credentials.IsUsingExpiration == true && Credentials.IsAfterExpiry == true)
            {
                // The expiry message takes priority over the reapply message, and a dealer demo
                // gets a different first sentence.
                errorMessageTextBlock.Text = (Credentials.IsDealerDemo? _("Dealer demo has ended.") + " " + _("Contact SOLRORA for further assistance.")
                                : _("License has expired.") + " " + _("Contact SOLRORA for further assistance."));
            }

            //if they used to have a code, but now they don't
            else if(string.IsNullOrWhiteSpace(Credentials.UnlockCode) == false
                && Credentials.Domain == null)
                errorMessageTextBlock.Text = (_("Please reapply your license code.") + " " + _("Contact SOLRORA for further assistance."));

        }

        private void credentialsWindow_Closing(object sender, CancelEventArgs e)
        {
            // This re-reads the file instead of using Credentials, so the window closes silently
            // only when a license has actually been saved and passes the check.
            if (CredentialsAreValid() == false)
            {
                if (MessageBoxHelper.Show(this,_("SOLRORA Design Plus needs a license to work. Are you sure you want to close SOLRORA Design?")
                    + Environment.NewLine + _("(Please contact your dealer to get a license key or a demo.)"), _("Alert"),
                    MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
                {
                    // OK ends the whole application. Cancel sets e.Cancel and keeps the window
                    // open.
                    Application.Current.Shutdown();
                }
                else
                    e.Cancel = true;
            }
        }

        private void credentialsWindow_Closed(object sender, EventArgs e)
        {
            this.Closing -= credentialsWindow_Closing;
            this.Closed -= credentialsWindow_Closed;
            // Cleared only after the window has really closed, so a later ShowDialogIfRequired can
            // open a new dialog.
            IsShowing = false;
        }

        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            await applyUnlock();
        }
        
        private async Task applyUnlock()
        {
            var unlock = Credentials;
            // The busy scope is disposed at the end of the using block, including on the early
            // return for a blank code.
            using (BusyStatus.Start(_("Updating license details")))
            {
                // A blank code goes ahead only if the user answers Yes.
                if (string.IsNullOrWhiteSpace(unlock.UnlockCode)
                    && MessageBoxResult.Yes != MessageBoxHelper.Show(_("Are you sure you want to enter a blank unlock code?"), _("Blank unlock code"), MessageBoxButton.YesNo))
                    return;


                // Written inside the background lambda and read only after the await, which
                // finishes after the lambda has run.
                bool closeWeDidIt = false;
                try
                {
                    Sending = true;
                    string errorMessage = null;

                    await Task.Run(async () =>
                    {
                        // TryUnlockAsync gets the edited snapshot, a callback that saves to disk,
                        // and a freshly loaded copy of what is currently stored. A null or
                        // whitespace result is treated as success.
                        errorMessage = await UnlockCodeHelper.TryUnlockAsync(unlock, credential => SaveCredentialsToDisk(credential), loadCredentialsFromDisk(), isFromDevice: true);

                        if (string.IsNullOrWhiteSpace(errorMessage) == false)
                            CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(_("Issue unlocking.")
                               + Environment.NewLine + errorMessage, "Unlock error");
                        else
                            closeWeDidIt = true;

                    });

                    // After the await the method is back on the UI thread, so the text block can
                    // be set. On success a null message clears it.
                    errorMessageTextBlock.Text = errorMessage;
                }
                finally
                {
                    Sending = false;
                }
                // The window closes only after a successful unlock, and the Closing handler then
                // re-checks the saved file.
                if (closeWeDidIt)
                    Close();
            }
        }



        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }



        [Obsolete("Only used to deserialize old licenses")]
        [Serializable]
        public class UserSettings
        {
            public String UnlockCode { get; set; } = string.Empty;
            public UserSettings()
            { }
        }


        /// <summary>
        /// Reads the file under the lock, decrypts it and deserializes the JSON. On any exception
        /// it records telemetry, shows a blocking message box and returns an empty snapshot, so the
        /// static checks that call it can raise UI.
        /// </summary>
        public static UnlockDetailsSnapshot loadCredentialsFromDisk()
        {
            UnlockDetailsSnapshot unlock = new UnlockDetailsSnapshot();

            if (File.Exists(UNLOCKFILELOCATION))
            {
                try
                {
                    string encryptedSerializedString;
                    lock (UNLOCKFILELOCATION)
                    {
                        encryptedSerializedString = File.ReadAllText(UNLOCKFILELOCATION);
                    }

                    // Uses the same key, UnlockCodeHelper.CalculatedMachineId, that
                    // SaveCredentialsToDisk encrypts with.
                    var currentJson = CryptoHelpers.StringDecrypt(encryptedSerializedString, UnlockCodeHelper.CalculatedMachineId);
                    if (currentJson != null)
                        unlock = JsonConvert.DeserializeObject<UnlockDetailsSnapshot>(currentJson) ?? new UnlockDetailsSnapshot();
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex, isCommon: true);
                    MessageBox.Show("Error reading credentials. You can restart SOLRORA Design to try again and avoid having to re-authenticate. \nError message:" + ex.Message);
                }
            }
            return unlock;
        }

        /// <summary>
        /// Serializes to JSON, encrypts, overwrites the file under the lock, then gives full access
        /// to all users. Failures are tracked and shown without blocking but are not rethrown, so
        /// the caller can't tell that saving failed.
        /// </summary>
        public static void SaveCredentialsToDisk(UnlockDetailsSnapshot credentials)
        {
            try
            {
                string EncryptedString = CryptoHelpers.EncryptString(Newtonsoft.Json.JsonConvert.SerializeObject(credentials), UnlockCodeHelper.CalculatedMachineId);
                lock (UNLOCKFILELOCATION)
                {
                    File.WriteAllText(UNLOCKFILELOCATION, EncryptedString);
                    FileHelpers.Permissions.SetFullAccessForAll(UNLOCKFILELOCATION);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, isCommon: true);
                MessageBoxHelper.ShowNonblocking("Error saving credentials:  " + ex.Message);
            }
        }

        /// <summary>
        /// Compared against UtcNow in CheckUnlockCodeOnline. While it stays at MinValue the
        /// throttle never applies.
        /// </summary>
        public static DateTime lastClaimTime = DateTime.MinValue;

        /// <summary>
        /// Each call reads and decrypts the file again.
        /// </summary>
        public static bool CredentialsAreValid()
        {
            return CredentialsAreValid(loadCredentialsFromDisk());
        }
        public static bool CredentialsAreValid(UnlockDetailsSnapshot credentials)
        {
            // Forced demo mode overrides any stored license.
            if (HelperCode.Permissions.ForceDemoMode == true)
                return false;

            if (credentials.IsActive(GlobalProperties.ApplicationName) == false)
                return false;

            // Only snapshots that pass both checks reach SetTelemetry.
            credentials.SetTelemetry();
            return true;
        }


        /// <summary>
        /// Does nothing under forced dealer-demo mode. IsShowing is set before ShowDialog because
        /// Loaded hasn't run yet, and ShowDialog blocks until the window closes.
        /// </summary>
        internal void ShowDialogIfRequired()
        {
            if(HelperCode.Permissions.ForceDealerDemoMode == true)
                return;

            var unlock = loadCredentialsFromDisk();
            if (IsShowing == false && CredentialsAreValid(unlock) == false)
            {
                IsShowing = true;
                ShowDialog();
            }
        }

        private void visitSOLRORAWeb(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute is set so the URL opens through its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://solrora.com") { UseShellExecute = true });
        }

        /// <summary>
        /// Checks in order: forced dealer demo gives true, forced demo gives false, otherwise the
        /// snapshot must be a dealer demo and be active for the dealer product name. A null
        /// argument loads the snapshot from disk.
        /// </summary>
        public static bool IsActiveDealerDemo(UnlockDetailsSnapshot credentials = null)
        {
            if (HelperCode.Permissions.ForceDealerDemoMode == true)
                return true;

            if (HelperCode.Permissions.ForceDemoMode == true)
                return false;

            credentials = credentials ?? CredentialsWindow.loadCredentialsFromDisk();
            return (credentials.IsDealerDemo && credentials.IsActive(SolroraSoftwareNames.GradeDesign_Pro_Dealer)); 
        }

        /// <summary>
        /// Skips the online call and returns null when lastClaimTime is within the last 2.5 minutes
        /// and the license is active. For example, with a claim at 10:00:00 UTC, a check at
        /// 10:02:00 has a cutoff of 09:59:30 and is skipped, while a check at 10:03:00 has a cutoff
        /// of 10:00:30 and calls out. Callers that test with IsNullOrWhiteSpace read the null as
        /// success.
        /// </summary>
        public static async Task<string> CheckUnlockCodeOnline(UnlockDetailsSnapshot credentials)
        {
            // if we recently did this, don't spam it
            if (CredentialsWindow.lastClaimTime > DateTime.UtcNow.AddMinutes(-2.5)
                && credentials.IsActive(GlobalProperties.ApplicationName) == true)
                return null;

            // will save if code is different
            return await UnlockCodeHelper.TryUnlockAsync(credentials, credential => SaveCredentialsToDisk(credential), CredentialsWindow.loadCredentialsFromDisk(), isFromDevice: true);
        }
    }
}
