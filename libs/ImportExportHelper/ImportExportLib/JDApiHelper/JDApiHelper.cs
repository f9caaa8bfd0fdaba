using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.APIModels;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using MapLib;
using RallaRiaInterface;
using RallaRiaInterface.Jd.JdStructures;
using static NGettext.Wpf.Translation;

namespace ImportExportLib.JDApiHelper
{
    /// <summary>
    /// The work of the operations-center window: it lists the user's organizations, their fields
    /// and the fields' field operations and layer images, and uploads layers and files. Calls to
    /// the cloud run off the UI thread under the busy status; what they find is set on the window's
    /// data on the UI thread, and a failure is shown to the user.
    /// </summary>
    public static class JDApiHelper
    {
        public static string ERROR_MESSAGE_401 => _("The RallaRia Operations Center refused access (401): please sign in again.");

        public static void GetPartnerOrganization(JdApiCalls jdApi, MyJdTaskData data, BusyStatus busyStatus)
        {
            run(busyStatus, _("Loading organizations"), () =>
            {
                var organizationsUrl = linkOf(jdApi.Resources.GetLinks(), "organizations");
                var organizations = jdApi.Resources.GetList<JdOrganization>(organizationsUrl);
                DispatcherHelper.RunOnUI(() => data.PartnerOrgs = organizations.ToObservable());
            });
        }

        /// <summary>
        /// Lists the fields (with their clients and farms) of the chosen organization.
        /// </summary>
        public static void GetFieldsOfSelectedPartnerOrg(JdApiCalls jdApi, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes windowType)
        {
            var organization = data.SelectedPartnerOrg;
            DispatcherHelper.RunOnUI(() =>
            {
                data.Fields = null;
                clearFieldData(data);
            });
            if (organization == null)
                return;

            run(busyStatus, _("Loading fields"), () =>
            {
                var fieldsUrl = JdParameterHelper.AddParameterToUrl(linkOf(organization.Links, "fields"), "embed", "clients,farms");
                var fields = jdApi.Resources.GetList<JdField>(fieldsUrl);
                DispatcherHelper.RunOnUI(() => data.Fields = fields.Select(f => new MyJdField(f)).ToObservable());
            });
        }

        /// <summary>
        /// Lists the field operations of the chosen field and, unless only field operations are
        /// chosen in the window, its map layers and field operation maps as images.
        /// </summary>
        public static void FetchTasksOfSelectedField(JdApiCalls jdApi, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes windowType)
        {
            var field = data.SelectedField;
            DispatcherHelper.RunOnUI(() => clearFieldData(data));
            if (field?.JdFieldInfo == null)
                return;

            run(busyStatus, _("Loading field operations"), () =>
            {
                var fieldUrl = linkOf(field.JdFieldInfo.Links, "self");
                var fieldOperations = jdApi.Resources.GetList<JdFieldOperation>(fieldUrl + "/fieldOperations");
                var layerImages = windowType == MyJdTaskWindowTypes.CanSelectFields
                    ? new List<LayerImageItem>()
                    : jdApi.Resources.ListLayerImages(fieldUrl, Resources.LayerImageType.Mixed);
                DispatcherHelper.RunOnUI(() =>
                {
                    data.FieldOperations = fieldOperations.ToObservable();
                    data.LayerImageItems = layerImages.ToObservable();
                    data.OverlayImageLinks = ReadImageLinks(data).ToObservable();
                });
            });
        }

        /// <summary>
        /// The layer images that can be imported, each as the link to its layer named (Rel) after it.
        /// </summary>
        public static IEnumerable<JdLink> ReadImageLinks(MyJdTaskData data)
        {
            return data.LayerImageItems.OrEmptyIfNull()
                .Select(item => new JdLink { Rel = item.Name, Uri = JdLink.ListToDictionary(item.Links).FindOrDefault("self") })
                .Where(link => !string.IsNullOrEmpty(link.Uri))
                .ToList();
        }

        /// <summary>
        /// Deletes the layers of the items from the cloud and from the lists.
        /// </summary>
        public static void DeleteUploadImages(JdApiCalls jdApi, MyJdTaskData data, IEnumerable<LayerImageItem> layerImages, BusyStatus busyStatus)
        {
            var toDelete = layerImages.ToList();
            run(busyStatus, _("Deleting layers"), () =>
            {
                foreach (var item in toDelete)
                {
                    jdApi.Resources.DeleteItem(linkOf(item.Links, "self"));
                    DispatcherHelper.RunOnUI(() =>
                    {
                        data.LayerImageItems?.Remove(item);
                        data.OverlayImageLinks = ReadImageLinks(data).ToObservable();
                    });
                }
            });
        }

        /// <summary>
        /// Uploads the surfaces, each drawn as a PNG over its latitude/longitude extent, as the map
        /// layers of one new map layer summary of the chosen field, named name.
        /// </summary>
        public static void uploadLayerToJD(JdApiCalls jdApi, MyJdTaskData data, BusyStatus busyStatus, string name, List<RasterStoreFast> uploadLayers, MyJdTaskWindowTypes windowType)
        {
            var field = data.SelectedField;
            if (field?.JdFieldInfo == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Please choose the field to upload the layers to."));
                return;
            }
            if (uploadLayers == null || uploadLayers.Count == 0)
            {
                MessageBoxHelper.ShowNonblocking(_("There are no layers to upload."));
                return;
            }
            var layers = uploadLayers.ToList();

            run(busyStatus, _("Uploading layers"), () =>
            {
                var summary = new JdMapLayerSummaryItem
                {
                    title = name,
                    text = name,
                    dateCreated = DateTime.UtcNow,
                    mapLayers = layers.Select(mapLayerOf).ToList(),
                };
                var fieldUrl = linkOf(field.JdFieldInfo.Links, "self");
                var contributionDefinition = CallingAppsSettings.Apps[CallingAppsSettings.OurAppIds.TorvoRix].JdKeys
                    .FindOrDefault(CallingAppsSettings.JDCredentialsIndex.ContributionDefinition);
                jdApi.Resources.UploadLayers(fieldUrl + "/mapLayerSummaries", summary, contributionDefinition);
                MessageBoxHelper.ShowNonblocking(_("The layers were uploaded."));
                FetchTasksOfSelectedField(jdApi, data, busyStatus, windowType);
            });
        }

