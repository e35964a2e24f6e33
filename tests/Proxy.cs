/*
 * Relays HTTP requests from a client that is configured to use a proxy to a fixed loopback port,
 * and records the raw request text. The listener thread starts a new thread for each connection.
 * That thread reads the request head, rewrites it and opens its own connection to the target.
 * Bytes from the client go to the target on a further thread, and the reply comes back on the
 * serving thread. _sent is appended to from several threads and is read through Text, so every
 * access takes its lock. Dispose releases Silent connections and stops the listener, which ends
 * the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Security.Tests
{
    /// <summary>
    /// The client's HTTP proxy, which sends every request on to the update service stand-in, with
    /// the host that the client asked for in X-Forwarded-Host. It keeps what the client sent, and
    /// can answer slowly (Delay ms a KB) or never (Silent).
    /// </summary>
    public class Proxy : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free port, and the Port property reports it.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ManualResetEvent _closed = new ManualResetEvent(false);
        private readonly int _target;
        private readonly StringBuilder _sent = new StringBuilder();
        public int Delay;
        public bool Silent;

        public Proxy(int target)
        {
            _target = target;
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string Text
        {
            get { lock (_sent) return _sent.ToString(); }
        }

        public void Dispose()
        {
            _closed.Set();
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // After Dispose stops the listener, this call throws, and the empty catch
                    // below lets the thread end quietly.
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream fromClient = client.GetStream();
                string head = "";
                // Reads one byte at a time so that nothing after the blank line is consumed, which
                // leaves the body for Copy. If the client disconnects first, nothing is recorded.
                while (!head.EndsWith("\r\n\r\n"))
                {
                    int b = fromClient.ReadByte();
                    if (b < 0) return;
                    head += (char)b;
                }
                Record(head);
                if (Silent)
                {
                    // Holds the connection open without replying until Dispose sets _closed.
                    _closed.WaitOne();
                    return;
                }
                Match request = Regex.Match(head, @"^(\S+) http://([^/]+)");
                head = request.Groups[1].Value + " " + head.Substring(request.Length);
                // The pattern stops at the carriage return, so the original line ending follows
                // the inserted X-Forwarded-Host line.
                head = Regex.Replace(head, @"\nHost: [^\r]*", "\nHost: 127.0.0.1:" + _target + "\r\nX-Forwarded-Host: " + request.Groups[2].Value);
                using (TcpClient server = new TcpClient("127.0.0.1", _target))
                {
                    NetworkStream toServer = server.GetStream();
                    byte[] bytes = Encoding.ASCII.GetBytes(head);
                    toServer.Write(bytes, 0, bytes.Length);
                    // Sends the request body on without delay and records it, while the reply is
                    // copied back on this thread.
                    new Thread(() => Copy(fromClient, toServer, 0, true)) { IsBackground = true }.Start();
                    // Delay is applied after each read of up to 1024 bytes. This call returns when
                    // the target closes, and the using blocks then close both sockets.
                    Copy(toServer, fromClient, Delay, false);
                }
            }
        }

        private void Record(string text)
        {
            lock (_sent) _sent.Append(text);
        }

        private void Copy(Stream from, Stream to, int delay, bool record)
        {
            // Either stream may be closed by the other direction, so a failed read or write just
            // ends the copy.
            byte[] buffer = new byte[1024];
            int count;
            try
            {
                while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (record) Record(Encoding.UTF8.GetString(buffer, 0, count));
                    to.Write(buffer, 0, count);
                    Thread.Sleep(delay);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
