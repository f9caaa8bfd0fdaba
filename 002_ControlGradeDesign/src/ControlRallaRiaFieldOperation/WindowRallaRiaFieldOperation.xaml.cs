/*
 * Hosts a WPF dialog that signs the user in to the RallaRia operations service through an embedded
 * WebView2 browser and then lets them browse, import or upload data. Sign-in runs in getJDAuth2:
 * the browser opens the authorization page, a process-wide HttpListener catches the redirect, and
 * the returned code is exchanged for a token held by JdApi. Changes to the shared Data object
 * trigger JDApiHelper calls that load organizations, fields and tasks in sequence. Import and
 * upload buttons and the debounced search boxes all work on Data, while imported images and points
 * collect in public lists the caller reads after the dialog closes.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows.HelperCode;
using GeoImageLib.GeoImages;
using ImportExportLib.JDAdaptHelpers.APIModels;
using ImportExportLib.JDAdaptHelpers.APIModels.DB;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using ImportExportLib.JDApiHelper;
using RallaRiaInterface;
using RallaRiaInterface.Jd.JdStructures;
using MapLib;
using Microsoft.Web.WebView2.Core;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static NGettext.Wpf.Translation;

namespace ControlRallaRiaFieldOperation
{
    /// <summary>
    ///   Interaction logic for WindowRallaRiaFieldOperation.xaml
    /// </summary>
    public partial class WindowRallaRiaFieldOperation : WindowBase
    {
        /// <summary>
        /// API client built fresh by each getJDAuth2 call; every JDApiHelper call and the image
        /// import read it, so it stays null until the first sign-in attempt starts.
        /// </summary>
        public JdApiCalls JdApi;
        private BusyStatus _busyStatus;
        private string _date;
        private string _uploadFileName;

        /// <summary>
        /// Created lazily on first read with no display delay and cancel disabled.
        /// data_PropertyChanged and the upload helpers pass the _busyStatus field directly, not
        /// this property.
        /// </summary>
        public BusyStatus BusyStatus
        {
            get => _busyStatus ?? (_busyStatus = new BusyStatus { DisplayDelay = new TimeSpan(0), AllowCancel = false, BusyIndicatorText = "Processing..." });
            set => _busyStatus = value;
        }

        /// <summary>
        /// When true, sign-in skips the question about opening the connection page after a new
        /// authorization.
        /// </summary>
        public bool SkipJDConnectionPage
        {
            get { return (bool)GetValue(SkipJDConnectionPageProperty); }
            set { SetValue(SkipJDConnectionPageProperty, value); }
        }

        public static readonly DependencyProperty SkipJDConnectionPageProperty =
            DependencyProperty.Register("SkipJDConnectionPage", typeof(bool), typeof(WindowRallaRiaFieldOperation), new PropertyMetadata(false));


        /// <summary>
        /// Shared state for the whole dialog; its PropertyChanged events drive the organization,
        /// field and task loading chain in data_PropertyChanged.
        /// </summary>
        public MyJdTaskData Data
        {
            get { return (MyJdTaskData)GetValue(UploadDataProperty); }
            set { SetValue(UploadDataProperty, value); }
        }

        public static readonly DependencyProperty UploadDataProperty =
            DependencyProperty.Register("Data", typeof(MyJdTaskData), typeof(WindowRallaRiaFieldOperation));

        /// <summary>
        /// Set by ShowDialog(type); it selects the column layout, the upload path in
        /// buttonUploadFile_Click, and is forwarded to the JDApiHelper loaders.
        /// </summary>
        public MyJdTaskWindowTypes MyJdTaskWindowType
        {
            get { return (MyJdTaskWindowTypes)GetValue(MyJdTaskWindowTypeProperty); }
            set { SetValue(MyJdTaskWindowTypeProperty, value); }
        }

        public static readonly DependencyProperty MyJdTaskWindowTypeProperty =
            DependencyProperty.Register("MyJdTaskWindowType", typeof(MyJdTaskWindowTypes), typeof(WindowRallaRiaFieldOperation));

        public int UtmZone = -1;
        public string UtmNS = "S";

        /// <summary>
        /// Output collections: clearData empties points and images on every ShowDialog, and
        /// successfully imported overlay images are appended to geoImages.
        /// </summary>
        public PointsStore pointStore = new PointsStore();
        public List<GeoImage> geoImages = new List<GeoImage>();

        /// <summary>
        /// Layers handed to JDApiHelper.uploadLayerToJD when the user confirms a surface upload;
        /// the caller fills this list.
        /// </summary>
        public List<RasterStoreFast> uploadLayers = new List<RasterStoreFast>();
        /// <summary>
        /// Receives the operations selected in listBoxFieldOperations when the import button is
        /// clicked; nothing happens if no callback is set.
        /// </summary>
        public Action<IEnumerable<JdFieldOperation>> ImportShapefileCallback;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        /// <summary>
        /// Static, so at most one listener exists per process and is shared by every instance of
        /// this window. clearListener stops and nulls it so the next sign-in binds the callback
        /// prefix again.
        /// </summary>
        private static HttpListener _httpListener = null;

        /// <summary>
        /// File that JdApi.Resources uses as local storage for sign-in state; refreshBrowser resets
        /// it to force a new login.
        /// </summary>
        private readonly static string LOGINCOOKIEFILE = GlobalProperties.CookieFolder + @"\JdLogin.json";

        public WindowRallaRiaFieldOperation()
        {
            InitializeComponent();
            if (Data != null)
                Data.PropertyChanged -= data_PropertyChanged;
            // The property is registered without a default, so each new window creates its own
            // MyJdTaskData and subscribes to its changes.
            Data = new MyJdTaskData();
            Data.PropertyChanged += data_PropertyChanged;
            this.DataContext = this;
            // Removing before adding keeps exactly one Closed handler even if this runs again.
            Closed -= ctrlMyJdClosed;
            Closed += ctrlMyJdClosed;
        }
        /// <summary>
        /// On close, the shared listener is released through RunWith.RetryOn and the WebView2
        /// control is disposed and cleared, so a closed window cannot be reopened with the same
        /// browser.
        /// </summary>
        private void ctrlMyJdClosed(object sender, EventArgs e)
        {
            RunWith.RetryOn<Exception>(clearListener, 30, 5);
            loginWebBrowser.Dispose();
            loginWebBrowser = null;
        }

        /// <summary>
        /// Chains loading steps: choosing an organization fetches its fields, choosing a field
        /// fetches its tasks, and a new Fields list reapplies the current field filter. Other
        /// property names are ignored.
        /// </summary>
        private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Data is read through the UI dispatcher because this handler can run on the thread
            // that changed the property.
            if (DispatcherHelper.RunOnUI(() => Data) is null)
                throw new ArgumentNullException(nameof(Data));
            switch (e.PropertyName)
            {
                case nameof(MyJdTaskData.SelectedPartnerOrg):
                    JDApiHelper.GetFieldsOfSelectedPartnerOrg(JdApi, Data, _busyStatus, MyJdTaskWindowType);
                    break;
                case nameof(MyJdTaskData.SelectedField):
                    JDApiHelper.FetchTasksOfSelectedField(JdApi, Data, _busyStatus, MyJdTaskWindowType);
                    break;
                case nameof(MyJdTaskData.Fields):
                    fieldSearch_TextChanged();
                    break;
            }
        }

        /// <summary>
        /// Replaces rather than clears the lists, so a caller still holding the previous list keeps
        /// its contents.
        /// </summary>
        public void clearData()
        {
            pointStore.Points = new List<XYZPoint>();
            geoImages = new List<GeoImage>();
        }
        /// <summary>
        /// Order matters: the type is stored first because cleanUI, the title and the auth step
        /// depend on it. getJDAuth2 is started without await, so sign-in continues on the
        /// dispatcher while the modal ShowDialog call below blocks.
        /// </summary>
        public void ShowDialog(MyJdTaskWindowTypes type)
        {
            MyJdTaskWindowType = type;
            cleanUI();
            clearData();
            // Title combines the translated service name with the translated description of the
            // window type.
            Title = _("RallaRia Operations Center") + " " + _(type.Description()); ;

            if (type == MyJdTaskWindowTypes.Import)
            {
                // In Import mode, fields from an earlier session are removed so stale entries are
                // not shown before new ones load.
                Data.Fields?.Clear();
            }
            else if (type == MyJdTaskWindowTypes.File)
            {
                // File and Shapefile modes size column 1 to its content; with GridUnitType.Auto
                // the numeric value 0 is ignored.
                gridMain.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Auto);
            }
            else if (type == MyJdTaskWindowTypes.Shapefile)
            {
                gridMain.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Auto);
            }
            getJDAuth2();
            this.ShowDialog();
        }
        /// <summary>
        /// Runs at Send priority so the search boxes are empty before anything else queued on the
        /// dispatcher, such as the TextChanged filters they trigger.
        /// </summary>
        public void cleanUI()
        {
            DispatcherHelper.RunOnUI(() =>
            {
                organizationSearch.Text = "";
                fieldSearch.Text = "";
                operationsSearch.Text = "";
                layerImageSearch.Text = "";
                imageSearch.Text = "";
            }, DispatcherPriority.Send);
        }
        /// <summary>
        /// Sign-in sequence: subscribe to Data, reset the user, build a new JdApi with the login
        /// file as storage, and create the WebView2 core if needed. Then either run the browser
        /// authorization flow or refresh a stored token. Finally show the done page and start
        /// loading organizations. Failures are handled by type below, and a general failure offers
        /// a retry through refreshBrowser.
        /// </summary>
        async private Task getJDAuth2()
        {
            try
            {
                // Unsubscribe-then-subscribe keeps a single handler when refreshBrowser calls this
                // method repeatedly.
                Data.PropertyChanged -= data_PropertyChanged;
                Data.PropertyChanged += data_PropertyChanged;
                Data.User = null;
                JdApi = new JdApiCalls(null, null);
                JdApi.Resources.setLocalStorage(LOGINCOOKIEFILE);
                // The WebView2 core is created only once per control, with its user data kept in
                // the common data folder, so browser state survives across sign-ins.
                if (loginWebBrowser.CoreWebView2 is null)
                {
                    var webView2Browser = loginWebBrowser;
                    var webView2CoreEnv = await CoreWebView2Environment.CreateAsync(null, GlobalProperties.CommonDataFolder);
                    await webView2Browser.EnsureCoreWebView2Async(webView2CoreEnv);
                }
                // No stored token: run the full authorization-code flow. Otherwise the else branch
                // tries a refresh.
                if (string.IsNullOrEmpty(JdApi.Resources.GetAccessToken2()))
                {
                    string jdAuthUrl = await JdApi.getRedirectUrl();
                    // The listener is created only when no earlier sign-in left one running, and
                    // it listens on the callback URL the authorization redirect points to.
                    if (_httpListener == null)
                    {
                        _httpListener = new HttpListener();
                        _httpListener.Prefixes.Add(JdApi.Resources.CallbackUrl);
                        _httpListener.Start();
                    }
                    loginWebBrowser.CoreWebView2.Navigate(jdAuthUrl);
                    // Waits for the browser to be redirected to the callback URL, then takes the
                    // authorization code from its query string and exchanges it through
                    // JdApi.callback.
                    var context = await _httpListener.GetContextAsync();
                    string code = context.Request.QueryString["code"];
                    var url = await JdApi.callback(code);
                    // A non-empty URL from the exchange points to a connection page. If the user
                    // agrees and the skip flag is false, it is opened and the method waits for one
                    // more request on the listener.
                    if (!string.IsNullOrEmpty(url))
                    {
                        Data.ShowHelp = true;
                        if (!SkipJDConnectionPage && JDApiHelper.SkipJDConnectionPageMessage() == MessageBoxResult.Yes)
                        {
                            loginWebBrowser.CoreWebView2.Navigate(url);
                            context = await _httpListener.GetContextAsync();
                        }
                    }
                }
                else
                {
                    // A stored token exists, so it is refreshed. If the refresh leaves no token,
                    // refreshBrowser clears cookies and storage and restarts this method for a
                    // fresh login.
                    await JdApi.Resources.RefreshAccessToken2();
                    if (string.IsNullOrEmpty(JdApi.Resources.GetAccessToken2()))
                    {
                        refreshBrowser();
                        return;
                    }
                }
                loginWebBrowser.CoreWebView2.Navigate(JdApi.Resources.DonePageUrl);

                // Organizations are fetched only when JdApi reports a valid authorization. The
                // non-null User set here comes before that request, as the existing comment
                // requires.
                if (JdApi.Resources.IsAuth2)
                {
                    // get user before for org.
                    Data.User = new User();
                    JDApiHelper.GetPartnerOrganization(JdApi, Data, _busyStatus);
                }
                else
                {
                    MessageBoxHelper.ShowNonblocking(_("Failed to get a security token from JDOC") + Environment.NewLine + _("Please try again."), _("Error"), MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                JDApiHelper.WebView2RuntimeNotFoundException();
            }
            catch (HttpListenerException e)
            {
                Telemetry.TrackException(e, true);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (COMException e)
            {
                Telemetry.TrackException(e, true);
                JDApiHelper.COMException(e.Message);
            }
            catch (Exception e)
            {
                // The hint depends on the error: a message containing 401 gets the helper's 401
                // text, an HttpRequestException gets a connection hint, and anything else is only
                // logged. Answering Yes restarts sign-in from a clean state; No closes the window.
                string m = string.Empty;
                if (e.Message.Contains("401"))
                    m += JDApiHelper.ERROR_MESSAGE_401 + Environment.NewLine;
                else
                {
                    if (e is System.Net.Http.HttpRequestException)
                    {
                        Telemetry.Info(e.Message + "E1");
                        m += _("Check your Internet connection.");
                    }
                    else
                    {
                        Telemetry.Info(e.Message + "E2");
                        Telemetry.TrackException(e, true);
                    }
                }
                if (MessageBoxHelper.Show(_("Do you want to try again?") + Environment.NewLine + m + Environment.NewLine + e.Message, _("Failed to open JDOC page"), MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                    refreshBrowser();
                else
                    Close();
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops the listener only if it is listening, then closes it and clears the static field
        /// so getJDAuth2 creates a new one.
        /// </summary>
        private void clearListener()
        {
            if (_httpListener != null)
            {
                if (_httpListener.IsListening)
                    _httpListener.Stop();
                _httpListener.Close();
                _httpListener = null;
            }
        }

        private void buttonReopenBrowser_Click(object sender, RoutedEventArgs e)
        {
            refreshBrowser();
        }
        /// <summary>
        /// Full reset before a new sign-in: release the listener, delete all WebView2 cookies, and
        /// reset the login file, so the next getJDAuth2 finds no token and shows the login page
        /// again.
        /// </summary>
        async private void refreshBrowser() //Used to restart connection with e.g. new account (in case we only have one static redirect URL to our app and can't create a new).
        {
            RunWith.RetryOn<Exception>(clearListener, 30, 5);
            if (loginWebBrowser.CoreWebView2 != null)
                loginWebBrowser.CoreWebView2.CookieManager.DeleteAllCookies();
            JdApi.Resources.resetLocalStorage(LOGINCOOKIEFILE);
            await getJDAuth2();
        }

        /// <summary>
        /// Suggests a name made of the current date in year-month-day form plus the translated word
        /// for layer. Only OK uploads, using the name the user edited; upload errors are reported
        /// without closing the window.
        /// </summary>
        private void buttonUploadSurface_Click(object sender, RoutedEventArgs e)
        {
            _date = DateTime.Now.ToString("yyyy-MM-dd");
            _uploadFileName = _date + " " + _("layer");
            RenameWindow.Show("", _uploadFileName, MessageBoxButton.OKCancel, null, (buttonResult, value)=>
            {
                try
                {
                    if (buttonResult == MessageBoxResult.OK)
                    {
                        _uploadFileName = value;
                        uploadLayerToJD();
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowNonblocking(_("Failed to upload layers") + ": " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                    Telemetry.TrackException(ex);
                }
            });
        }

        private void buttonImportSelectedFieldOperation_Click(object sender, RoutedEventArgs e)
        {
            var split = listBoxFieldOperations.SelectedItems.Cast<JdFieldOperation>();
            ImportShapefileCallback?.Invoke(split);
        }

        /// <summary>
        /// Deletes every selected layer image through the helper, which receives Data and the busy
        /// indicator.
        /// </summary>
        private void buttonDeleteSelectedLayerImages_Click(object sender, RoutedEventArgs e)
        {
            var selectedLayerImages = listBoxLayerImageItems.SelectedItems.Cast<LayerImageItem>();
            JDApiHelper.DeleteUploadImages(JdApi, Data, selectedLayerImages, _busyStatus);
        }
        /// <summary>
        /// Without an API client or a selection, the import stops with a message. Otherwise the
        /// selected links are copied on the UI thread before the background task starts, because
        /// the task must not read the ListBox.
        /// </summary>
        private void buttonImportSelectedImage_Click(object sender, RoutedEventArgs e)
        {
            if (JdApi == null || listBoxImages.SelectedItems.Count == 0)
            {
                MessageBoxHelper.Show(_("File import failed.") + Environment.NewLine + _("Try refreshing/closing the window and try again"), "", MessageBoxButton.OK, MessageBoxImage.None);
                Telemetry.Obsolete_TrackEvent("No JD user..");
            }
            else
            {
                var selectedItems = new List<JdLink>();
                foreach (JdLink layerImageItem in listBoxImages.SelectedItems)
                    selectedItems.Add(layerImageItem);
                Task.Run(() =>
                {
                    using (var busy = BusyStatus.Start(_("Importing data") + Environment.NewLine + _("This shouldn't take long (Internet withstanding)"), true))
                    {
                        using (Telemetry.TrackFunction("JDOC overlay import"))
                        {
                            // Cancellation is checked before each link, so a cancel stops between
                            // downloads and ends the task without a summary message.
                            var token = BusyStatus.CancellationToken;
                            try
                            {
                                var errorFiles = new List<string>();
                                var succeededFiles = new List<string>();
                                var errorMess = string.Empty;
                                // Each link is imported on its own: a failure records the link
                                // name and message and the loop moves on. For example, with three
                                // links and one failure the summary lists two succeeded files, one
                                // failed file and that error's message.
                                foreach (JdLink fi in selectedItems)
                                {
                                    token.ThrowIfCancellationRequested();
                                    try
                                    {
                                        Telemetry.Info("JD import images: " + fi.Rel + ", " + fi.Uri);
                                        var geoImage = RallaRiaGeoImage.Create(fi.Uri, JdApi.Resources);
                                        geoImage.Name = fi.Rel;
                                        geoImages.Add(geoImage);
                                        succeededFiles.Add(fi.Rel);
                                    }
                                    catch (Exception e)
                                    {
                                        Telemetry.Info(e.Message);
                                        errorFiles.Add(fi.Rel);
                                        errorMess = e.Message;
                                    }
                                }
                                var message = string.Empty;
                                if (succeededFiles.Count > 0)
                                    message += _("Succeeded file list") + string.Format(@" ({0})", succeededFiles.Count) + Environment.NewLine + string.Join(Environment.NewLine, succeededFiles);

                                if (errorFiles.Count > 0)
                                {
                                    message += _("ERROR") + ": " + _("RallaRia Operation Center failed to provide files") + Environment.NewLine;
                                    message += Environment.NewLine + _("Failed file list") + string.Format(@" ({0})", errorFiles.Count) + Environment.NewLine + string.Join(Environment.NewLine, errorFiles);
                                    // Only the message of the last failure is appended, even when
                                    // several links failed.
                                    message += errorMess;
                                }
                                MessageBoxHelper.Show(message);

                                // The window closes only when every link was imported; after any
                                // failure it stays open so the user can retry.
                                if (errorFiles.Count > 0) return;

                                Application.Current.Dispatcher?.Invoke(() => { this.Close(); });
                                return;
                            }
                            catch (OperationCanceledException) { return; }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                MessageBoxHelper.Show(_("Importing images was not finished because of unexpected obstacle.") + Environment.NewLine + _("Detail: ") + ex.Message);
                                return;
                            }
                        }
                    }
                });
            }
        }

        private void uploadLayerToJD()
        {
            JDApiHelper.uploadLayerToJD(JdApi, Data, _busyStatus, _uploadFileName, uploadLayers, MyJdTaskWindowType);
        }

        private void buttonHelp_Click(object sender, RoutedEventArgs e)
        {
            JDApiHelper.ShowHelpMessage();
        }

        /// <summary>
        /// Same naming pattern as the layer upload, but with the translated RCD suffix, followed by
        /// a file upload in File mode.
        /// </summary>
        private void setCurveFileNameAndUpload()
        {
            _date = DateTime.Now.ToString("yyyy-MM-dd");
            _uploadFileName = _date + " " + _("RCD");
            RenameWindow.Show("", _uploadFileName, MessageBoxButton.OKCancel, null, (buttonResult, value) =>
            {
                try
                {
                    if (buttonResult == MessageBoxResult.OK)
                    {
                        _uploadFileName = value;
                        uploadFileToJD();
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowNonblocking(_("Failed to upload RCD") + ": " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                    Telemetry.TrackException(ex);
                }
            });
        }
        private void uploadFileToJD()
        {
            JDApiHelper.uploadFileToJD(JdApi, Data, _busyStatus, MyJdTaskWindowType, _uploadFileName);
        }

        /// <summary>
        /// File mode asks for a name before uploading. Shapefile mode takes the name of the first
        /// .zip file in the top level of the shapefile temp folder; if none exists, First throws
        /// and the catch below shows the error. Other window types do nothing.
        /// </summary>
        private void buttonUploadFile_Click(object sender, RoutedEventArgs e)
        {
            if (MyJdTaskWindowType == MyJdTaskWindowTypes.File)
                setCurveFileNameAndUpload();
            else if (MyJdTaskWindowType == MyJdTaskWindowTypes.Shapefile)
            {
                try
                {
                    var directory = new DirectoryInfo(GlobalProperties.ShapefileUploadTempFolder);
                    _uploadFileName = directory.GetFiles("*.zip", SearchOption.TopDirectoryOnly).First().Name;
                    uploadFileToJD();
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.ShowNonblocking(_("Failed to upload shapefile") + ": " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                    Telemetry.TrackException(ex);
                }
            }
        }

        /// <summary>
        /// Called when Data.Fields changes, so a new field list is shown already filtered by the
        /// current search text. It snapshots the fields on the calling thread, waits 300 ms on a
        /// pool thread, then assigns the result to the list box on the UI thread.
        /// </summary>
        private void fieldSearch_TextChanged()
        {
            var fields = Data?.Fields?.ToList();
            if (fields == null) return;
            string searchTerm = fieldSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                // An empty search term shows the live Data.Fields collection instead of the
                // snapshot, so later changes to that collection still appear.
                if (string.IsNullOrEmpty(searchTerm))
                {
                    DispatcherHelper.RunOnUI(() => listBoxFields.ItemsSource = Data.Fields);
                }
                else
                {
                    // A field matches when its name, its first client's name or its first farm's
                    // name contains the term; missing parts evaluate to null and do not match.
                    var filteredFields = fields.Where(f =>
                        Search(f?.JdFieldInfo?.Name)
                        || Search(f?.JdFieldInfo?.Clients?.Clients?.FirstOrDefault()?.Name)
                        || Search(f?.JdFieldInfo?.Farms?.Farms?.FirstOrDefault()?.Name)
                    ).ToList();
                    DispatcherHelper.RunOnUI(() => listBoxFields.ItemsSource = filteredFields);
                }

                // Case-insensitive substring test. For null input, IndexOf yields a null int?, and
                // null >= 0 is false. For example, the term north matches North Field because
                // IndexOf returns 0.
                bool Search(string value)
                {
                    return value?.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            });
        }

        /// <summary>
        /// Each keystroke starts a task that sleeps 300 ms and then filters a snapshot of the
        /// organizations. Earlier tasks are not cancelled, so each one assigns its own result to
        /// the list when it finishes.
        /// </summary>
        private void organizationSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var orgs = Data?.PartnerOrgs?.ToList();
            if (orgs == null) return;
            string searchTerm = organizationSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                if (string.IsNullOrEmpty(searchTerm))
                {
                    Application.Current.Dispatcher?.Invoke(() => listBoxOrgs.ItemsSource = Data.PartnerOrgs);
                }
                else
                {
                    var filteredOrgs = orgs.Where(o => Search(o.Name)).ToList();
                    Application.Current.Dispatcher?.Invoke(() => listBoxOrgs.ItemsSource = filteredOrgs);
                }

                bool Search(string value)
                {
                    return searchTerm.Search(value);
                }
            });
        }

        /// <summary>
        /// TextChanged variant of the field filter, with the same three name checks through the
        /// Search extension. Unlike the parameterless version, it does not guard against a null
        /// field entry.
        /// </summary>
        private void fieldSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var fields = Data?.Fields?.ToList();
            if (fields == null) return;
            string searchTerm = fieldSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                if (string.IsNullOrEmpty(searchTerm))
                {
                    Application.Current.Dispatcher?.Invoke(() => listBoxFields.ItemsSource = Data.Fields);
                }
                else
                {
                    var filteredFields = fields.Where(f => searchTerm.Search(f.JdFieldInfo?.Name)
                        || searchTerm.Search(f.JdFieldInfo?.Clients?.Clients?.FirstOrDefault()?.Name)
                        || searchTerm.Search(f.JdFieldInfo?.Farms?.Farms?.FirstOrDefault()?.Name)
                    ).ToList();
                    Application.Current.Dispatcher?.Invoke(() => listBoxFields.ItemsSource = filteredFields);
                }
            });
        }

        /// <summary>
        /// Filters operations by their search description. Data is read without a null check here,
        /// unlike in the organization and field handlers.
        /// </summary>
        private void operationsSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var operations = Data.FieldOperations?.ToList();
            if (operations == null) return;
            string searchTerm = operationsSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                if (string.IsNullOrEmpty(searchTerm))
                {
                    Application.Current.Dispatcher?.Invoke(() => listBoxFieldOperations.ItemsSource = Data.FieldOperations);
                }
                else
                {
                    var filtered = operations.Where(f => searchTerm.Search(f.descriptionForSearch)).ToList();
                    Application.Current.Dispatcher?.Invoke(() => listBoxFieldOperations.ItemsSource = filtered);
                }
            });
        }

        /// <summary>
        /// Filters layer images by name. An empty term restores the live Data.LayerImageItems
        /// collection.
        /// </summary>
        private void layerImagesSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var operations = Data.LayerImageItems?.ToList();
            if (operations == null) return;
            string searchTerm = layerImageSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                if (string.IsNullOrEmpty(searchTerm))
                {
                    Application.Current.Dispatcher?.Invoke(() => listBoxLayerImageItems.ItemsSource = Data.LayerImageItems);
                }
                else
                {
                    var filtered = operations.Where(f => searchTerm.Search(f.Name)).ToList();
                    Application.Current.Dispatcher?.Invoke(() => listBoxLayerImageItems.ItemsSource = filtered);
                }
            });
        }

        /// <summary>
        /// Unlike the other filters, this one replaces Data.OverlayImageLinks instead of setting
        /// ItemsSource, so the image list is rebuilt from JDApiHelper.ReadImageLinks on every
        /// keystroke and then filtered by link name.
        /// </summary>
        private void imageSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var images = JDApiHelper.ReadImageLinks(Data).ToList();
            if (images == null) return;
            string searchTerm = imageSearch.Text.Trim();
            Task.Run(() =>
            {
                Thread.Sleep(300);
                if (string.IsNullOrEmpty(searchTerm))
                {
                    DispatcherHelper.RunOnUI(() => Data.OverlayImageLinks = images.ToObservable()); //Could also have cached the observable
                }
                else
                {
                    var filtered = images.Where(f => Search(f?.Rel)).ToList();
                    DispatcherHelper.RunOnUI(() => Data.OverlayImageLinks = filtered.ToObservable()); //Could also have cached the observable
                }
                // Case-insensitive substring test on a link's Rel; a null Rel never matches.
                bool Search(string value)
                {
                    return value?.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            });
        }
    }
}
