/*
 * Checks the request that the DDS base of DdsProvider builds for a given URI. A local HttpListener
 * on a free port is set as DDSBase. The request is sent from a pool thread while the test awaits
 * the listener's context, then asserts the method, path, headers and body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DdsBase.Portable;
using Xunit;

namespace Tests
{
    public class DdsBaseTests
    {
        [Fact]
        public async Task CreateRequestSendsToTheDdsBaseHostWithTheRequestHeaders()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped so
            // HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var http = new HttpListener();
            http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            http.Start();
            try
            {
                DdsProvider.Initialize(new Dictionary<string, string> { { "DDSBase", "http://127.0.0.1:" + port } },
                    "Evvi Lio", new Version(2, 3, 4, 5), new Version(6, 1));
                // "NoSuchOverride" is a key absent from the settings given to Initialize; the
                // request is still expected to reach the DDSBase host.
                HttpWebRequest request = ((IDdsProvider)new DdsProvider()).GetDdsBase()
                    .CreateRequest(new Uri("http://dds.example/sparkle/get.php?x=1"), "NoSuchOverride", "key-1");

                // The listener starts waiting before the request is sent, so the incoming call is
                // not missed.
                Task<HttpListenerContext> received = http.GetContextAsync();
                // GetResponse blocks until the listener answers, which happens only after the
                // assertions; running the send on another task keeps the test from deadlocking.
                Task<WebResponse> sent = Task.Run(() =>
                {
                    using (var body = request.GetRequestStream())
                        body.Write(new byte[] { 123, 125 }, 0, 2);
                    return request.GetResponse();
                });
                HttpListenerContext context = await received;

                Assert.Equal("POST", context.Request.HttpMethod);
                // Only the path and query of the given URI are kept; the host comes from DDSBase.
                Assert.Equal("/sparkle/get.php?x=1", context.Request.RawUrl);
                Assert.Equal("key-1", context.Request.Headers["X-DDS-Key"]);
                Assert.Equal("Evvi%20Lio/2.3.4/5 Windows/6.1", context.Request.UserAgent);
                Assert.Equal(CultureInfo.CurrentCulture.ToString(), context.Request.Headers["Accept-Language"]);
                Assert.StartsWith("application/json", context.Request.ContentType);
                // The two bytes written by the sending task must arrive unchanged as the body.
                Assert.Equal("{}", new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.Close();
                (await sent).Close();
            }
            finally
            {
                // The listener is closed before DdsProvider is reset, and both steps run even when
                // an assertion fails.
                http.Close();
                DdsProvider.Uninitialize();
            }
        }
    }
}
