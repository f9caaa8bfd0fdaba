using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RallaRiaInterface
{
    /// <summary>
    /// Client of the RallaRia cloud platform. Requests carry the OAuth 2 bearer token, or, while
    /// token-and-secret (OAuth 1) credentials are set, an OAuth 1 signature. A reply that is not
    /// a success throws HttpRequestException with its status code.
    /// </summary>
    public class JdRestClient
    {
        /// <summary>
        /// The platform's JSON media type, as Resources asks for it.
        /// </summary>
        public const string JsonMediaType = "application/vnd.deere.axiom.v3+json";

        /// <summary>
        /// Relation of the link to the next page of a list.
        /// </summary>
        private const string NextPageRel = "nextPage";

        private static readonly HttpClient http = new HttpClient();
        private static readonly HttpClient httpNoRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        private readonly CallingAppsSettings.OurAppIds _appId;
        private string _accessToken;
        private string _accessSecret;
        private string _accessToken2;
        private string _refreshToken2;

        public JdRestClient(CallingAppsSettings.OurAppIds AppID, string accessToken, string accessSecret)
        {
            _appId = AppID;
            _accessToken = accessToken;
            _accessSecret = accessSecret;
        }

        /// <summary>
        /// True unless OAuth 1 credentials are set.
        /// </summary>
        public bool IsOauth2 => string.IsNullOrEmpty(_accessToken);

        public string getID() => setting(CallingAppsSettings.JDCredentialsIndex.Key);

        public string getSecret() => setting(CallingAppsSettings.JDCredentialsIndex.Secret);

        public void SetAccessCredentials(string accessToken, string accessSecret)
        {
            _accessToken = accessToken;
            _accessSecret = accessSecret;
        }

        public void SetAccessToken2(string token, string refreshToken)
        {
            _accessToken2 = token;
            _refreshToken2 = refreshToken;
        }

        public string GetAccessToken2() => _accessToken2;

        public string GetRefreshToken2() => _refreshToken2;

        /// <summary>
        /// OAuth 1: gets a request token and its secret for the app and returns the address where
        /// the user authorizes it.
        /// </summary>
        public string RetrieveRequestToken(string authCallBack, out string token, out string secret)
        {
            var extra = new Dictionary<string, string> { { "oauth_callback", string.IsNullOrEmpty(authCallBack) ? "oob" : authCallBack } };
            var reply = oauth1TokenRequest(setting(CallingAppsSettings.JDCredentialsIndex.RequestTokenUrl), null, null, extra);
            token = reply.TryGetValue("oauth_token", out var t) ? t : null;
            secret = reply.TryGetValue("oauth_token_secret", out var s) ? s : null;
            string authorizeUrl = setting(CallingAppsSettings.JDCredentialsIndex.AuthorizeUrl);
            return Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(authorizeUrl, "oauth_token", token ?? string.Empty);
        }

        /// <summary>
        /// OAuth 1: trades the authorized request token for the access token and secret, which
        /// replace the two values and become this client's credentials.
        /// </summary>
        public void ExchangeRequestTokenForAccessToken(ref string token, ref string secret, string verifier)
        {
            var extra = new Dictionary<string, string> { { "oauth_verifier", verifier } };
            var reply = oauth1TokenRequest(setting(CallingAppsSettings.JDCredentialsIndex.AccessTokenUrl), token, secret, extra);
            token = reply.TryGetValue("oauth_token", out var t) ? t : null;
            secret = reply.TryGetValue("oauth_token_secret", out var s) ? s : null;
            SetAccessCredentials(token, secret);
        }

        public string GetJSON(string url, bool addDeereETag = true, string accept = JsonMediaType)
        {
            using (var request = createRequest(HttpMethod.Get, url, accept, addDeereETag))
            using (var response = send(http, request))
                return readString(response);
        }

        public T GetObject<T>(string url, bool addDeereETag = true, string accept = JsonMediaType)
        {
            return JsonConvert.DeserializeObject<T>(GetJSON(url, addDeereETag, accept));
        }

        /// <summary>
        /// The links of the resource by relation name; without an address, those of the platform's
        /// base address.
        /// </summary>
        public Dictionary<string, string> GetLinks(string url = null)
        {
            var json = JObject.Parse(GetJSON(url ?? setting(CallingAppsSettings.JDCredentialsIndex.Endpoint), false));
            return JdLink.ListToDictionary(json["links"]?.ToObject<List<JdLink>>());
        }

        /// <summary>
        /// All items of a paged list: the pages are read in the order their "next page" links give,
        /// each page once, and their values joined.
        /// </summary>
        public List<T> GetWholeListNoPaging<T>(string url, bool addDeereETag = true)
        {
            var result = new List<T>();
            var pagesRead = new HashSet<string>();
            string next = url;
            while (!string.IsNullOrEmpty(next) && pagesRead.Add(next))
            {
                var page = JObject.Parse(GetJSON(next, addDeereETag));
                var values = page["values"]?.ToObject<List<T>>();
                if (values != null)
                    result.AddRange(values);
                var links = JdLink.ListToDictionary(page["links"]?.ToObject<List<JdLink>>());
                next = links.TryGetValue(NextPageRel, out var nextUrl) ? nextUrl : null;
            }
            return result;
        }

        /// <summary>
        /// Posts the JSON and returns the address of the resource it created (the reply's
        /// Location), or the reply's text where it gives none.
        /// </summary>
        public string PostJSON(string url, string json)
        {
            using (var request = createRequest(HttpMethod.Post, url, JsonMediaType, false))
            {
                request.Content = new StringContent(json ?? string.Empty, Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonMediaType);
                using (var response = send(http, request))
                {
                    if (response.Headers.Location != null)
                        return absolute(url, response.Headers.Location);
                    return readString(response);
                }
            }
        }

        public void PutFileToJD(string url, byte[] content, string mimeType)
        {
            using (var request = createRequest(HttpMethod.Put, url, null, false))
            {
                request.Content = new ByteArrayContent(content ?? new byte[0]);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                send(http, request).Dispose();
            }
        }

        public void DeleteFromJD(string url)
        {
            using (var request = createRequest(HttpMethod.Delete, url, null, false))
                send(http, request).Dispose();
        }

        public byte[] GetFile(string url, string accept = "application/zip")
        {
            using (var request = createRequest(HttpMethod.Get, url, accept, false))
            using (var response = send(http, request))
            using (var stream = response.Content.ReadAsStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// While the platform still prepares a file it answers 202 Accepted. This waits until it
        /// is ready and returns the address the file is fetched from (where it redirects to, else
        /// the address itself).
        /// </summary>
        public async Task<string> GetAsyncFileUrl(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            while (true)
            {
                using (var request = createRequest(HttpMethod.Get, url, null, false))
                using (var response = await httpNoRedirect.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                        await Task.Delay(wait, cancellationToken);
                        continue;
                    }
                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                        return absolute(url, response.Headers.Location);
                    response.EnsureSuccessStatusCode();
                    return url;
                }
            }
        }

        /// <summary>
        /// True while the platform is still preparing the file at the address (202 Accepted).
        /// </summary>
        public async Task<bool> IsRallaRiaProcessingUrl(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var request = createRequest(HttpMethod.Get, url, null, false))
            using (var response = await httpNoRedirect.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                return response.StatusCode == HttpStatusCode.Accepted;
        }

        /// <summary>
        /// The link to the app's contribution definition of that id under the platform's base
        /// address.
        /// </summary>
        public JdLink GetContributionDefinition(string contributionDefinitionsGuid)
        {
            return new JdLink
            {
                Rel = "contributionDefinition",
                Uri = setting(CallingAppsSettings.JDCredentialsIndex.Endpoint) + "contributionDefinitions/" + contributionDefinitionsGuid
            };
        }

        private string setting(CallingAppsSettings.JDCredentialsIndex index)
        {
            return CallingAppsSettings.Apps.TryGetValue(_appId, out var app) && app.JdKeys.TryGetValue(index, out var value) ? value : string.Empty;
        }

        private HttpRequestMessage createRequest(HttpMethod method, string url, string accept, bool addETag)
        {
            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(accept))
                request.Headers.Accept.ParseAdd(accept);
            if (addETag && !string.IsNullOrEmpty(CallingAppsSettings.ETagRequestHeader))
                request.Headers.TryAddWithoutValidation(CallingAppsSettings.ETagRequestHeader, string.Empty);
            if (IsOauth2)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken2);
            else
                request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", oauth1Header(method, request.RequestUri, _accessToken, _accessSecret, null));
            return request;
        }

        private static HttpResponseMessage send(HttpClient client, HttpRequestMessage request)
        {
            var response = client.Send(request);
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                response.Dispose();
                throw;
            }
            return response;
        }

        private static string readString(HttpResponseMessage response)
        {
            using (var reader = new StreamReader(response.Content.ReadAsStream()))
                return reader.ReadToEnd();
        }

        private static string absolute(string requestUrl, Uri location)
        {
            return location.IsAbsoluteUri ? location.ToString() : new Uri(new Uri(requestUrl), location).ToString();
        }

        /// <summary>
        /// A signed OAuth 1 POST to a token address; returns the form-encoded reply's fields.
        /// </summary>
        private Dictionary<string, string> oauth1TokenRequest(string url, string token, string tokenSecret, Dictionary<string, string> extra)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", oauth1Header(HttpMethod.Post, request.RequestUri, token, tokenSecret, extra));
                using (var response = send(http, request))
                {
                    return readString(response).Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split('=', 2))
                        .ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty);
                }
            }
        }

        /// <summary>
        /// The parameters of an OAuth 1 Authorization header signed with HMAC-SHA1 (RFC 5849):
        /// the signature covers the method, the address without its query, and the query and
        /// oauth parameters, sorted.
        /// </summary>
        private string oauth1Header(HttpMethod method, Uri uri, string token, string tokenSecret, Dictionary<string, string> extra)
        {
            var oauth = new Dictionary<string, string>
            {
                { "oauth_consumer_key", getID() },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_version", "1.0" }
            };
            if (!string.IsNullOrEmpty(token))
                oauth.Add("oauth_token", token);
            if (extra != null)
                foreach (var kv in extra)
                    oauth[kv.Key] = kv.Value;

            var parameters = oauth.Select(kv => (enc(kv.Key), enc(kv.Value))).ToList();
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                parameters.Add((enc(Uri.UnescapeDataString(kv[0])), enc(kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty)));
            }
            string normalized = string.Join("&", parameters.OrderBy(p => p.Item1, StringComparer.Ordinal).ThenBy(p => p.Item2, StringComparer.Ordinal).Select(p => p.Item1 + "=" + p.Item2));
            string baseUrl = uri.GetLeftPart(UriPartial.Path);
            string baseString = method.Method.ToUpperInvariant() + "&" + enc(baseUrl) + "&" + enc(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(enc(getSecret()) + "&" + enc(tokenSecret ?? string.Empty))))
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));

            return string.Join(", ", oauth.Select(kv => enc(kv.Key) + "=\"" + enc(kv.Value) + "\""));
        }

        private static string enc(string value) => Uri.EscapeDataString(value ?? string.Empty);
    }
}