        /// <summary>
        /// Uploads the exported file as a file of the chosen organization: a shapefile export's zip
        /// (uploadFileName, from the shapefile upload folder), or the curve export's folder zipped
        /// as uploadFileName.zip.
        /// </summary>
        public static void uploadFileToJD(JdApiCalls jdApi, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes windowType, string uploadFileName)
        {
            var organization = data.SelectedPartnerOrg;
            if (organization == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Please choose the organization to upload the file to."));
                return;
            }

            run(busyStatus, _("Uploading file"), () =>
            {
                string filename;
                byte[] content;
                if (windowType == MyJdTaskWindowTypes.Shapefile)
                {
                    filename = uploadFileName;
                    content = File.ReadAllBytes(Path.Combine(GlobalProperties.ShapefileUploadTempFolder, uploadFileName));
                }
                else
                {
                    filename = uploadFileName + ".zip";
                    using (var zip = new MemoryStream())
                    {
                        ZipFile.CreateFromDirectory(GlobalProperties.CurverUploadTempFolder, zip);
                        content = zip.ToArray();
                    }
                }
                jdApi.Resources.UploadFile(linkOf(organization.Links, "self") + "/files", filename, content);
                MessageBoxHelper.ShowNonblocking(_("The file was uploaded."));
            });
        }

        /// <summary>
        /// Asks whether to open the page where the user gives the program access to the
        /// organization's data; Yes opens it.
        /// </summary>
        public static MessageBoxResult SkipJDConnectionPageMessage()
        {
            return MessageBoxHelper.Show(
                _("The program does not have access to your organization's data yet.") + Environment.NewLine + _("Open the page to give access now?"),
                _("RallaRia Operations Center"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public static void WebView2RuntimeNotFoundException()
        {
            MessageBoxHelper.ShowNonblocking(
                _("Signing in needs the Microsoft Edge WebView2 Runtime, which is not installed.") + Environment.NewLine + _("Please install it and try again."),
                _("Error"));
        }

        public static void COMException(string message)
        {
            MessageBoxHelper.ShowNonblocking(_("The sign-in page could not be shown.") + Environment.NewLine + message, _("Error"));
        }

        public static void ShowHelpMessage()
        {
            MessageBoxHelper.ShowNonblocking(
                _("1. Sign in to the RallaRia Operations Center in the page on the right.") + Environment.NewLine +
                _("2. Choose an organization, then a field.") + Environment.NewLine +
                _("3. Choose the field operations or images and import them, or upload your layers or files.") + Environment.NewLine + Environment.NewLine +
                _("An organization is listed only once it has given the program access; 'Reconnect' signs in again."),
                _("Help"));
        }

        private static void clearFieldData(MyJdTaskData data)
        {
            data.FieldOperations = null;
            data.LayerImageItems = null;
            data.OverlayImageLinks = null;
        }

        /// <summary>
        /// Runs the call off the UI thread while the busy status shows the text; a failure is
        /// shown to the user.
        /// </summary>
        private static void run(BusyStatus busyStatus, string text, Action call)
        {
            Task.Run(() =>
            {
                using (busyStatus?.Start(text))
                {
                    try
                    {
                        call();
                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex);
                        var message = (ex as AggregateException)?.InnerException?.Message ?? ex.Message;
                        MessageBoxHelper.ShowNonblocking((message.Contains("401") ? ERROR_MESSAGE_401 + Environment.NewLine : string.Empty) + message, _("RallaRia Operations Center"));
                    }
                }
            });
        }

        private static string linkOf(List<JdLink> links, string rel)
        {
            return linkOf(JdLink.ListToDictionary(links), rel);
        }

        private static string linkOf(Dictionary<string, string> links, string rel)
        {
            if (links.TryGetValue(rel, out var uri) && !string.IsNullOrEmpty(uri))
                return uri;
            throw new InvalidOperationException(_("The RallaRia Operations Center gave no '{0}' link.", rel));
        }

        /// <summary>
        /// The surface as a map layer: its picture (PNG) and the latitude/longitude box around it.
        /// </summary>
        private static JdMapLayerItem mapLayerOf(RasterStoreFast raster)
        {
            var envelope = raster.Envelope;
            var corners = new[] { envelope.TopLeft, envelope.TopRight, envelope.BottomLeft, envelope.BottomRight }
                .Select(c => CoordsConvert.ConvertUtmToLl(c.X, c.Y, raster.UTMZone, raster.UTMNS))
                .ToList();
            var extent = new Dictionary<string, object>
            {
                { "@type", "MapExtent" },
                { "minimumLatitude", corners.Min(c => c.Y) },
                { "maximumLatitude", corners.Max(c => c.Y) },
                { "minimumLongitude", corners.Min(c => c.X) },
                { "maximumLongitude", corners.Max(c => c.X) },
            };

            byte[] png;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(raster.ToBitmap(true)));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                png = stream.ToArray();
            }

            return new JdMapLayerItem
            {
                title = raster.RasterName,
                extent = extent,
                resource = new JdMapLayerResource { mimeType = "image/png", rawDataBase64 = Convert.ToBase64String(png) },
            };
        }
    }
}
