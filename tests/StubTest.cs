using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Sage.Ssdp.Security.Client;
using UpdateServiceStub;

namespace Security.Tests
{
    /// <summary>
    /// Each test gets the update service stand-in on a free loopback port, with the catalog that
    /// ships with it and a new files folder; NewClient makes the AutoUpdateClient on the test's own
    /// thread, pointed at it, with its log lines kept in Log.
    /// </summary>
    public abstract class StubTest : IDisposable
    {
        protected readonly string Files = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly int Port = FreePort();
        protected readonly List<string> Log = new List<string>();
        protected readonly UpdateService Service;

        protected StubTest()
        {
            Directory.CreateDirectory(Files);
            Service = new UpdateService("http://127.0.0.1:" + Port + "/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.xml"), Files);
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static string ServiceUri(string host, int port)
        {
            return "http://" + host + ":" + port + "/au/services/UpdateService";
        }

        protected AutoUpdateClient NewClient()
        {
            AutoUpdateClient client = new AutoUpdateClient();
            client.UpdateServiceUri = ServiceUri("127.0.0.1", Port);
            client.LogMessage += line => { lock (Log) Log.Add(line); };
            return client;
        }

        /// <summary>
        /// Sends the client's requests through the proxy, to a host that only the proxy reaches
        /// (WebProxy bypasses local addresses).
        /// </summary>
        protected void UseProxy(AutoUpdateClient client, Proxy proxy)
        {
            client.UpdateServiceUri = ServiceUri("updates.test", Port);
            client.UseProxy = true;
            client.UseDefaultProxy = false;
            client.ProxyAddress = "http://127.0.0.1:" + proxy.Port;
        }

        public virtual void Dispose()
        {
            Service.Dispose();
            Directory.Delete(Files, true);
        }
    }
}
