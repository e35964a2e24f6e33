// Example caller of the two libraries: checks the update service for the updates and feeds of a
// product, downloads the first update, and records each step in an encrypted event journal with
// its HTML report.
//     Example.exe <update service URI> <product id> <version id> <folder>
using System;
using System.IO;
using Sage.PE.Tools.ToolLog;
using Sage.Ssdp.Security.Client;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(folder);
            Log journal = new Log { logFile = Path.Combine(folder, "journal.json"), logHTML = Path.Combine(folder, "journal.html"), logKey = "example journal key" };

            using (AutoUpdateClient client = new AutoUpdateClient())
            {
                client.UpdateServiceUri = args[0];
                client.DownloadDir = folder;
                client.LogMessage += message => Console.WriteLine("log: " + message);
                client.ProgressUpdated += (int requestId, ISoftwareUpdate update, int progress, int bytesReceived, ref bool cancel) =>
                    Console.WriteLine("progress: " + update.UpdateId + " " + progress + "% " + bytesReceived + " bytes");
                client.DownloadCompleted += (requestId, update, success, message) =>
                {
                    Console.WriteLine("completed: " + update.UpdateId + " success=" + success + " " + message);
                    journal.AddEvent(DateTime.Now, Environment.UserName, "Download", update.UpdateId + " success=" + success + " " + message);
                };

                ICheckForUpdateResponse response = client.CheckForUpdatesWithFeeds(args[1], args[2], AutoUpdateClient.DEFAULT_DATE);
                journal.AddEvent(DateTime.Now, Environment.UserName, "Check", args[1] + " " + args[2] + ": " + response.Updates.Length + " updates");
                if (!response.CheckSuccessful)
                    Console.WriteLine("check failed: " + response.CheckException.Message);
                foreach (ISoftwareUpdate update in response.Updates)
                    Console.WriteLine("update: " + update.UpdateId + " " + update.FriendlyName + " " + update.FileName + " " + update.FileLength + " bytes");
                foreach (IAttribute feed in response.Feeds)
                    Console.WriteLine("feed: " + feed.Key + ": " + feed.Value);

                if (response.Updates.Length > 0)
                    client.DownloadUpdate(response.Updates[0]);
            }

            journal.makeHTML();
            Console.WriteLine("journal report: " + journal.logHTML);
        }
    }
}
