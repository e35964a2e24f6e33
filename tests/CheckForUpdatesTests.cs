using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;
using Sage.Ssdp.Security.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class CheckForUpdatesTests : StubTest
    {
        [Fact]
        public void CheckForUpdatesCopiesEveryFieldOfTheProductsUpdates()
        {
            // The 1234 bytes written here are the FileLength asserted below, so the two numbers
            // change together.
            File.WriteAllBytes(Path.Combine(Files, "accounts-1.1.zip"), new byte[1234]);
            using (AutoUpdateClient client = NewClient())
            {
                ISoftwareUpdate update = Assert.Single(client.CheckForUpdates("ACC", "1.0"));
                // Comparing two arrays rather than field by field makes one failure show every
                // mismatched field at once.
                Assert.Equal(new object[] { "Accounts 2027", "ACC-1.1", "ACC", "1.0", "Patch", "accounts-1.1.zip", 1234L,
                        "application/zip", "Accounts 1.1", "Year-end fixes for Accounts 1.0" },
                    new object[] { update.BundleName, update.UpdateId, update.ProductId, update.VersionId, update.UpdateTypeId,
                        update.FileName, update.FileLength, update.MimeType, update.FriendlyName, update.Description });
                Assert.Equal("Severity=High", update.Attributes.Single().Key + "=" + update.Attributes.Single().Value);
                Assert.Equal("SQLServer 2019", update.Dependencies.Single().ProductId + " " + update.Dependencies.Single().VersionId);
                // The log line has no space after the colon, and the match is exact.
                Assert.Contains("Received update :Accounts 1.1", Log);

                // A product with no updates gives an empty result, but an empty product id throws.
                Assert.Empty(client.CheckForUpdates("XYZ", "1.0"));
                Assert.Throws<ArgumentException>(() => client.CheckForUpdates("", "1.0"));
            }
        }

        [Fact]
        public void CheckForUpdatesExSendsTheAttributesAndFillsInTheOS()
        {
            // The proxy keeps the SOAP request, so the test can read what the client sent.
            using (Proxy proxy = new Proxy(Port))
            using (AutoUpdateClient client = NewClient())
            {
                UseProxy(client, proxy);
                AppInstall install = new AppInstall { ProductId = "PAY", VersionId = "3.1" };
                install.addAttribute("Edition", "Pro");
                install.addAttribute("Seats", "5");

                Assert.Equal("PAY-3.2", Assert.Single(client.CheckForUpdatesEx(install)).UpdateId);
                string sent = proxy.Text;
                // Attributes are expected in the order they were added.
                Assert.Contains("<Attributes><Key>Edition</Key><Value>Pro</Value></Attributes><Attributes><Key>Seats</Key><Value>5</Value></Attributes>", sent);
                // The OS fields come from the machine running the test, so they are built here
                // instead of fixed.
                Assert.Contains("<OS>Windows." + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + "</OS>", sent);
                Assert.Contains("<DetailedOS>" + Environment.OSVersion.VersionString + "</DetailedOS>", sent);
                Assert.Contains("<SDKVersionID>" + install.SdkVersion + "</SDKVersionID>", sent);
                Assert.Contains("Initializing update check for PAY", Log);
            }
        }

        [Fact]
        public void CheckWithFeedsGivesTheFeedsSinceTheDate()
        {
            using (AutoUpdateClient client = NewClient())
            {
                // Only the feed dated after this UTC cut-off is expected back.
                ICheckForUpdateResponse response = client.CheckForUpdatesWithFeeds("ACC", "1.0", new DateTime(2026, 9, 1, 0, 0, 0, DateTimeKind.Utc));
                Assert.True(response.CheckSuccessful);
                Assert.Equal("ACC-1.1", Assert.Single(response.Updates).UpdateId);
                IAttribute feed = Assert.Single(response.Feeds);
                Assert.Equal("Year end: Accounts 1.1 brings the year-end fixes.", feed.Key + ": " + feed.Value);
                Assert.Contains("Received feed :Year end", Log);

                AppInstall install = new AppInstall { ProductId = "PAY", VersionId = "3.1" };
                response = client.CheckForUpdatesExWithFeeds(install, new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc));
                Assert.Equal(2, response.Feeds.Length);
                // The check adds its request time to the install's own attributes, without
                // zero-padding. For example, 8:00 is written as "8:0".
                Assert.Equal("SSDPattrrequest=6/1/2026 8:0", install.Attributes.Single().Key + "=" + install.Attributes.Single().Value);
            }
        }

        [Fact]
        public void FailedChecksAreReportedInTheResponse()
        {
            using (AutoUpdateClient client = NewClient())
            {
                // With no ProductId, the service fault comes back in the response, not as a thrown
                // exception.
                ICheckForUpdateResponse response = client.CheckForUpdatesExWithFeeds(new AppInstall { VersionId = "1.0" }, DateTime.Now);
                Assert.False(response.CheckSuccessful);
                Assert.IsType<SoapException>(response.CheckException);
                Assert.Contains(Log, line => line.StartsWith("Check unsuccessful: "));

                // FreePort gives a port with nothing listening on it. CheckForUpdates then returns
                // empty, while the feeds variant reports the WebException.
                client.UpdateServiceUri = ServiceUri("127.0.0.1", FreePort());
                Assert.Empty(client.CheckForUpdates("ACC", "1.0"));
                response = client.CheckForUpdatesWithFeeds("ACC", "1.0", DateTime.Now);
                Assert.False(response.CheckSuccessful);
                Assert.IsType<WebException>(response.CheckException);
            }
        }

        [Fact]
        public void CheckGoesThroughTheProxy()
        {
            using (Proxy proxy = new Proxy(Port))
            using (AutoUpdateClient client = NewClient())
            {
                UseProxy(client, proxy);

                Assert.Equal("ACC-1.1", Assert.Single(client.CheckForUpdates("ACC", "1.0")).UpdateId);
                // Requests through a proxy carry the absolute URI with the host the client asked
                // for, not the loopback address.
                Assert.StartsWith("POST http://updates.test:" + Port + "/au/services/UpdateService ", proxy.Text);
            }
        }
    }
}
