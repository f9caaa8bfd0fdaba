/*
 * Tests the Resources list and JSON calls against an in-process HttpListener on a free loopback
 * port, plus upload file name cleaning. The listener's first page links to a second page through
 * "nextPage", and the second page has only a "self" link, so a whole list needs both pages. Any
 * other token gets 401.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RallaRiaInterface;
using Xunit;

namespace RallaRiaInterface.Tests
{
    /// <summary>
    /// Resources' list and JSON calls against a small platform on 127.0.0.1 that accepts only the
    /// bearer token "good".
    /// </summary>
    public class ResourcesTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;

        public ResourcesTests()
        {
            // Binding to port 0 makes the operating system pick a free port; the probe is stopped
            // so that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            // xUnit creates a new class instance for each test, so every test gets its own
            // listener and background serve loop.
            Task.Run(serve);
        }

        private async Task serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                string body;
                if (context.Request.Headers["Authorization"] != "Bearer good")
                {
                    context.Response.StatusCode = 401;
                    body = "{}";
                }
                else if (context.Request.Url.Query.Contains("page=2"))
                    body = "{\"links\":[{\"rel\":\"self\",\"uri\":\"" + _baseUrl + "items?page=2\"}],\"values\":[{\"rel\":\"c\",\"uri\":\"u3\"}]}";
                else
                    body = "{\"links\":[{\"rel\":\"nextPage\",\"uri\":\"" + _baseUrl + "items?page=2\"}],\"values\":[{\"rel\":\"a\",\"uri\":\"u1\"},{\"rel\":\"b\",\"uri\":\"u2\"}]}";
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public void ListSpanningTwoPagesComesBackWhole()
        {
            var jd = new JdInterface(CallingAppsSettings.OurAppIds.TorvoRix);
            // The bearer token "good" matches the only token the listener accepts.
            jd.Resources.AccessToken2("good", "refresh");

            var items = jd.Resources.GetList<JdLink>(_baseUrl + "items");

            // The values from both pages are joined in order.
            Assert.Equal(new[] { "a", "b", "c" }, items.Select(i => i.Rel));
        }

        [Fact]
        public void RefusedTokenThrowsUnauthorized()
        {
            var jd = new JdInterface(CallingAppsSettings.OurAppIds.TorvoRix);
            jd.Resources.AccessToken2("expired", null);

            // The 401 surfaces as HttpRequestException with StatusCode set.
            var error = Assert.Throws<HttpRequestException>(() => jd.Resources.GetJSON(_baseUrl + "items"));
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }

        [Fact]
        public void UploadNameLosesCharactersThatBreakItsRequest()
        {
            // Quotes and "#" are removed while spaces and the extension are kept.
            Assert.Equal("Farm B 1.zip", Resources.CleanJdFilename("Farm \"B\" #1.zip"));
        }
    }
}
