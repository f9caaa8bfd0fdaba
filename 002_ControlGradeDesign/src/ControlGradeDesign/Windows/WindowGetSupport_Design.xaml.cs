/*
 * Shows whether the remote-support tool is online and what its ID is, and can download and install
 * the tool. A thread-pool timer fires right away and then every second. Each tick stops the timer,
 * queries the status through AnydeskHelpers, pushes the results to the UI through
 * DispatcherHelper.RunOnUI, and re-arms the timer. The timer object is also the lock that guards
 * _isDisposed and is shared with the Closed handler that disposes it. installProgram pauses the
 * timer while it downloads, and setNotification shows a message that clears itself after a delay.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NGettext.Wpf;
using CommonWindows;
using CommonWindows.Windows;
using CommonWindows.HelperCode;
using System.Threading;
using System.Threading.Tasks;
using Ookii.Dialogs.Wpf;
using System.IO.Compression;
using System.Windows.Interop;
using CommonLib.HelperCode;
using CommonLib;
using CommonLib.Models;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Documents;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowGetSupport_Design.xaml
    /// </summary>
    public partial class WindowGetSupport_Design : WindowBase
    {
        public WindowGetSupport_Design()
        {
            InitializeComponent();

            // initial start off with fast updates
            _updateStatusTimer = new System.Threading.Timer((s) =>
            {
                // Stopping the timer at the start of a tick keeps a slow status query from
                // overlapping the next tick.
                lock (_updateStatusTimer)
                {
                    if (_isDisposed)
                        return;
                    _updateStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                try
                {
                    // Runs on a thread-pool thread. updateStatusOnUI reaches the UI only through
                    // RunOnUI.
                    updateStatusOnUI();
                }
                catch (Exception ex)
                {
                    // setNotification isn't awaited; it returns at its first await, and the text
                    // clears later.
                    setNotification(_("Error querying AnyDesk ID. Is it running as admin?") + Environment.NewLine + ex.Message);
                    Telemetry.TrackException(ex, ex is System.ComponentModel.Win32Exception);
                }
                finally
                {
                    // then stop quick updates and only update per time period.
                    lock (_updateStatusTimer)
                    {
                        // Re-arming with the period as the due time puts the next tick one second
                        // after this one finished, not after it started.
                        if (_isDisposed == false)
                            _updateStatusTimer.Change(_updateStatusTimerPeriod, _updateStatusTimerPeriod);
                    }
                }
            }, null, Timeout.InfiniteTimeSpan, _updateStatusTimerPeriod);
            // The timer was created with an infinite due time, so the callback, which locks on
            // _updateStatusTimer, can't fire before the field is assigned. Only then is it started
            // immediately.
            _updateStatusTimer.Change(TimeSpan.Zero, _updateStatusTimerPeriod);

            // Set the flag and dispose the timer under the same lock. A callback already running
            // reads _isDisposed under that lock, so the flag keeps it from re-arming a disposed timer.
            Closed += (s, e) =>
            {
                lock (_updateStatusTimer)
                {
                    _isDisposed = true;
                    _updateStatusTimer.Dispose();
                }
            };
        }

        #region Variables

        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(WindowGetSupport_Design), new PropertyMetadata(new BusyStatus()));
        public BusyStatus BusyIndicationStatus
        {
            get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
            set { SetValue(BusyIndicationStatusProperty, value); }
        }

        public static readonly DependencyProperty AnyDeskIdProperty =
            DependencyProperty.Register("AnyDeskId", typeof(string), typeof(WindowGetSupport_Design), new PropertyMetadata(""));
        public string AnyDeskId
        {
            get { return (string)GetValue(AnyDeskIdProperty); }
            set { SetValue(AnyDeskIdProperty, value); }
        }

        /// <summary>
        /// Set as the ID while the tool is offline, and compared against to detect that no ID has
        /// been fetched yet.
        /// </summary>
        const string DEFAULT_ANYDESK_ID_HINT = "";
        private TimeSpan _updateStatusTimerPeriod = TimeSpan.FromSeconds(1);
        private readonly System.Threading.Timer _updateStatusTimer;
        private bool _isDisposed = false;
        #endregion

        #region Buttons

        /// <summary>
        /// Queries the status on the calling thread, updates the controls on the UI thread, and
        /// reads back the current AnyDeskId. If the tool is online but the ID still equals the
        /// hint, it fetches the ID and stores it.
        /// </summary>
        private bool updateStatusOnUI()
        {
            var (isOnline, message) = AnydeskHelpers.GetAnyDeskOnlineStatus();

            var anyDeskId = CommonLib.HelperCode.DispatcherHelper.RunOnUI(() =>
            { 
                onlineStatusTextBox.Text = message;
                onlineStatusTextBox.Foreground = isOnline ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                // The setup button is visible only while the tool is offline.
                setupButton.Visibility = isOnline ? Visibility.Collapsed : Visibility.Visible;

                if (isOnline == false)
                    AnyDeskId = DEFAULT_ANYDESK_ID_HINT;
                return AnyDeskId;
            });
            
            // rare case when it comes back online & has no id yet.
            if (isOnline == true && anyDeskId == DEFAULT_ANYDESK_ID_HINT)
            {
                // Fetched outside RunOnUI so the query doesn't block the UI thread.
                var newId = AnydeskHelpers.GetAnyDeskID();
                CommonLib.HelperCode.DispatcherHelper.RunOnUI(() =>
                {
                    // The error text differs from the hint, so later ticks don't retry until the
                    // tool goes offline and the ID is reset.
                    var newAnyDesk = newId ?? _("Error getting ID. Please restart.");

                    AnyDeskId = newAnyDesk;
                    return newAnyDesk;
                });
            }

            return isOnline;
        }

        private async void installProgram(object sender, RoutedEventArgs e)
        {
            try
            {
                using (BusyIndicationStatus.Start(_("Downloading support package (~4MB)"), true, TimeSpan.Zero))
                {
                    this._updateStatusTimer.Change(Timeout.Infinite, Timeout.Infinite); // don't update online data while downloading & installing.
                    // Download progress is reported through the busy status's progress handler.
                    await AnydeskHelpers.DownloadAndInstall(BusyIndicationStatus.ProgressChangedEventHandler);
                    BusyIndicationStatus.BusyIndicatorText = _("Finishing up");
                    // Skips restarting the timer if the window closed during the download.
                    if (_isDisposed == false)
                        this._updateStatusTimer.Change(TimeSpan.Zero, _updateStatusTimerPeriod); // back we go.
                }
            }
            catch (System.ComponentModel.Win32Exception w32ex) when (w32ex.NativeErrorCode == 1223)
            {
                // command cancelled. Don't do anything
            }
            catch (ExceptionTelemetryIgnored ex)
            {
                // Shows this exception type without recording telemetry, unlike the general
                // handler below.
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(ex.Message);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(_("There was an error setting up the remote support. Please try again.") + Environment.NewLine
                    + _("Error message: ") + ex.Message);
            }
        }

        private void copyToClipboard(object sender, RoutedEventArgs e)
        {
            // Copies whatever the ID field holds, which may be the empty hint or the error text.
            Clipboard.SetText(AnyDeskId);
            setNotification(_("Copied to clipboard"));
        }

        async private Task setNotification(string text, TimeSpan? expireAfter = null)
        {
            try
            {
                CommonLib.HelperCode.DispatcherHelper.RunOnUI(() => textboxNotification.Text = text);
                // The delay defaults to 30 seconds. ContinueWith clears the text once the delay
                // task ends.
                await Task.Run(() => Task.Delay(expireAfter ?? TimeSpan.FromSeconds(30))).
                    ContinueWith(s => CommonLib.HelperCode.DispatcherHelper.RunOnUI(() => textboxNotification.Text = "")); // clear notification
            }
            catch { } // may be disposed/closed.
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            // Closing fires the Closed handler, which disposes the timer.
            Close();
        }
        #endregion

    }
}
