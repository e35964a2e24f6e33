using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Cms;
using Sage.Ssdp.Security.Client;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each test signs a fresh archive into Files and downloads it through the proxy into its own
    /// Download folder.
    /// </summary>
    public class DownloadTests : StubTest
    {
        const string Archive = "accounts-1.1.zip";
        /// <summary>
        /// Download is kept apart from Files, so a test can assert that it holds nothing but what
        /// the test put there.
        /// </summary>
        readonly string Download = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<string> Events = new List<string>();
        readonly Proxy Proxy;
        AutoUpdateClient Client;
        ISoftwareUpdate Update;
        bool Completed;
        string CompletedMessage;
        /// <summary>
        /// Cancels counts progress events, so only the first one sets the cancel flag.
        /// </summary>
        int Cancels;

        public DownloadTests()
        {
            Proxy = new Proxy(Port);
            Directory.CreateDirectory(Download);
        }

        public override void Dispose()
        {
            // The client is disposed before the proxy and the folders it uses.
            Client.Dispose();
            Proxy.Dispose();
            Directory.Delete(Download, true);
            base.Dispose();
        }

        /// <summary>
        /// Signs an update into the stand-in's files folder with sign-update.sh: 100 KB of random
        /// hex digits, which deflate to about half. A given file name is the archive's instead.
        /// </summary>
        void Sign(string archive = null, string notBefore = null, string notAfter = null)
        {
            // 100000 hex digits deflate to about 50 KB. At a proxy Delay of 20 ms per 1 KB read,
            // that is about a second or more, which leaves time to cancel.
            Random random = new Random();
            StringBuilder payload = new StringBuilder();
            for (int i = 0; i < 100000; i++) payload.Append("0123456789abcdef"[random.Next(16)]);
            // The payload gets its own random folder so that its file name can be exactly
            // Accounts-1.1.msp, the name the archive entry and the Download checks use.
            string payloadFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Accounts-1.1.msp");
            Directory.CreateDirectory(Path.GetDirectoryName(payloadFile));
            File.WriteAllText(payloadFile, payload.ToString());
            ProcessStartInfo start = new ProcessStartInfo("bash") { UseShellExecute = false };
            // Every path is quoted, since the temp and base directories may contain spaces.
            start.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sign-update.sh") + "\" \"" + payloadFile + "\" \"" + (archive ?? Path.Combine(Files, Archive)) + "\"";
            // The validity window is passed to the script only when given; otherwise the script
            // chooses it.
            if (notBefore != null) start.EnvironmentVariables["NOT_BEFORE"] = notBefore;
            if (notAfter != null) start.EnvironmentVariables["NOT_AFTER"] = notAfter;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A failing script stops the test here, instead of showing up later as a
                // verification error.
                Assert.Equal(0, process.ExitCode);
            }
            Directory.Delete(Path.GetDirectoryName(payloadFile), true);
        }

        /// <summary>
        /// Signs the update, checks through the proxy (which the download then goes through too)
        /// and subscribes to the download events, recording them with their thread.
        /// </summary>
        void Check(bool cancelOnProgress = false)
        {
            Sign();
            Client = NewClient();
            UseProxy(Client, Proxy);
            Client.DownloadDir = Download;
            // The download and VerifyAndUnpack act on an update from the client's latest check, so
            // the check comes first.
            Update = Client.CheckForUpdates("ACC", "1.0").Single();
            Client.ProgressUpdated += (int requestId, ISoftwareUpdate update, int progress, int bytesReceived, ref bool cancel) =>
            {
                Assert.Same(Update, update);
                // The thread id is recorded so tests can assert which thread raised each event.
                Events.Add("progress " + requestId + " " + Thread.CurrentThread.ManagedThreadId);
                // The post-increment makes the flag true only on the first progress event.
                if (cancelOnProgress && Cancels++ == 0) cancel = true;
            };
            Client.DownloadCompleted += (requestId, update, success, message) =>
            {
                Assert.Same(Update, update);
                Events.Add("completed " + requestId + " " + Thread.CurrentThread.ManagedThreadId + " " + success);
                CompletedMessage = message;
                Completed = true;
            };
        }

        /// <summary>
        /// DoEvents runs whatever the client posted to this thread. The 30 s deadline turns a
        /// missing completion into a failed assertion instead of a hang. onProgress runs once,
        /// after the first recorded event.
        /// </summary>
        void PumpUntilCompleted(Action onProgress = null)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Completed && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                if (onProgress != null && Events.Count > 0)
                {
                    onProgress();
                    onProgress = null;
                }
                Thread.Sleep(10);
            }
        }

        void AssertCompletedOnce(int requestId, bool success)
        {
            // Completion is expected exactly once, on the test's own thread, even for a download
            // started synchronously.
            string completed = "completed " + requestId + " " + Thread.CurrentThread.ManagedThreadId + " " + success;
            Assert.Equal(completed, Assert.Single(Events, e => e.StartsWith("completed")));
        }

        [Fact]
        public void DownloadUpdateVerifiesUpToThePublisherCheck()
        {
            Check();
            // The file URI uses the host of the check (updates.test), so the download also goes
            // through the proxy.
            Assert.Equal("http://updates.test:" + Port + "/files/" + Archive, Client.DownloadFileURI(Update));
            // A payload already in the folder must survive a failed verification, and the
            // downloaded archive must be gone.
            File.WriteAllText(Path.Combine(Download, "Accounts-1.1.msp"), "previous");

            int requestId = Client.DownloadUpdate(Update);

            Assert.Contains("progress " + requestId + " " + Thread.CurrentThread.ManagedThreadId, Events);
            // The download itself succeeds but reports false, because the test signer fails the
            // publisher check logged below.
            AssertCompletedOnce(requestId, false);
            Assert.Contains(Log, line => line.StartsWith("Downloaded file to: ") && line.EndsWith(Archive));
            Assert.Contains("GET http://updates.test:" + Port + "/files/" + Archive + " HTTP/1.1", Proxy.Text);
            Assert.Contains(Log, line => line.StartsWith("SecurityException: ") && line.Contains("Not a ") && line.Contains(" certificate CN=Update Signer"));
            Assert.Equal("previous", File.ReadAllText(Assert.Single(Directory.GetFileSystemEntries(Download))));

            // An update that the latest check did not return is refused, and so is a download with
            // no DownloadDir set.
            Assert.Throws<Exception>(() => Client.DownloadUpdate(new SoftwareUpdateFile { ProductId = "ACC", VersionId = "1.0", UpdateId = "ACC-9" }));
            using (AutoUpdateClient noDirectory = NewClient())
            {
                noDirectory.CheckForUpdates("ACC", "1.0");
                Assert.Equal("Download directory is not specified.", Assert.Throws<Exception>(() => noDirectory.DownloadUpdate(Update)).Message);
            }
        }

        [Fact]
        public void DownloadUpdateAsyncRaisesTheEventsOnTheControlsThread()
        {
            Check();
            int requestId = Client.DownloadUpdateAsync(Update);
            // The async call returns before any event, because events wait for this thread to pump
            // messages.
            Assert.Empty(Events);

            PumpUntilCompleted();

            Assert.Contains("progress " + requestId + " " + Thread.CurrentThread.ManagedThreadId, Events);
            // Every event carries this request id and the test thread's id.
            Assert.All(Events, e => Assert.Contains(" " + requestId + " " + Thread.CurrentThread.ManagedThreadId, e));
            AssertCompletedOnce(requestId, false);
        }

        [Fact]
        public void CancelDownloadEndsTheDownload()
        {
            Check();
            // Slowing the answer keeps the download running when the cancel arrives.
            Proxy.Delay = 20;
            int requestId = Client.DownloadUpdateAsync(Update);

            PumpUntilCompleted(() => Client.CancelDownload(requestId));

            AssertCompletedOnce(requestId, false);
            Assert.Contains("Download has been cancelled.", Log);
            // A cancelled download never logs its file as downloaded.
            Assert.DoesNotContain(Log, line => line.StartsWith("Downloaded file to: "));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheCancelFlagOfProgressUpdatedEndsTheDownload(bool async)
        {
            Check(true);
            Proxy.Delay = 20;

            // DownloadUpdate completes before it returns, so the pump loop exits at once in the
            // synchronous case.
            int requestId = async ? Client.DownloadUpdateAsync(Update) : Client.DownloadUpdate(Update);
            PumpUntilCompleted();

            AssertCompletedOnce(requestId, false);
            Assert.Contains("Download has been cancelled.", Log);
        }

        /// <summary>
        /// Gives SharpZipLib the replacement bytes as a fresh stream on each call.
        /// </summary>
        class Entry : IStaticDataSource
        {
            public byte[] Bytes;

            public Stream GetSource()
            {
                return new MemoryStream(Bytes);
            }
        }

        /// <summary>
        /// Replaces an entry of the archive with what change makes of its bytes, or deletes it
        /// when change gives null.
        /// </summary>
        static void Change(string archive, string name, Func<byte[], byte[]> change)
        {
            using (ZipFile zip = new ZipFile(archive))
            {
                MemoryStream content = new MemoryStream();
                // The entry is read in full before BeginUpdate, because committing rewrites the
                // archive.
                using (Stream stream = zip.GetInputStream(zip.GetEntry(name))) stream.CopyTo(content);
                byte[] bytes = change(content.ToArray());
                zip.BeginUpdate();
                if (bytes == null) zip.Delete(name);
                else zip.Add(new Entry { Bytes = bytes }, name, CompressionMethod.Deflated);
                zip.CommitUpdate();
            }
        }

        [Theory]
        [InlineData("well signed", "Not a ")]
        [InlineData("payload changed", "Manifest incorrect file = Accounts-1.1.msp")]
        [InlineData("without signature files", "Invalid file - signature file not ok")]
        [InlineData("signature file changed", "Invalid signature block")]
        [InlineData("signature changed", "Verify failed for CN=Update Signer")]
        [InlineData("without signers", "No signer certificate")]
        [InlineData("expired", "certificate expired")]
        public void VerifyAndUnpackRunsEveryCheckUpToThePublisherCheck(string archiveIs, string error)
        {
            Check();
            string archive = Path.Combine(Download, "mine.zip");
            // The given validity window has already ended, so only the expiry check can fail.
            if (archiveIs == "expired") Sign(archive, "20200101000000Z", "20200201000000Z");
            else Sign(archive);
            // This replaces the payload with 1007 bytes: "changed" followed by 1000 zeros.
            if (archiveIs == "payload changed") Change(archive, "Accounts-1.1.msp", bytes => Encoding.ASCII.GetBytes("changed" + new string('0', 1000)));
            // Both signature files go, the .SF file here and the signature block next.
            if (archiveIs == "without signature files") Change(archive, "META-INF/UPDATE.SF", bytes => null);
            if (archiveIs == "without signature files") Change(archive, "META-INF/UPDATE.DSA", bytes => null);
            // Appending a header line changes the .SF bytes without touching the signature over
            // them.
            if (archiveIs == "signature file changed") Change(archive, "META-INF/UPDATE.SF", bytes => bytes.Concat(Encoding.ASCII.GetBytes("X-Changed: yes\r\n")).ToArray());
            // Flipping the low bit of the last byte corrupts the signature block.
            if (archiveIs == "signature changed") Change(archive, "META-INF/UPDATE.DSA", bytes => { bytes[bytes.Length - 1] ^= 1; return bytes; });
            // The content is re-encoded with a generator given no signers, so the block carries no
            // signer certificate.
            if (archiveIs == "without signers") Change(archive, "META-INF/UPDATE.DSA", bytes => new CmsSignedDataGenerator().Generate(new CmsSignedData(bytes).SignedContent, true).GetEncoded());
            // Every failure must keep the previous payload and remove mine.zip.
            File.WriteAllText(Path.Combine(Download, "Accounts-1.1.msp"), "previous");

            string result = Client.VerifyAndUnpack(Update, "mine.zip");

            // The message starts with the archive's full path. Backslashes are turned into slashes
            // so the comparison also works on Windows paths.
            Assert.StartsWith("SecurityException: " + archive, result.Replace('\\', '/'));
            Assert.Contains(error, result);
            Assert.Equal("previous", File.ReadAllText(Assert.Single(Directory.GetFileSystemEntries(Download))));
        }

        [Fact]
        public void VerifyAndUnpackWantsAnUpdateOfTheLatestCheck()
        {
            Check();
            Sign(Path.Combine(Download, "mine.zip"));
            // A check for another product replaces the remembered updates, so Update no longer
            // verifies, and the archive is left in place.
            Client.CheckForUpdates("PAY", "3.1");

            Assert.Equal("The integrity of the download cannot be verified. Please ensure a check for updates has been performed before calling VerifyAndUnpack",
                Client.VerifyAndUnpack(Update, "mine.zip"));
            Assert.True(File.Exists(Path.Combine(Download, "mine.zip")));
        }

        [Fact]
        public void ADownloadThatNeverStartsTimesOut()
        {
            Check();
            // A silent proxy reads the request and never answers, so only the 1000 ms
            // ConnectTimeout can end the download.
            Proxy.Silent = true;
            Client.ConnectTimeout = 1000;

            int requestId = Client.DownloadUpdate(Update);

            AssertCompletedOnce(requestId, false);
            Assert.Contains("A web file download request has timed out. Maybe set up a proxy server?", Log);

        }

        [Fact]
        public void ADownloadWithoutActivityTimesOut()
        {
            Check();
            // 1000 ms between 1 KB chunks exceeds the 500 ms activity timeout, so the first gap
            // trips it.
            Proxy.Delay = 1000;
            Client.DownloadActivityTimeout = 500;
            List<object> unhandled = new List<object>();
            UnhandledExceptionEventHandler handler = (sender, e) => unhandled.Add(e.ExceptionObject);
            AppDomain.CurrentDomain.UnhandledException += handler;

            int requestId = Client.DownloadUpdate(Update);

            AssertCompletedOnce(requestId, false);
            Assert.Equal("Download has timed out.", CompletedMessage);
            // The wait gives late callbacks from the timed-out download time to throw, if they are
            // going to.
            Thread.Sleep(2500);
            AppDomain.CurrentDomain.UnhandledException -= handler;
            Assert.Empty(unhandled);
            // A timed-out download leaves no partial file behind.
            Assert.Empty(Directory.GetFileSystemEntries(Download));
        }
    }
}
