using System;
using System.Net;
using System.Net.Sockets;
using Sage.Ssdp.Security.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class CheckForUpdatesTests
    {
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void UnreachableServiceGivesNoUpdatesAndAWebException()
        {
            using (AutoUpdateClient client = new AutoUpdateClient())
            {
                client.UpdateServiceUri = "http://127.0.0.1:" + FreePort() + "/au/services/UpdateService";
                Assert.Empty(client.CheckForUpdates("ACC", "1.0"));
                ICheckForUpdateResponse response = client.CheckForUpdatesWithFeeds("ACC", "1.0", DateTime.Now);
                Assert.False(response.CheckSuccessful);
                Assert.IsType<WebException>(response.CheckException);
            }
        }
    }
}
