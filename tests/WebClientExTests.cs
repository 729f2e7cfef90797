/*
 * Covers WebClientEx's static helpers: whether the proxy page is needed, and the error text shown
 * when a server refuses a request.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WEBSetupKB.Tests
{
    public class WebClientExTests
    {
        [Fact]
        public void CheckNeedProxyIsTrueWhenManualElseOnlyWithASystemProxy()
        {
            string address;
            Assert.True(WebClientEx.CheckNeedProxy(out address, true));
            // Expects a machine whose system proxy bypasses the update server, so only the manual
            // flag makes the result true.
            Assert.False(WebClientEx.CheckNeedProxy(out address, false));
            Assert.Equal("", address);
        }

        [Fact]
        public void LogErrorNamesTheStatusThatTheServerAnswered()
        {
            // Port 0 lets the system pick a free port; stopping at once frees it for HttpListener.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                listener.BeginGetContext(result =>
                {
                    var response = listener.EndGetContext(result).Response;
                    // 407 makes DownloadString throw a WebException with status ProtocolError and
                    // an HttpWebResponse, the case where LogError appends code and description.
                    response.StatusCode = 407;
                    response.Close();
                }, null);

                using (var client = new WebClientEx(null))
                {
                    var ex = Assert.Throws<WebException>(() => client.DownloadString(url));
                    string log = WebClientEx.LogError(ex);
                    Assert.Contains("ProtocolError", log);
                    Assert.Contains("407 Proxy Authentication Required", log);
                }
            }
        }
    }
}
