/*
 * Checks that Util.LoadUrl, posting to a local port with nothing listening, returns null and
 * reports RequestTimeout as the status code.
 */
using System.Net;
using System.Net.Sockets;
using PrivoTia;
using Xunit;

namespace PrivoTia.Tests
{
    public class ServerTests
    {
        [Fact]
        public void PostToAHostThatRefusesGivesTheTransportFailureCode()
        {
            // Port 0 lets the OS pick a free port; stopping the listener frees it again, so the
            // connection is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpStatusCode code;
            Assert.Null(Util.LoadUrl("http://127.0.0.1:" + port + "/regions", "POST", new byte[] { 1 }, "application/json", 5, false, out code));
            Assert.Equal(HttpStatusCode.RequestTimeout, code);
        }
    }
}
