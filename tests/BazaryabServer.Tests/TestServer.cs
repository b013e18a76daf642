using System;
using System.Net;
using System.Net.Sockets;
using Bazaryab_Server;
using Xunit;

namespace BazaryabServer.Tests
{
    /// <summary>
    /// Starts the listener as the window does, behind the master server's licence check, which
    /// refuses here; the test then starts the listener itself on a free loopback port.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpServer server = new HttpServer();
        public readonly string Url;

        public TestServer()
        {
            Assert.False(PublicMethods.LicenseAuth_Master("127.0.0.1"));
            Url = "http://127.0.0.1:" + FreePort() + "/";
            server.Start(Url);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
