using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Checks of the Internet connection.
    /// </summary>
    public static class WebHelpers
    {
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Whether a connection to the site can be opened within a few seconds. Takes a host name
        /// (port 443 is tried) or a full address.
        /// </summary>
        public static bool CanReachWebSite(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            string host = url;
            int port = 443;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                host = uri.DnsSafeHost;
                port = uri.Port;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    return connect.Wait(_timeout) && client.Connected;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is AggregateException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether the Internet can really be used: a known test page is fetched and its content
        /// checked, so a network that only reaches a login page or a proxy counts as offline.
        /// </summary>
        public static bool CheckOnlineProperly()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var text = Task.Run(() => client.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt")).Result;
                    return text.Trim() == "Microsoft Connect Test";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
