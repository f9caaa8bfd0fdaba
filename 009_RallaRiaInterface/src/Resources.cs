/*
 * Wraps a JdRestClient with an OAuth2 authorization-code flow and with helpers for platform
 * resources. getRedirectUrl and callback each read the well-known metadata to find the
 * authorization and token endpoints. callback stores the tokens through AccessToken2, which also
 * writes them to the JSON file chosen by setLocalStorage, and then asks the organizations endpoint
 * whether a connection link must still be followed. RefreshAccessToken2 repeats the token call
 * with the stored refresh token. Most other methods delegate to the client; ListLayerImages
 * gathers layers from two sources in parallel tasks, and UploadLayers posts a summary, its layers
 * and their file resources in order.
 */
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RallaRiaInterface
{
    /// <summary>
    /// Holds the shared client and fixed OAuth2 settings; localStorage is the token file path and
    /// stays empty until setLocalStorage runs, and while it is empty tokens live only in the
    /// client.
    /// </summary>
    public class Resources : CommonLib.Models.IJdRestClient
    {
        private readonly JdRestClient _jdClient; //API Connection
        /// <summary>
        /// Base for secured calls; needsOrganizationAccess appends "/organizations" to it.
        /// </summary>
        public readonly string API_URL = "https://sandboxapi.deere.com/platform";//"https://sandboxapi.deere.com/platform/" or "https://api.deere.com/platform/";

        // For Initial OAuth2 Access Request
        public readonly string DonePageUrl = "https://jdapi.example/Desktop/done.html";   //URL indicating process is complete
        /// <summary>
        /// Sent as the scope parameter by getRedirectUrl, where QueryHelpers encodes the spaces.
        /// </summary>
        public readonly string Scopes = "openid profile offline_access org2 ag3 eq1 files"; //Space separated; use '%20' instead of spaces in URLs
        public readonly string State = "state";
        /// <summary>
        /// Sent as redirect_uri both in the authorize URL and in the code exchange; the two must
        /// match for the token endpoint to accept the code.
        /// </summary>
        public readonly string CallbackUrl = "http://localhost:51236/";
        public string localStorage = string.Empty;

        public Resources(JdRestClient jdClient)
        {
            _jdClient = jdClient;
        }

        public bool IsAuth2
        {
            get { return _jdClient.IsOauth2; }
        }

        /// <summary>
        /// Builds the browser URL for the authorization step: the endpoint comes from the
        /// well-known metadata, and the query carries response_type=code, the scopes, the client
        /// id, the fixed state and CallbackUrl. The code later delivered to CallbackUrl is what
        /// callback expects.
        /// </summary>
        public async Task<string> getRedirectUrl()
        {
            //SAMPLE REQUEST: https://signin-devm.rallaria.com/oauth2/aus78tnlaysMraFhC1t7/v1/authorize?response_type=code&scope=openid%20profile%20offline_access%20org3&client_id=YOUR_CLIENT_ID&state=YourState&redirect_uri=http://localhost:51236/
            var wellKnown = await getOAuthMetadata();
            // The dictionary indexer throws KeyNotFoundException if the metadata has no such key.
            var url = (string)wellKnown["authorization_endpoint"];
            var parameterDict = new Dictionary<string, string> {
                { "response_type", "code" },
                { "scope", Scopes },
                { "client_id", _jdClient.getID() },
                { "state", State },
                { "redirect_uri", CallbackUrl }
            };

            // AddQueryString appends with "?" or "&" depending on whether url already has a query,
            // and URL-encodes each value.
            return QueryHelpers.AddQueryString(url, parameterDict);
        }


        /// <summary>
        /// Sets both tokens on the client first, then persists them only when localStorage is set;
        /// the file is overwritten as indented JSON with the keys token2 and refreshToken2, the
        /// same keys setLocalStorage reads back.
        /// </summary>
        public void AccessToken2(string token, string refreshToken)
        {
            //Stores the user's Access Token and Refresh Token
            _jdClient.SetAccessToken2(token, refreshToken);
            // For a bare file name GetDirectoryName returns an empty string, which skips the
            // create step.
            string directory = string.IsNullOrEmpty(localStorage) ? null : Path.GetDirectoryName(localStorage);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            if (!string.IsNullOrEmpty(localStorage))
            {
                var output = JsonConvert.SerializeObject(new Dictionary<string, object> { { "token2", token }, { "refreshToken2", refreshToken } }, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(localStorage, output);
            }

        }
        public string GetAccessToken2()
        { return _jdClient.GetAccessToken2(); }

        /// <summary>
        /// Deletes the token file if present and clears both tokens on the client; localStorage
        /// keeps its value, so the next AccessToken2 writes to that same path again.
        /// </summary>
        public void resetLocalStorage(string path)
        {
            if (File.Exists(path)) { File.Delete(path); };
            _jdClient.SetAccessToken2(null, null);
        }

        /// <summary>
        /// Selects the token file: when its folder is missing the folder is created (no file can
        /// exist there yet), otherwise an existing file is read and its tokens are loaded into the
        /// client. The path is stored last, so later AccessToken2 calls write here.
        /// </summary>
        public void setLocalStorage(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            else if (File.Exists(path))
            {
                var result = new Dictionary<string, object>();
                var str = File.ReadAllText(path);
                // A missing key or a JSON null leaves the value null, which ?. passes on as a null
                // token.
                result = JsonConvert.DeserializeObject<Dictionary<string, object>>(str);
                result.TryGetValue("token2", out var token2);
                result.TryGetValue("refreshToken2", out var token3);
                _jdClient.SetAccessToken2(token2?.ToString(), token3?.ToString());
            }
            localStorage = path;
        }

        /// <summary>
        /// the metadata we get from that 'Well-Known' constant
        /// </summary>
        /// <returns>Well-Known Metadata as Dictionary</returns>
        public static async Task<Dictionary<string, object>> getOAuthMetadata()
        {
            // Fetches the discovery document on every call; a non-success status throws
            // HttpRequestException from EnsureSuccessStatusCode, so an error body is never parsed.
            var client = new HttpClient();
            var response = await client.GetAsync(WellKnown);

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Exchanges the authorization code for tokens by posting grant_type, code and redirect_uri
        /// as a form with Basic client credentials. It stores the tokens, then returns the
        /// organization connection URL if one is offered, or null when none is.
        /// </summary>
        public async Task<string> callback(string code)
        {
            var wellKnown = await getOAuthMetadata();
            var tokenUrl = (string)wellKnown["token_endpoint"];

            // Collect params for callback
            var postBody = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", CallbackUrl }
            };

            // Call our Token Endpoint to exchange the code received for an Access Token
            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The header value is the base64 of client id and secret joined by a colon, built by
            // getBase64EncodedClientCredentials.
            client.DefaultRequestHeaders.Add("authorization", "Basic " + getBase64EncodedClientCredentials());
            var message = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
            {
                Content = new FormUrlEncodedContent(postBody)
            };
            // The status code is not checked here; any JSON object body yields a non-null Token,
            // so the exception below is reached only when deserialization returns null, as for an
            // empty body.
            var response = await client.SendAsync(message);
            var resultString = await response.Content.ReadAsStringAsync();
            var token = JsonConvert.DeserializeObject<Token>(resultString);

            if (token != null)
            {
                //Stores the user's Access Token and Refresh Token in local storage for future signins
                AccessToken2(token.access_token, token.refresh_token);
            }
            else throw new Exception("Failed to get token from JDOC");

            // Runs after the tokens are stored, because securedApiGetRequest reads the access
            // token from the client.
            var needsAccess = await needsOrganizationAccess();
            if (needsAccess != null)
            {
                return needsAccess;
            }
            return null;
        }

        /// <summary>
        /// Makes the same token call as callback but with grant_type refresh_token and the client's
        /// stored refresh token. The new pair replaces the old one in the client and in the storage
        /// file, and the token fields are returned as strings, with expires_in converted from its
        /// integer.
        /// </summary>
        public async Task<Dictionary<string, string>> RefreshAccessToken2()
        {
            var wellKnown = await getOAuthMetadata();
            var tokenUrl = (string)wellKnown["token_endpoint"];

            // Collect params for callback
            var postBody = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", _jdClient.GetRefreshToken2() }
            };

            // Call our Token Endpoint to exchange the code received for an Access Token
            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("authorization", "Basic " + getBase64EncodedClientCredentials());
            var message = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
            {
                Content = new FormUrlEncodedContent(postBody)
            };
            var response = await client.SendAsync(message);
            var resultString = await response.Content.ReadAsStringAsync();
            var token = JsonConvert.DeserializeObject<Token>(resultString);

            var result = new Dictionary<string, string>() { { "access_token", token.access_token }, { "token_type", token.token_type } };
            result.Add("expires_in", token.expires_in.ToString());
            result.Add("refresh_token", token.refresh_token);
            AccessToken2(token.access_token, token.refresh_token); //Stores the user's new Access Token and Refresh Token in local storage for future signins
            return result;

        }

        /// <summary>
        /// For id "abc" and secret "xyz" this encodes the UTF-8 bytes of "abc:xyz", giving
        /// "YWJjOnh5eg==".
        /// </summary>
        private string getBase64EncodedClientCredentials()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(_jdClient.getID() + ":" + _jdClient.getSecret()));
        }

        /// <summary>
        /// private function = not callable from outside this class
        /// </summary>
        /// <returns>"uri" - attribute of the connections link as a String</returns>
        private async Task<string> needsOrganizationAccess()
        {
            // Call organization endpoint with doac, if not in JD Operations Center it will need access (guid values should be JD Org ID)
            var response = await securedApiGetRequest(API_URL + "/organizations");
            // Walks each organization's links and returns the first one with rel "connections",
            // with redirect_uri set to CallbackUrl; null means no organization lists one. A
            // non-success status throws before parsing.
            response.EnsureSuccessStatusCode();
            var responseString = await response.Content.ReadAsStringAsync();
            dynamic responseJson = JsonConvert.DeserializeObject<object>(responseString);
            // responseJson is dynamic, so a body without values or links fails at run time rather
            // than at compile time.
            foreach (var organization in responseJson.values)
                foreach (var link in organization.links)
                    if ((string)link.rel == "connections")
                    {
                        return QueryHelpers.AddQueryString((string)link.uri, "redirect_uri", CallbackUrl);
                    }
            return null;
        }
        /// <summary>
        /// Sends a GET with the client's current OAuth2 access token as a Bearer header and the v3
        /// JSON media type; the response is returned without a status check so the caller can
        /// inspect it.
        /// </summary>
        private async Task<HttpResponseMessage> securedApiGetRequest(string url)
        {
            //Sends Private API Requests using Access Token
            var client = new HttpClient();

            string userAccessToken = _jdClient.GetAccessToken2(); // NOTE: For Oauth2 access tokens
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.deere.axiom.v3+json"));
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + userAccessToken);
            return await client.GetAsync(url);
        }

        public void DeleteItem(string url)
        {
            _jdClient.DeleteFromJD(url);
        }

        /// <summary>
        /// Delegates with the ETag flag on and the v3 media type fixed.
        /// </summary>
        public T GetObject<T>(string url)
        {
            return _jdClient.GetObject<T>(url, true, "application/vnd.deere.axiom.v3+json");
        }

        /// <summary>
        /// The defaults match those that GetObject uses.
        /// </summary>
        public string GetJSON(string url, bool addDeereETag = true, string accept = "application/vnd.deere.axiom.v3+json")
        {
            return _jdClient.GetJSON(url, addDeereETag, accept);
        }

        public string PostJSON(string url, string json)
        {
            return _jdClient.PostJSON(url, json);
        }

        public byte[] GetFile(string url, string accept = "application/zip")
        {
            return _jdClient.GetFile(url, accept);
        }

        /// <summary>
        /// Removes each character that is not a letter, digit, dot, comma, underscore, space or
        /// hyphen, then cuts the base name so that base plus extension fit within maxLength. With
        /// maxLength 10, "ab/c*d.zip" becomes "abcd.zip" (".zip" leaves 6 for the base) and
        /// "abcdefghij.zip" becomes "abcdef.zip".
        /// </summary>
        public static string CleanJdFilename(string unsafeName, int maxLength = 45)
        {
            string illegalInFileName = @"[^\p{N}\p{L}.,_ \-]";
            Regex r = new Regex(illegalInFileName);
            unsafeName = r.Replace(unsafeName, "");

            var extension = System.IO.Path.GetExtension(unsafeName);
            var filename = System.IO.Path.GetFileNameWithoutExtension(unsafeName);

            if (!string.IsNullOrEmpty(extension))
                maxLength -= extension.Count();
            filename = filename.Substring(0, Math.Min(maxLength, filename.Length));
            return filename + extension;
        }

        /// <summary>
        /// Posts a file record with the cleaned name, at most 69 characters, to orgUrl, then PUTs
        /// the bytes as zip content to the URL the post returns, and returns that URL. Cleaning
        /// also strips quotes and backslashes, so the name can be concatenated into the JSON
        /// string.
        /// </summary>
        public string UploadFile(string orgUrl, string filename, byte[] content)
        {
            filename = CleanJdFilename(filename, 69);
            var fileUrl = _jdClient.PostJSON(orgUrl, "{\"name\": \"" + filename + "\"}");
            _jdClient.PutFileToJD(fileUrl, content, "application/zip");
            return fileUrl;
        }

        /// <summary>
        /// Read by getOAuthMetadata; being static lets that method be static too.
        /// </summary>
        public static readonly string WellKnown = "https://signin.rallaria.com/oauth2/aus78tnlaysMraFhC1t7/.well-known/oauth-authorization-server";

        public async Task<bool> IsRallaRiaProcessingUrl(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await _jdClient.IsRallaRiaProcessingUrl(url, cancellationToken);
        }
        public async Task<string> GetAsyncFileUrl(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await _jdClient.GetAsyncFileUrl(url, cancellationToken);
        }

        public Dictionary<string, string> GetLinks(string url = null)
        {
            return _jdClient.GetLinks(url);
        }

        /// <summary>
        /// Gets all pages of of a Jd Period Endpoint
        /// JD sometimes returns unsorted pages. Compared to a simple foreach loop, this code will make sure all items are read once and in the correct order.
        /// </summary>
        public List<T> GetList<T>(string url, bool addDeereETag = true)
        {
            return _jdClient.GetWholeListNoPaging<T>(url, addDeereETag);
        }
        /// <summary>
        /// Posts a ContributionActivation to url that links to the app's contribution product.
        /// Returns false without posting when the app has no Product key or its value is empty; the
        /// post's result is ignored.
        /// </summary>
        public bool SetActivation(string url, bool Activation, CallingAppsSettings.OurAppIds App)
        {
            if (!CallingAppsSettings.Apps[App].JdKeys.ContainsKey(CallingAppsSettings.JDCredentialsIndex.Product))
                return false;
            string productId = CallingAppsSettings.Apps[App].JdKeys[CallingAppsSettings.JDCredentialsIndex.Product].ToString();
            if (productId.Length <= 0)
                return false;
            // The product link is the Endpoint value followed directly by "contributionProducts/"
            // and the product id, so an endpoint ending in "/" and the id "P1" give
            // ".../contributionProducts/P1".
            string json = @"{ ""@type"": ""ContributionActivation"",  ""activationStatus"": """ + (Activation ? "ACTIVATED" : "DEACTIVATED") + @""",  ""links"": [ {    ""@type"": ""Link"",     ""rel"": ""ContributionProduct"",    ""uri"": """ + CallingAppsSettings.Apps[App].JdKeys[CallingAppsSettings.JDCredentialsIndex.Endpoint] + @"contributionProducts/" + productId + @"""  } ] } ";
            _jdClient.PostJSON(url, json);
            return true;
        }
        /// <summary>
        /// Returns a list of images that can be downloaded. Each LayerImageItem represents a layer with its linked resources.
        /// Each layer has one imagemap and an xml file per image.
        /// JD sometimes returns unsorted pages. Compared to a simple foreach loop, this code will make sure all items are read once and in the correct order.
        /// </summary>
        /// <returns>A list of LayerImageItem</returns>
        public List<LayerImageItem> ListLayerImages(string url, LayerImageType includeTypes)
        {
            // One background task runs per requested type, and each appends to the shared response
            // list under its lock; after both finish the list is sorted.
            var tasks = new List<Task>(); //open threads
            var response = new List<LayerImageItem>(); //the combined list of all active layer images
            // includeTypes is a flag set: Mixed (255) contains both bits, so both checks pass,
            // while FieldOperations (2) & MapLayerSummaries (1) is 0 and skips this branch.
            if ((includeTypes & LayerImageType.MapLayerSummaries) > 0) //Binary "AND" the entered value with the one entered
            {
                tasks.Add(Task.Run(() =>
                {
                    var fullUrl = url + "/mapLayerSummaries";
                    // Summaries are handled in parallel; those without embedded mapLayers fetch
                    // them through their mapLayers link, and a summary with neither is skipped.
                    // Each layer is titled "summary - layer" and dated by its summary's creation
                    // date.
                    Parallel.ForEach(_jdClient.GetWholeListNoPaging<JdMapLayerSummaryItem>(fullUrl, true), summary =>
                    {
                        if (summary.mapLayers == null)
                        {
                            var summaryLinks = JdLink.ListToDictionary(summary.Links);
                            if (!summaryLinks.ContainsKey("mapLayers")) return;
                            summary.mapLayers = _jdClient.GetWholeListNoPaging<JdMapLayerItem>(summaryLinks["mapLayers"], true);
                        }
                        foreach (JdMapLayerItem layer in summary.mapLayers)
                        {
                            var layerTitle = summary.title + " - " + layer.title;
                            lock (response)
                                response.Add(new LayerImageItem(layerTitle, layer.Links, summary.dateCreated));
                        }
                    });
                }));
            }

            if ((includeTypes & LayerImageType.FieldOperations) > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    // Adds embed=measurementTypes to the field operations URL; below, only links
                    // whose Uri contains "/measurementTypes/" become items.
                    var fullUrl = JdParameterHelper.AddParameterToUrl(url + "/fieldOperations", "embed", "measurementTypes");

                    foreach (var fieldOp in _jdClient.GetWholeListNoPaging<JdFieldOperation>(fullUrl, true))
                    {
                        foreach (var measurementType in fieldOp.Links.Where(x => x.Uri.IndexOf("/measurementTypes/") >= 0))
                        {
                            string name = "";
                            // The prefix uses cropName first, then the product name, and is
                            // otherwise empty.
                            if (fieldOp.cropName != null) name = fieldOp.cropName + " - ";
                            else if (fieldOp.product != null && fieldOp.product.name != null) name = fieldOp.product.name + " - ";

                            // Turns the camelCase rel into spaced words: each capital not preceded
                            // by an underscore gets a space in front, the first character of that
                            // result is dropped and replaced by the rel's first letter in upper
                            // case. "appliedRate" gives "A" + "pplied Rate" = "Applied Rate".
                            name += measurementType.Rel.First().ToString().ToUpper() + System.Text.RegularExpressions.Regex.Replace(measurementType.Rel, @"(?<!_)([A-Z])", " $1").Substring(1);

                            // The item's only link is labelled self; this changes the link object
                            // inside the fetched operation.
                            measurementType.Rel = "self";
                            lock (response)
                                response.Add(new LayerImageItem(name, new List<JdLink> { measurementType }, fieldOp.endDate));
                        }
                    }
                }));
            }

            // WaitAll rethrows a failure in either task as an AggregateException.
            Task.WaitAll(tasks.ToArray());//waits until all the tasks are completed
            // Orders the combined items by date, newest first.
            response.Sort((x, y) => {
                int n = y.date.CompareTo(x.date);//Reversed comparison: newest first
                if (n == 0)
                    n = x.date.CompareTo(y.date);
                return n;
            });

            return response;
        }

        /// <summary>
        ///  Uploads a full layers data to a given map layers url
        /// </summary>
        /// <returns>url of new mapLayerSummaryItem</returns>
        public Dictionary<string, object> UploadLayers(string url, JdMapLayerSummaryItem layersSummary, string contributionDefinitionsGuid)
        {
            // Creates a summary under url, then for each layer in parallel a map layer, its file
            // resource and the uploaded bytes. It returns the created URLs: mapLayerSummary as a
            // string, and mapLayers and fileResources as lists in completion order rather than
            // input order.
            var response = new Dictionary<string, object>();
            var mapLayerSummaryUrl = ""; var mapLayersUrl = ""; var mapLayerUrl = new List<string>();
            var fileResourceUrl = new List<string>();
            var rxFilesUrl = new List<string>();

            // The organization URL is everything before the last "/mapLayerSummaries", so
            // ".../organizations/7/mapLayerSummaries" gives ".../organizations/7"; if the segment
            // is absent, LastIndexOf returns -1 and Substring throws.
            var index = url.LastIndexOf("/mapLayerSummaries");
            var orgUrl = url.Substring(0, index);
            // The owning-organization link goes on the summary, on every layer and on every
            // resource; the contribution definition link is added only to the summary and the
            // resources.
            JdLink linkowningOrganization = new JdLink() { Uri = _jdClient.GetLinks(orgUrl)["owningOrganization"], Rel = "owningOrganization" };
            var linksOrg = new List<JdLink>() { linkowningOrganization };
            var linksOrgAndContribution = new List<JdLink>() { linkowningOrganization, _jdClient.GetContributionDefinition(contributionDefinitionsGuid) };

            // An unset date (MinValue) is replaced with the current UTC time before formatting.
            if (layersSummary.dateCreated == DateTime.MinValue)
            {
                layersSummary.dateCreated = DateTime.UtcNow;
            }
            // Quoted separators keep the text fixed whatever the culture's date and time
            // separators are.
            string datum = layersSummary.dateCreated.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");

            var newSummary = new
            {
                links = linksOrgAndContribution,
                title = layersSummary.title,
                text = layersSummary.text,
                dateCreated = datum,
                metadata = layersSummary.metadata
            };
            // Null fields are omitted from the JSON; PostJSON's return value is then used as the
            // new summary's URL, whose mapLayers link must be read before any layer can be posted.
            mapLayerSummaryUrl = _jdClient.PostJSON(url, JsonConvert.SerializeObject(newSummary, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Newtonsoft.Json.Formatting.None }));

            mapLayersUrl = _jdClient.GetLinks(mapLayerSummaryUrl)["mapLayers"];
            // Layers upload concurrently, so the result lists are appended under locks.
            Parallel.ForEach(layersSummary.mapLayers, (layer) =>
            {
                var mapLayerUrlInner = ""; string fileResourceUrlInner;

                var newLayer = new
                {
                    links = linksOrg,
                    title = layer.title,
                    extent = layer.extent,
                    legends = layer.legends
                };
                mapLayerUrlInner = _jdClient.PostJSON(mapLayersUrl, JsonConvert.SerializeObject(newLayer, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Newtonsoft.Json.Formatting.None }));

                // The layer must exist before its fileResources link can be read, which fixes the
                // order of posts within each layer.
                var fileResourcesUrl = _jdClient.GetLinks(mapLayerUrlInner)["fileResources"];
                var newResource = new
                {
                    links = linksOrgAndContribution,
                    mimeType = layer.resource.mimeType,
                    metadata = layer.resource.metadata
                };
                fileResourceUrlInner = _jdClient.PostJSON(fileResourcesUrl, JsonConvert.SerializeObject(newResource, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Newtonsoft.Json.Formatting.None }));

                bool isZip = layer.resource.mimeType == "application/zip";
                string mimeType = isZip ? "application/zip" : "application/octet-stream";
                // Throws FormatException if rawDataBase64 is not valid base64.
                byte[] file = Convert.FromBase64String(layer.resource.rawDataBase64);
                _jdClient.PutFileToJD(fileResourceUrlInner, file, mimeType);
                _jdClient.PutFileToJD(fileResourceUrlInner, file, mimeType);
                // A zip layer that has a filename is also stored as an organization file through
                // UploadFile.
                if (isZip && !string.IsNullOrEmpty(layer.filename))
                {
                    var rxFileUrl = UploadFile(linkowningOrganization.Uri + "/files", layer.filename, file);
                    lock (rxFilesUrl) rxFilesUrl.Add(rxFileUrl);
                }
                lock (mapLayerUrl) mapLayerUrl.Add(mapLayerUrlInner);
                lock (fileResourceUrl) fileResourceUrl.Add(fileResourceUrlInner);
            });

            response.Add("mapLayerSummary", mapLayerSummaryUrl);
            response.Add("mapLayers", mapLayerUrl);
            response.Add("fileResources", fileResourceUrl);
            return response;
        }

        ///the following variables are necessary to handle exchanges with the RallaRia-Operations-Center

        /// <summary>
        /// a constant for all calls for Layer Images
        /// </summary>
        public enum LayerImageType { Mixed = 255, MapLayerSummaries = 1, FieldOperations = 2 };

        /// <summary>
        /// a Constant with the exact text necessary to download map layers with
        /// </summary>
        public enum MaplayerDownloadTypes
        {
            Image, RcdFolderZipped
        };
    }
    /// <summary>
    /// Matches the token endpoint's JSON; the property names equal its snake_case fields, so
    /// Newtonsoft binds them without attributes.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
    }
}
